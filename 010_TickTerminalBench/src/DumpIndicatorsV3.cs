/*
 * Scores the latest sharp price drop from a rolling window of live trades, and separately resolves
 * drop outcomes over stored bars. DynamicDumpDepth buckets the prices and picks an anchor where
 * the price turned or sped downward, then finds the low after it. DumpIndicatorsV3 turns that
 * anchor, or a seeded one, into an Event that persists across calls. Each call then recomputes
 * drop, exhaustion, confirmation, risk and entry scores into a fresh Snapshot. Evaluate must be
 * called repeatedly for one symbol with a non-decreasing clock; a symbol change, a backward clock
 * or a gap of more than 2500 clears the state. DumpOutcomeIndex is a segment tree that finds the
 * first bar at or after a start index that reaches a recovery level, a fail level or the lookahead
 * limit.
 */
using System;
using System.Collections.Generic;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Holds at most one active Event, carried between calls. Times are milliseconds, as the
    /// /1000.0 conversions to seconds and per-second rates show. All scores are kept in 0..100,
    /// with 50 meaning unknown.
    /// </summary>
    public sealed class DumpIndicatorsV3
    {
        public const string ModelVersion = "dump-v3.1";
        /// <summary>
        /// Price times Size is the quote volume, and Buy decides whether it counts as buy flow or
        /// sell flow.
        /// </summary>
        public readonly struct Trade
        {
            public readonly long Time; public readonly double Price, Size; public readonly bool Buy; public readonly string Id;
            public Trade(long time, double price, double size, bool buy, string id = null) { Time=time; Price=price; Size=size; Buy=buy; Id=id; }
        }
        /// <summary>
        /// Support is treated as a 0..100 score. When Available is false, bid support and book
        /// recovery fall back to 50.
        /// </summary>
        public readonly struct Book
        {
            public readonly bool Available; public readonly double Support, SpreadBps;
            public Book(bool available, double support, double spreadBps) { Available=available; Support=support; SpreadBps=spreadBps; }
        }
        /// <summary>
        /// A new instance is built on every Evaluate call, so a returned snapshot is never changed
        /// afterwards. valid stays false, and the scores keep their defaults, on every early
        /// return.
        /// </summary>
        [Serializable] public sealed class Snapshot
        {
            public string model = ModelVersion; public string state="WAIT", entryState="WAIT", dumpId, symbol, completionReason, reason="NO EVENT", boundaryKind, historySource="unknown";
            public Lynx.Trading.InstrumentKey Instrument; public int ChartSessionId;
            public long observedAt, startTime, lowTime;
            public bool valid, completed, bookAvailable, baselineAvailable, historyAvailable;
            public int historySamples;
            public bool preLowFlowAvailable, postLowFlowAvailable;
            public double preLowDelta, postLowDelta;
            public double eventQuoteVolume, baselineQuotePerSecond, spreadBps;
            public double startPrice, lowPrice, currentPrice, depth, duration, progress, remainingUpside;
            public double dumpQuality, exhaustion, confirmation, risk, entry;
            public double velocity, volumeShock, sellImbalance, voidProxy;
            public double lowHolding, deceleration, flowReversal, sellDecay, bidSupport;
            public double recoveryEvidence, buyFlow, higherLow, bookRecovery;
            public double newLowPressure, sellPersistence, negativeAcceleration, historyRisk;
            public double timing;
        }
        /// <summary>
        /// Reused on every call to avoid allocation. They hold the filtered trades and their
        /// matching price samples.
        /// </summary>
        readonly List<Trade> cleanTrades=new List<Trade>(12000);
        readonly DynamicDumpDepth boundary=new DynamicDumpDepth(); readonly List<DynamicDumpDepth.Sample> samples=new List<DynamicDumpDepth.Sample>(12000);
        public Snapshot Current { get; private set; } = new Snapshot();
        /// <summary>
        /// current is the Event carried between calls. pendingBoundary is a seed kept until an
        /// Evaluate call can use it. lastEvaluation is the previous call's clock, and 0 means no
        /// earlier call.
        /// </summary>
        DumpIndicatorsV3.Event current; DynamicDumpDepth.Estimate pendingBoundary; string activeSymbol; long lastEvaluation;

        /// <summary>
        /// Rejects any seed whose anchor is not both earlier and higher than its low. A seed that
        /// passes replaces all state. The seed's fields are copied into a new Estimate, so later
        /// changes to the caller's object have no effect.
        /// </summary>
        public void SeedBoundary(string symbol, DynamicDumpDepth.Estimate seed)
        {
            if (seed == null || seed.Anchor.Time>=seed.Low.Time || seed.Anchor.Price<=seed.Low.Price) return;
            Reset(); activeSymbol=symbol;
            pendingBoundary=new DynamicDumpDepth.Estimate{
                Anchor=seed.Anchor, Low=seed.Low, Confirmed=seed.Confirmed, Kind=seed.Kind};
        }
        /// <summary>
        /// lastEvaluation of 0 turns off the time-gap reset on the next Evaluate call. Because of
        /// this, a seed set just before that call survives it, as long as the symbol matches.
        /// </summary>
        public void Reset() { pendingBoundary=null; current=null; activeSymbol=null; lastEvaluation=0; Current=new Snapshot(); }
        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// Non-finite values map to the neutral 50, not to 0, so a division by zero reads as
        /// unknown rather than as a strong signal.
        /// </summary>
        public static double Clip(double value) { if (!Finite(value)) return 50; return Math.Max(0,Math.Min(100,value)); }
        /// <summary>
        /// Maps min to 0 and max to 100, clamped. For example, Scale(2.5, 1, 4) gives 50.
        /// </summary>
        static double Scale(double value,double min,double max) => Clip((value-min)/(max-min)*100);
        static readonly double[] RecoveryX={0,5,15,25,40,55}, RecoveryY={0,10,35,60,85,100};
        /// <summary>
        /// Timing peaks at 100 when the rebound has retraced 32% of the drop. It falls to 5 at 80%,
        /// where most of the upside is already gone.
        /// </summary>
        static readonly double[] TimingX={0,5,15,25,32,40,50,65,80}, TimingY={20,40,70,95,100,90,65,30,5};
        /// <summary>
        /// Piecewise linear, clamped to the end values outside the x range. x must be ascending.
        /// For example, Timing(20) lies between (15,70) and (25,95), so it gives 70+25*0.5=82.5.
        /// </summary>
        public static double Interpolate(double value,double[] x,double[] y)
        {
            if (value<=x[0]) return y[0];
            for (int index=1;index<x.Length;index++) if (value<=x[index]) return y[index-1]+(y[index]-y[index-1])*(value-x[index-1])/(x[index]-x[index-1]);
            return y[y.Length-1];
        }
        public static double RecoveryEvidence(double recovery)=>Interpolate(recovery,RecoveryX,RecoveryY);
        public static double Timing(double recovery)=>Interpolate(recovery,TimingX,TimingY);
        /// <summary>
        /// Each call passes the whole recent trade list again. Evaluate filters it, updates the
        /// carried Event by only the trades it has not counted yet, then rebuilds every score.
        /// historicalRisk is used only when historyAvailable is true and the value is finite.
        /// </summary>
        public Snapshot Evaluate(string symbol,IReadOnlyList<Trade> trades,long now,Book book,double historicalRisk=50,bool historyAvailable=false)
        {
            if (activeSymbol!=symbol || now<lastEvaluation || (lastEvaluation>0 && now-lastEvaluation>2500)) Reset();
            activeSymbol=symbol; lastEvaluation=now;
            // A non-finite book is replaced by an unavailable one, so the later book-based scores
            // fall back to neutral values.
            if (!Finite(book.Support) || !Finite(book.SpreadBps)) book=new Book(false,50,0);
            historyAvailable &= Finite(historicalRisk);
            samples.Clear(); cleanTrades.Clear(); long previous=0;
            for (int index=0;index<trades.Count;index++)
            {
                Trade trade=trades[index];
                // Keeps only trades in the last 24 s, in non-decreasing time order, with positive
                // finite price and non-negative size. A trade earlier than the previous kept one
                // is dropped, not reordered.
                if (trade.Time>now || trade.Time<now-24000 || trade.Time<previous || trade.Price<=0 || trade.Size<0 || !Finite(trade.Price*trade.Size) || !Finite(trade.Price)) continue;
                previous=trade.Time; cleanTrades.Add(trade); samples.Add(new DynamicDumpDepth.Sample(trade.Time,trade.Price));
            }
            trades=cleanTrades;
            var snapshot=new Snapshot{symbol=symbol, observedAt=now, bookAvailable=book.Available,
                historyAvailable=historyAvailable, historyRisk=historyAvailable ? Clip(historicalRisk):50};
            // Fewer than 3 trades, or a last trade more than 1.5 s old, drops the Event entirely,
            // so a stale feed never keeps scoring an old drop.
            if (samples.Count<3 || now-samples[samples.Count-1].Time>1500) { current=null; snapshot.reason="WAITING FOR TRADES"; Current=snapshot; return snapshot; }
            boundary.Evaluate(samples, now);
            var seedBoundary=pendingBoundary;
            // A seed is thrown away once its anchor falls out of the 24 s window, or if its low is
            // in the future.
            if (seedBoundary!=null && (seedBoundary.Anchor.Time<now-24000 || seedBoundary.Low.Time>now)) { pendingBoundary=null; seedBoundary=null; }
            // Returns early before pendingBoundary is cleared, so the seed stays pending while the
            // trade window does not yet reach back to its anchor.
            if (seedBoundary!=null && samples[0].Time>seedBoundary.Anchor.Time) { snapshot.reason="WAITING FOR EVENT HISTORY"; Current=snapshot; return snapshot; }
            var detected=seedBoundary??boundary.Current; pendingBoundary=null;
            double price=samples[samples.Count-1].Price;
            // && binds tighter than ||. A detection replaces an existing Event only if it is more
            // than 1.5 s after that Event's start and later than its low. That Event must also
            // have completed or rebounded at least 20% at some point, so a drop still in progress
            // is not restarted by each new anchor.
            if (detected!=null && detected.Anchor.Time<detected.Low.Time && (current==null || detected.Anchor.Time>current.Start+1500 && detected.Anchor.Time>current.LowTime && (current.Completed || current.PeakProgress>=20)))
            {
                // Low starts at the anchor itself. The trade loop below and the seed low then move
                // it downward.
                current=new Event{Start=detected.Anchor.Time,Price=detected.Anchor.Price,Low=detected.Anchor.Price,LowTime=detected.Anchor.Time,
                    MeaningfulLow=detected.Anchor.Time,MeaningfulPrice=detected.Anchor.Price,
                    Id=symbol+":"+detected.Anchor.Time,Kind=detected.Kind,InitialBook=book};
                // The baseline is the quote volume in the 8 s before the start. It needs at least
                // 4 trades covering at least 2 s. For example, 5 trades worth 10000 whose earliest
                // is 5 s before the start give a rate of 2000 per second.
                double baseline=0; long baselineStart=current.Start; int baselineTrades=0;
                foreach (var trade in trades) if (trade.Time>=current.Start-8000 && trade.Time<current.Start) { baseline+=trade.Price*trade.Size; baselineStart=Math.Min(baselineStart,trade.Time); baselineTrades++; }
                current.Baseline=baselineTrades>=4 && current.Start-baselineStart>=2000 && baseline>0;
                current.BaselineRate=current.Baseline?baseline/((current.Start-baselineStart)/1000.0):0;
            }
            if (current==null) { Current=snapshot; return snapshot; }
            var state=current;
            bool lowUpdated=false; int lowTime=0;
            // Once an Event completes, its low and volumes are frozen.
            if (!state.Completed) foreach (var trade in trades)
            {
                // Every call sees the same trades again. LastTime and LastTimeCount remember the
                // newest timestamp already counted and how many trades at it were counted. The
                // variable lowTime counts trades at that timestamp in this pass. For example, if 2
                // trades at t were counted before and 3 now exist, the first two are skipped and
                // only the third adds volume.
                if (trade.Time<state.Start || trade.Time<state.LastTime) continue;
                if (trade.Time==state.LastTime) { if (++lowTime<=state.LastTimeCount) continue; }
                else { state.LastTime=trade.Time; state.LastTimeCount=0; lowTime=1; }
                state.LastTimeCount=lowTime;
                double quote=trade.Price*trade.Size;
                if (trade.Buy) state.BuyVolume+=quote; else state.SellVolume+=quote;
                // A trade at exactly the start time adds volume but cannot set the low.
                if (trade.Time>state.Start && trade.Price<state.Low)
                {
                    // MeaningfulLow moves only when the price falls at least 0.03% of the start
                    // price below the last meaningful low. For example, with a start of 100 and a
                    // meaningful price of 99.00, a trade at 98.98 moves Low only, while 98.96 also
                    // moves MeaningfulLow.
                    if ((state.MeaningfulPrice-trade.Price)/state.Price>=0.0003) { state.MeaningfulLow=trade.Time; state.MeaningfulPrice=trade.Price; }
                    state.Low=trade.Price; state.LowTime=trade.Time; lowUpdated=true; state.LowBuyVolume=state.BuyVolume; state.LowSellVolume=state.SellVolume;
                }
            }
            // A lower seed low overrides the tracked one. The low-side volumes are then summed
            // again from the start to that low, while the running totals are left as they were.
            if (seedBoundary!=null && seedBoundary.Low.Price<state.Low)
            {
                state.Low=seedBoundary.Low.Price; state.LowTime=seedBoundary.Low.Time;
                state.MeaningfulLow=state.LowTime; state.MeaningfulPrice=state.Low; lowUpdated=true;
                state.LowBuyVolume=state.LowSellVolume=0;
                foreach (var trade in trades) if (trade.Time>=state.Start && trade.Time<=state.LowTime) { if (trade.Buy) state.LowBuyVolume+=trade.Price*trade.Size; else state.LowSellVolume+=trade.Price*trade.Size; }
            }
            // No trade has gone below the start after it, so there is no drop to score yet. The
            // snapshot keeps its "NO EVENT" reason.
            if (state.LowTime<=state.Start || state.Low>=state.Price) { Current=snapshot; return snapshot; }
            // depth is the drop as a percent of the start price. progress is the share of that
            // drop won back. For example, with a start of 100, a low of 98 and a price of 98.5,
            // depth is 2 and progress is 25.
            double depth=100*(state.Price-state.Low)/state.Price;
            double progress=Clip(100*(price-state.Low)/(state.Price-state.Low));
            state.PeakProgress=Math.Max(state.PeakProgress,progress);
            // The drop-quality inputs change only when the low moves, so they are kept on the
            // Event between calls.
            if (lowUpdated)
            {
                state.PreDelta=state.PostDelta=0; state.PreFlow=state.PostFlow=false;
                double volume=state.LowBuyVolume+state.LowSellVolume; double time=Math.Max(0.1,(state.LowTime-state.Start)/1000.0);
                // Velocity is depth percent per second, with the time floored at 0.1 s. Shock
                // rates volume per second against the baseline, where 1x scores 0 and 4x scores
                // 100. Void is high speed on low volume shock.
                state.Velocity=depth/time; state.Shock=state.Baseline ? Scale(volume/time/state.BaselineRate,1,4):0;
                state.Sell=volume>0?state.LowSellVolume/volume*100:50;
                state.Void=state.Baseline ? Scale(state.Velocity,0.1,1)*(1-state.Shock/100):0;
                // With no baseline, Shock and Void are 0, so the weighted sum can reach only 70.
                // Dividing by 0.7 lets it reach 100 again.
                double factor = state.Baseline ? 1 : 0.7;
                state.Dq=(0.30*Scale(depth,0.3,3)+0.25*Scale(state.Velocity,0.05,1)+0.15*state.Sell+0.20*state.Shock+0.10*state.Void)/factor;
            }
            // Flows
            double preBuy=0,preSell=0,postBuy=0,postSell=0,recentBuy=0,recentSell=0,earlierSell=0;
            // These start at the current price, so the speed terms stay 0 until older trades
            // exist.
            double observedPrice=price, observedHalfSecondAgo=price, observedOneSecondAgo=price;
            bool observedHalfSecondAvailable=false, observedOneSecondAvailable=false;
            // tick is the band around the low that counts as a retest: 8% of the drop, but at
            // least 0.005% of the start price. For example, a drop from 100 to 98 gives a tick of
            // 0.16.
            bool higher=false; int higherTicks=0; long higherTime=0; double lastHigher=state.Low; double tick=Math.Max((state.Price-state.Low)*0.08,state.Price*0.00005);
            int higherLows=0; long higherLowTime=0;
            for (int index=0;index<trades.Count;index++)
            {
                var trade=trades[index]; if (trade.Time>now) break;
                double quote=trade.Price*trade.Size;
                // Pre and post flows cover 2 s on each side of the low, with the low's own
                // timestamp left out. Recent covers the last 2 s, and earlierSell covers the 2 s
                // before that.
                if (trade.Time>=state.LowTime-2000 && trade.Time<state.LowTime) { if(trade.Buy) preBuy+=quote; else preSell+=quote; }
                if (trade.Time>state.LowTime && trade.Time<=state.LowTime+2000) { if(trade.Buy) postBuy+=quote; else postSell+=quote; }
                if (trade.Time>=now-2000) { if(trade.Buy) recentBuy+=quote; else recentSell+=quote; }
                else if (trade.Time>=now-4000 && !trade.Buy) earlierSell+=quote;
                // The list is in time order, so these end holding the last price at or before
                // now-2000 and at or before now-4000.
                if (trade.Time<=now-2000) { observedHalfSecondAgo=trade.Price; observedHalfSecondAvailable=true; }
                if (trade.Time<=now-4000) { observedOneSecondAgo=trade.Price; observedOneSecondAvailable=true; }
                // Only trades since the low, and within the last 8 s, count toward retests and
                // higher lows.
                if (trade.Time>=Math.Max(state.LowTime,now-8000))
                {
                    bool hit=trade.Price<=state.Low+tick;
                    // A retest is counted when the price enters the band around the low, at least
                    // 250 ms after the last counted retest. Staying inside the band does not count
                    // again.
                    if (hit && !higher && trade.Time-higherTime>=250) { higherTicks++; higherTime=trade.Time; }
                    higher=hit;
                    // A higher low is a trade lower than both its neighbours, more than 200 ms
                    // after the low, and more than one tick above the previous higher low. The
                    // first one is compared with the low itself.
                    if (index>0 && index+1<trades.Count && trades[index+1].Time<=now && trade.Time>state.LowTime+200 && trade.Time-higherLowTime>=250 && trade.Price>lastHigher+tick &&
                        trade.Price<trades[index-1].Price && trade.Price<trades[index+1].Price) { higherLows++; higherLowTime=trade.Time; lastHigher=trade.Price; }
                }
            }
            if (preBuy+preSell>0) { state.PreDelta=(preBuy-preSell)/(preBuy+preSell)*100; state.PreFlow=true; }
            if (postBuy+postSell>0) { state.PostDelta=(postBuy-postSell)/(postBuy+postSell)*100; state.PostFlow=true; }
            snapshot.preLowFlowAvailable=state.PreFlow;
            snapshot.postLowFlowAvailable=state.PostFlow;
            snapshot.preLowDelta=state.PreDelta;
            snapshot.postLowDelta=state.PostDelta;
            snapshot.eventQuoteVolume=state.LowBuyVolume+state.LowSellVolume;
            snapshot.baselineQuotePerSecond=state.BaselineRate;
            snapshot.spreadBps=book.Available ? book.SpreadBps:0;
            // Each speed is the percent fall per second over a 2 s step, floored at 0. For
            // example, 100 falling to 99 over 2 s gives 0.01*50=0.5.
            double previousSpeed=observedHalfSecondAvailable && observedOneSecondAvailable ? Math.Max(0,(observedOneSecondAgo-observedHalfSecondAgo)/observedOneSecondAgo*50):0;
            double currentSpeed=observedHalfSecondAvailable ? Math.Max(0,(observedHalfSecondAgo-observedPrice)/observedHalfSecondAgo*50):0;
            snapshot.dumpId=state.Id; snapshot.startTime=state.Start; snapshot.lowTime=state.LowTime; snapshot.startPrice=state.Price; snapshot.lowPrice=state.Low; snapshot.currentPrice=price;
            snapshot.depth=depth; snapshot.duration=(state.LowTime-state.Start)/1000.0; snapshot.progress=progress; snapshot.remainingUpside=Math.Max(0,(state.Price-price)/price*100); snapshot.boundaryKind=state.Kind;
            snapshot.baselineAvailable=state.Baseline; snapshot.velocity=state.Velocity; snapshot.volumeShock=state.Shock; snapshot.sellImbalance=state.Sell; snapshot.voidProxy=state.Void;
            // Holding reaches full scale 5 s after the meaningful low. It is weighted from 0.5 up
            // to 1 by retests beyond the first, with 4 touches giving the full weight.
            snapshot.dumpQuality=Clip(state.Dq); snapshot.lowHolding=Scale(now-state.MeaningfulLow,0,5000)*(0.5+0.5*Scale(Math.Max(0,higherTicks-1),0,3)/100);
            // With no earlier speed, a market that is also flat now scores 50. A fall that starts
            // only now scores 0.
            snapshot.deceleration=previousSpeed>0 ? Clip((previousSpeed-currentSpeed)/previousSpeed*100):(currentSpeed<=0?50:0);
            snapshot.flowReversal=state.PreFlow && state.PostFlow ? Scale(state.PostDelta-state.PreDelta,0,100):0;
            // This is the percent fall of sell volume from the earlier 2 s to the last 2 s. It is
            // clipped, so rising selling scores 0.
            snapshot.sellDecay=earlierSell>0 ? Clip((earlierSell-recentSell)/earlierSell*100):0;
            snapshot.bidSupport=book.Available ? Clip(book.Support):50;
            snapshot.exhaustion=Clip(0.25*snapshot.lowHolding+0.25*snapshot.deceleration+0.20*snapshot.flowReversal+0.15*snapshot.sellDecay+0.15*snapshot.bidSupport);
            snapshot.recoveryEvidence=RecoveryEvidence(progress); snapshot.buyFlow=state.PostFlow?Scale(state.PostDelta,-20,60):0; snapshot.higherLow=Scale(higherLows,0,2);
            // Starts at 50 and adds 2 points per point of support gained and per basis point of
            // spread narrowed since the Event began. For example, +5 support and -3 bps of spread
            // give 66.
            snapshot.bookRecovery=book.Available && state.InitialBook.Available ? Clip(50+(book.Support-state.InitialBook.Support)*2+(state.InitialBook.SpreadBps-book.SpreadBps)*2):50;
            snapshot.confirmation=Clip(0.35*snapshot.recoveryEvidence+0.30*snapshot.buyFlow+0.20*snapshot.higherLow+0.15*snapshot.bookRecovery);
            // New-low pressure is 100 at a fresh meaningful low and decays to 0 after 4 s. Sell
            // persistence is the sell share of the last 2 s, and 50 when there were no trades.
            snapshot.newLowPressure=100-Scale(now-state.MeaningfulLow,0,4000); snapshot.sellPersistence=(recentBuy+recentSell)>0?recentSell/(recentBuy+recentSell)*100:50;
            snapshot.negativeAcceleration=Scale(currentSpeed-previousSpeed,0,0.5);
            snapshot.risk=Clip(0.25*snapshot.newLowPressure+0.20*snapshot.sellPersistence+0.20*snapshot.negativeAcceleration+0.15*(100-snapshot.bidSupport)+0.20*snapshot.historyRisk);
            snapshot.timing=Timing(progress);
            // Risk is subtracted with a weight of 0.35, so a risk of 100 removes 35 points from an
            // otherwise perfect entry.
            snapshot.entry=Clip(0.25*snapshot.dumpQuality+0.30*snapshot.exhaustion+0.25*snapshot.confirmation+0.20*snapshot.timing-0.35*snapshot.risk);
            // An Event completes when it fully retraces the drop or 120 s after its start.
            // Completion takes effect after this call's scores are already computed.
            if (!state.Completed && (progress>=100 || now-state.Start>=120000)) state.Completed=true;
            // The reason depends on the peak progress, not the current one, so an Event that fully
            // recovered and then fell back still reads as recovered.
            snapshot.completed=state.Completed; snapshot.completionReason=state.Completed?(state.PeakProgress>=100?"recovered":"timeout"):null;
            snapshot.valid=true; snapshot.reason="";
            // The first matching rule wins. Strong selling at a fresh low overrides any rebound
            // signal, and the order must be kept for the labels to mean the same.
            snapshot.state=state.Completed?"COMPLETED":snapshot.newLowPressure>=75 && snapshot.sellPersistence>=60?"DUMPING":progress>=20 && snapshot.confirmation>=60?"REBOUNDING":progress>=5 && snapshot.confirmation>=35?"REVERSING":snapshot.exhaustion>=55 && snapshot.lowHolding>=40?"ABSORBING":snapshot.exhaustion>=35?"EXHAUSTING":"DUMPING";
            // A completed Event, or a rebound of 65% or more, reads LATE even when risk is high.
            // After that, RISKY comes before any score band.
            snapshot.entryState=state.Completed || progress>=65 ?"LATE":snapshot.risk>=65?"RISKY":snapshot.entry>=70?"STRONG":snapshot.entry>=55?"GOOD":snapshot.entry>=35?"WATCH":"WAIT";
            Current=snapshot; return snapshot;
        }
        /// <summary>
        /// Carries state between Evaluate calls: the anchor (Start, Price), the tracked low, the
        /// counting cursor (LastTime, LastTimeCount), running volumes and the drop metrics frozen
        /// at the last new low.
        /// </summary>
        sealed class Event
        {
            public long Start,LowTime,MeaningfulLow,LastTime;public int LastTimeCount;public double MeaningfulPrice;
            public double BuyVolume,SellVolume,LowBuyVolume,LowSellVolume,BaselineRate;
            public double Price,Low,PeakProgress,Dq,Velocity,Shock,Sell,Void,PreDelta,PostDelta;
            public bool Baseline,Completed,PreFlow,PostFlow;
            public string Id,Kind;public Book InitialBook;
        }
    }

    /// <summary>
    /// A max/min segment tree over bars that answers which bar at or after a given index first
    /// reaches recovery, reaches fail or goes past the lookahead time. Each query visits O(log n)
    /// subtrees instead of scanning every bar.
    /// </summary>
    public sealed class DumpOutcomeIndex
    {
        /// <summary>
        /// size is count rounded up to a power of two. For example, a count of 5 gives a size of 8,
        /// so node arrays have 16 entries and leaves sit at 8..15.
        /// </summary>
        readonly int count, size;
        readonly float[] highs, lows, times;
        public int VisitedNodes { get; private set; }
        public DumpOutcomeIndex(int count,Func<int,float> high,Func<int,float> low,Func<int,float> time)
        {
            this.count=count; size=1; while(size<count)size*=2;
            highs=new float[size*2];lows=new float[size*2];times=new float[size*2];
            // Padding leaves and NaN values get neutral values, -infinity for high and time and
            // +infinity for low, so they can never trigger a result.
            for(int i=0;i<size;i++){highs[size+i]=i<count?high(i):float.NegativeInfinity;lows[size+i]=i<count?low(i):float.PositiveInfinity;times[size+i]=i<count?time(i):float.NegativeInfinity;if(float.IsNaN(highs[size+i]))highs[size+i]=float.NegativeInfinity;if(float.IsNaN(lows[size+i]))lows[size+i]=float.PositiveInfinity;if(float.IsNaN(times[size+i]))times[size+i]=float.NegativeInfinity;}
            // Each internal node holds the max high, the min low and the max time of its two
            // children.
            for(int i=size-1;i>0;i--){highs[i]=Math.Max(highs[i*2],highs[i*2+1]);lows[i]=Math.Min(lows[i*2],lows[i*2+1]);times[i]=Math.Max(times[i*2],times[i*2+1]);}
        }
        /// <summary>
        /// Returns 1 for recovery, -1 for fail and 0 for none or expired. resolvedIndex is -1 when
        /// no bar triggers at all. If one bar reaches both levels, recovery wins.
        /// </summary>
        public int Resolve(int from,float recovery,float fail,float startTime,float lookahead,out int resolvedIndex)
        {
            VisitedNodes=0; resolvedIndex=Find(1,0,size,from,recovery,fail,startTime,lookahead);
            if(resolvedIndex<0) return 0;
            int leaf=size+resolvedIndex;
            // The first triggering bar may be the one that passed the lookahead limit. That means
            // neither level was reached in time.
            if(times[leaf]-startTime>lookahead) return 0;
            if(highs[leaf]>=recovery) return 1;
            return lows[leaf]<=fail?-1:0;
        }
        /// <summary>
        /// A depth-first search, left child first, so the lowest triggering index is found first.
        /// </summary>
        int Find(int node,int left,int right,int from,float recovery,float fail,float startTime,float lookahead)
        {
            // This drops ranges that lie wholly before from or start at or after count.
            VisitedNodes++;if(right<=from||left>=count)return -1;
            // A subtree is skipped only when none of its bars reaches recovery, none reaches fail,
            // and its latest time is still within lookahead.
            if(highs[node]<recovery && lows[node]>fail && times[node]-startTime<=lookahead)return -1;
            if(right-left==1)return left;
            int middle=(left+right)/2;
            int child=Find(node*2,left,middle,from,recovery,fail,startTime,lookahead);
            return child>=0?child:Find(node*2+1,middle,right,from,recovery,fail,startTime,lookahead);
        }
    }

    /// <summary>
    /// Finds the most recent confirmed start of a sharp drop in a price stream and the lowest price
    /// after it. An anchor must have a confirmed, steep fall after it and must either be a local
    /// top or mark a speed-up of the fall.
    /// </summary>
    public sealed class DynamicDumpDepth
    {
        public readonly struct Sample { public readonly long Time; public readonly double Price; public Sample(long time,double price){Time=time;Price=price;} }
        /// <summary>
        /// Bucket keeps the highest, lowest and last sample of one 100 ms slot.
        /// </summary>
        struct Bucket { public Sample High,Low,Close; }
        /// <summary>
        /// The windows are tried in order, and the first one that confirms a fall is used for that
        /// anchor.
        /// </summary>
        static readonly int[] ConfirmWindows={500,1000,2000,5000};
        readonly List<Bucket> buckets=new List<Bucket>(250);
        public Estimate Current { get; private set; }
        public int BucketCount => buckets.Count;

        /// <summary>
        /// Current is cleared first and set only when a drop passes every check.
        /// </summary>
        public void Evaluate(IReadOnlyList<Sample> observed,long now)
        {
            Current=null;
            buckets.Clear(); long previous=0;
            for(int index=0;index<observed.Count;index++)
            {
                var sample=observed[index];
                // Uses the same 24 s window, order and price filters as the trade filter in
                // DumpIndicatorsV3.
                if(sample.Time<now-24000||sample.Time>now)continue;
                if(sample.Time<previous||sample.Price<=0||double.IsNaN(sample.Price)||double.IsInfinity(sample.Price))continue;
                previous=sample.Time; int count=buckets.Count;
                // Time/100 keys the 100 ms slot. A new bucket starts when a sample's slot differs
                // from the last bucket's close.
                if(count==0||sample.Time/100!=buckets[count-1].Close.Time/100)buckets.Add(new Bucket{High=sample,Low=sample,Close=sample});
                else{var b=buckets[count-1];if(sample.Price>b.High.Price)b.High=sample;if(sample.Price<b.Low.Price)b.Low=sample;b.Close=sample;buckets[count-1]=b;}
            }
            // Needs at least 8 buckets and a last bucket at most 1.5 s old.
            if(buckets.Count<8||now-buckets[buckets.Count-1].Close.Time>1500)return;
            double highest=0; long anchorTime=0;
            for(int index=0;index<buckets.Count;index++)
            {
                var anchor=buckets[index].Close;
                if(anchor.Time<now-20000)continue;
                // The lookback reaches back to the earliest bucket whose close is within 2 s of
                // the anchor. It needs at least 3 buckets spanning at least 1 s, with no gap over
                // 1.5 s.
                int start=index; while(start>0 && buckets[start-1].Close.Time>=anchor.Time-2000)start--;
                if(index-start<2 || anchor.Time-buckets[start].Close.Time<1000)continue;
                bool gap=false; for(int item=start+1;item<=index;item++)if(buckets[item].Close.Time-buckets[item-1].Close.Time>1500)gap=true;
                if(gap)continue;
                // Slope is percent per second. Noise is the path travelled beyond the net move, as
                // a percent of the anchor price. The fall needed to confirm is at least 0.30%, or
                // 1.5 times the noise.
                double incoming=Slope(buckets[start].Close,anchor);
                double travelled=0; for(int item=start+1;item<=index;item++)travelled+=Math.Abs(buckets[item].Close.Price-buckets[item-1].Close.Price);
                double noise=Math.Max(0,travelled-Math.Abs(anchor.Price-buckets[start].Close.Price))/anchor.Price*100;
                double noiseLimit=Math.Max(0.30,noise*1.5);
                var high=buckets[index].High; double sellTrough=high.Price;
                // Finds the highest bucket high within 1 s before the anchor, then the lowest low
                // reached before that high.
                for(int item=index;item>=start && anchor.Time-buckets[item].Close.Time<=1000;item--)if(buckets[item].High.Price>high.Price)high=buckets[item].High;
                for(int item=start;item<=index;item++)if(buckets[item].Low.Time<high.Time)sellTrough=Math.Min(sellTrough,buckets[item].Low.Price);
                // The anchor is consistent (a local top) when that high lies within 400 ms of the
                // anchor and rose from the trough by at least the noise, and by no less than 0.1%.
                bool consistent=high.Time>=anchor.Time-400 && (high.Price-sellTrough)/high.Price*100>=Math.Max(0.1,noise);
                foreach(int window in ConfirmWindows)
                {
                    // The confirming bucket is the first close at or after anchor+window. It must
                    // land within 300 ms of that point, with no gap after the anchor.
                    int confirm=index+1; while(confirm<buckets.Count && buckets[confirm].Close.Time<anchor.Time+window)confirm++;
                    if(confirm>=buckets.Count||buckets[confirm].Close.Time>anchor.Time+window+300)continue;
                    bool confirmGap=false;for(int item=index+1;item<=confirm;item++)if(buckets[item].Close.Time-buckets[item-1].Close.Time>1500)confirmGap=true;
                    if(confirmGap)continue;
                    var confirmation=buckets[confirm].Close;
                    double outgoing=Slope(anchor,confirmation);
                    // The confirming fall must exceed the noise limit and be at least 0.12% per
                    // second.
                    if((anchor.Price-confirmation.Price)/anchor.Price*100<noiseLimit || outgoing>-0.12)continue;
                    // An acceleration needs a flat or falling lead-in and an outgoing fall at
                    // least 3 times steeper (and at least 0.12% per second). The slope must also
                    // change by at least 0.10.
                    bool acceleration=incoming<=0.01 && outgoing<-Math.Max(0.12,Math.Abs(incoming)*3) && incoming-outgoing>=0.10;
                    if(!consistent&&!acceleration)continue;
                    // A consistent anchor is moved back to its local high.
                    var candidate=consistent?high:anchor; if(candidate.Time<now-20000)continue;
                    double gain=incoming-outgoing;
                    // Anchors more than 1.5 s apart start a new cluster, so the latest cluster
                    // wins. Within a cluster, a candidate replaces Current only if its slope
                    // change is over 10% stronger. anchorTime advances even when nothing is
                    // replaced, so a chain of close anchors stays one cluster.
                    if(Current==null || anchor.Time-anchorTime>1500 || gain>highest*1.1)
                    {
                        Current=new Estimate{Anchor=candidate,Low=candidate,Confirmed=confirmation.Time,Kind=consistent?"reversal":"acceleration"};
                        highest=gain;
                    }
                    anchorTime=anchor.Time; break;
                }
            }
            if(Current==null)return;
            // The low is found from the raw samples, not the buckets, so it is the exact lowest
            // price after the anchor up to now.
            for(int index=0;index<observed.Count;index++)
            {
                var sample=observed[index];
                if(sample.Time<=Current.Anchor.Time||sample.Time>now||!(sample.Price>0)||sample.Price>=Current.Low.Price)continue;
                Current.Low=sample;
            }
            // Drops of less than 0.30% are discarded.
            if(Current.Depth<0.30)Current=null;
        }
        /// <summary>
        /// Gives percent change per second for millisecond times. For example, 100 to 99 over 1000
        /// ms gives -1. Samples that are not in time order give 0.
        /// </summary>
        static double Slope(Sample a,Sample b){if(b.Time<=a.Time)return 0;return(b.Price-a.Price)/a.Price*100000/(b.Time-a.Time);}
        public sealed class Estimate
        {
            public Sample Anchor,Low;
            /// <summary>
            /// The drop from anchor to low, as a percent of the anchor price.
            /// </summary>
            public double Depth=>100*(Anchor.Price-Low.Price)/Anchor.Price;
            public long Confirmed;
            public string Kind;
        }
    }
}
