/*
 * Scores a symbol at a millisecond timestamp, either before a trade (entry attractiveness from a
 * detected dump and the recovery headroom left after costs) or during an open position (confidence
 * and exit pressure from recent trades). DecisionSettings holds costs, weights and thresholds, and
 * Evaluate relies on the array lengths that Validate checks. Evaluate keeps two stores between
 * calls: the last valid pre-trade snapshot per symbol, which can seed a new position's target, and
 * per-position memory of target, prior confidence, smoothed energy and extremes. Callers pass the
 * live position keys to RetainPositions so memory for closed positions is dropped.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    /// <summary>
    /// Real event-time Entry Attractiveness and Exit Pressure from canonical trades + optional L2.
    /// </summary>
    [Serializable]
    public sealed class DecisionSettings
    {
        public bool Enabled = true;
        public bool UseSizingCostReserve = true;
        /// <summary>
        /// Costs and premiums are in percent, e.g. 0.055 means 0.055% of price.
        /// </summary>
        public double EntryFee = 0.055, ExitFee = 0.055, Slippage = 0.04, RiskPremium = 0.1, HoldingRiskPremium = 0.05;
        public double RecoveryFraction = 0.5, HeadroomScale = 0.5, TransitionSeconds = 4;
        public double HistoryPriorSamples = 8, PreviousSuccessWeight = 12, PreviousFailureWeight = 18, StreakWeight = 4, HistoryAgeHours = 24;
        public double[] EntryWeights = { 0.6, 0.4 }, EnergyWeights = { 0.3, 0.25, 0.2, 0.15, 0.1 }, ConfidenceWeights = { 0.55, 0.2, 0.15, 0.1 }, ExitWeights = { 0.25, 0.25, 0.2, 0.2, 0.1 }, ConfidenceThresholds = { 25, 40, 60, 75 };
        public double VirtualMaxSeconds = 900;

        /// <summary>
        /// Returns null when all settings are usable, otherwise the first failing rule as a
        /// message; checks run in order and stop at the first failure.
        /// </summary>
        public string Validate()
        {
            foreach (double cost in new[] { EntryFee, ExitFee, Slippage, RiskPremium, HoldingRiskPremium })
                if (!Finite(cost) || cost < 0.0 || cost > 5.0) return "Costs/premiums must be 0–5 percent.";
            if (!Finite(RecoveryFraction) || RecoveryFraction <= 0.0 || RecoveryFraction > 1.0) return "RecoveryFraction must be >0 and <=1.";
            if (!Finite(HeadroomScale) || HeadroomScale <= 0.0 || HeadroomScale > 10.0) return "HeadroomScale must be >0 and <=10.";
            if (!Finite(TransitionSeconds) || TransitionSeconds < 3.0 || TransitionSeconds > 5.0) return "TransitionSeconds must be 3–5.";
            if (!Finite(HistoryPriorSamples) || HistoryPriorSamples < 1 || HistoryPriorSamples > 1000) return "HistoryPriorSamples must be 1–1000.";
            if (!Finite(HistoryAgeHours) || HistoryAgeHours <= 0 || HistoryAgeHours > 720) return "HistoryAgeHours must be >0 and <=720.";
            foreach (double weight in new[] { PreviousSuccessWeight, PreviousFailureWeight, StreakWeight })
                if (!Finite(weight) || weight < 0 || weight > 50) return "History weights must be 0–50.";
            if (!Finite(VirtualMaxSeconds) || VirtualMaxSeconds < 15 || VirtualMaxSeconds > 3600) return "VirtualMaxSeconds must be 15–3600.";
            if (!Weights(EntryWeights, 2) || !Weights(EnergyWeights, 5) || !Weights(ConfidenceWeights, 4) || !Weights(ExitWeights, 5)) return "Weights must be finite, nonnegative and sum to 1.";
            if (ConfidenceThresholds == null || ConfidenceThresholds.Length != 4) return "Four confidence thresholds required.";
            double previous = 0.0;
            // Thresholds must rise strictly, with the first above 0 and the last below 100, which
            // keeps the bands in ConfidenceStatus ordered.
            foreach (double threshold in ConfidenceThresholds) { if (!Finite(threshold) || threshold <= previous || threshold >= 100.0) return "Confidence thresholds must increase inside 0–100."; previous = threshold; }
            return null;
        }
        /// <summary>
        /// Exact length matters because Sum indexes one value per weight; the sum is compared to 1
        /// with a 0.00001 tolerance for floating-point rounding.
        /// </summary>
        static bool Weights(double[] w, int n) { if (w == null || w.Length != n) return false; double s=0; foreach (double x in w) { if(!Finite(x)||x<0)return false;s+=x;} return Math.Abs(s-1)<0.00001; }
        public static bool Finite(double v) { return !double.IsNaN(v)&&!double.IsInfinity(v); }
    }

    public sealed class DecisionIndicators
    {
        public const string Version = "decision-v1";

        /// <summary>
        /// Score defaults to 50, the neutral midpoint, when no history exists.
        /// </summary>
        [Serializable]
        public sealed class History { public double Score=50,Reliability;public int Samples,Streak;public double PreviousOutcomeAge=-1;public string Source="NO_DATA",PreviousComparableOutcome="UNKNOWN",PreviousSignalOutcome="UNKNOWN",Scope="NONE";}
        /// <summary>
        /// Best is the most favorable price reported for the position; Evaluate turns it into a
        /// percent MFE.
        /// </summary>
        public readonly struct Position { public readonly string Key; public readonly long Opened; public readonly bool Long; public readonly double Entry,Target,Best; public Position(string key,long opened,bool isLong,double entry,double target,double best){Key=key;Opened=opened;Long=isLong;Entry=entry;Target=target;Best=best;} }
        [Serializable]
        public sealed class Snapshot
        {
            public string model=Version,symbol,mode="PRE_TRADE",status="WAIT",positionKey,reason,confidenceStatus="NEUTRAL";
            public long observedAt;
            public bool valid,positionMetricsComplete=true;
            public DumpIndicatorsV3.Snapshot analytics;
            public History history;
            public string targetSource="NONE";
            // Shared heuristic/analytic fields
            public double entryScore,exitPressure,technicalEntry,idealPotential,currentPotential,requiredReturn,headroom,potentialAdequacy,expectedTarget;
            public double potentialAtEntry,potentialUtilization,remainingPotential,remainingEdge,targetProximity,energy,energyTrend,energyDecay,structure,mfe,mae,retainedMfe,giveback,currentProfit,continuationRisk;
            public double reboundVelocity,favorableFlow,positiveAcceleration,higherLowStrength,bookSupport;
            public double displayedConfidence=50,positionConfidence=50;
            public string entryExplanation,confidenceExplanation,exitExplanation;
        }

        /// <summary>
        /// Last valid pre-trade snapshot per symbol; cleared completely once it grows past 2000
        /// entries.
        /// </summary>
        readonly Dictionary<string,Snapshot> preEntries=new Dictionary<string,Snapshot>();
        readonly Dictionary<string,PositionMemory> positions=new Dictionary<string,PositionMemory>();
        /// <summary>
        /// Persists per position key across Evaluate calls; LastTime drives both the smoothing
        /// interval and the gap check that marks metrics incomplete.
        /// </summary>
        sealed class PositionMemory { public double Target,Potential,Prior,LastEnergy,SmoothedEnergy,Mfe,Mae;public long LastTime;public string TargetSource;public bool Complete=true;}

        /// <summary>
        /// Keys are collected first and removed afterwards because a Dictionary cannot be modified
        /// while its keys are enumerated.
        /// </summary>
        public void RetainPositions(HashSet<string> liveKeys)
        {
            var remove=new List<string>();
            foreach(var item in positions.Keys) if(!liveKeys.Contains(item))remove.Add(item);
            foreach(var key in remove)positions.Remove(key);
        }

        public Snapshot Evaluate(string symbol,long now,DumpIndicatorsV3.Snapshot d,IReadOnlyList<DumpIndicatorsV3.Trade> ticks,
            History h,DecisionSettings c,double costReserve,Position? position=null)
        {
            h=h??new History();
            // Until a position blend applies, the displayed confidence is the history score.
            var fresh=new Snapshot{symbol=symbol,observedAt=now,analytics=d,history=h,displayedConfidence=h.Score};
            fresh.confidenceStatus=ConfidenceStatus(h.Score,c);
            fresh.confidenceExplanation="History: "+h.Source+" / "+h.Scope+"; n="+h.Samples+"; previous comparable="+h.PreviousComparableOutcome+"; previous signal="+h.PreviousSignalOutcome+"; streak="+h.Streak;
            bool dumpValid=d!=null&&d.valid&&d.symbol==symbol&&d.lowPrice>0&&d.startPrice>=d.lowPrice;
            double livePrice=ticks.Count>0?ticks[ticks.Count-1].Price:0.0;
            // Times are milliseconds; the last trade must be no later than now and at most 1500 ms
            // old, otherwise the snapshot returns early with valid left false.
            bool freshTick=livePrice>0&&DecisionSettings.Finite(livePrice)&&ticks.Count>0&&now>=ticks[ticks.Count-1].Time&&now-ticks[ticks.Count-1].Time<=1500;
            if(!freshTick){fresh.reason="Waiting for current trades";fresh.mode=position.HasValue?"POSITION":"PRE_TRADE";if(position.HasValue){fresh.displayedConfidence=50;fresh.confidenceStatus="NEUTRAL";fresh.confidenceExplanation=fresh.reason;}return fresh;}

            // Without the sizing reserve, default settings give 0.055 + 0.055 + 0.04 = 0.15%
            // round-trip cost; adding RiskPremium 0.1 makes requiredReturn 0.25%.
            double entryCost=c.UseSizingCostReserve?costReserve:c.EntryFee+c.ExitFee+c.Slippage;
            // Holding only needs the exit side, so the cost is half the reserve, or by default
            // 0.055 + 0.04 / 2 = 0.075%.
            double holdingCost=c.UseSizingCostReserve?costReserve*0.5:c.ExitFee+c.Slippage*0.5;
            if(!DecisionSettings.Finite(entryCost)||entryCost<0){fresh.reason="Invalid cost settings";return fresh;}
            fresh.requiredReturn=entryCost+c.RiskPremium;

            if(dumpValid)
            {
                // Example: start 100, low 90, RecoveryFraction 0.5 gives target 95, ideal
                // potential (95/90 - 1) × 100 ≈ 5.556%; at live price 92 the current potential is
                // ≈ 3.261%, and headroom ≈ 3.261 - 0.25 = 3.011%.
                fresh.expectedTarget=d.lowPrice+(d.startPrice-d.lowPrice)*c.RecoveryFraction;
                fresh.targetSource="HEURISTIC_RECOVERY";
                fresh.idealPotential=(fresh.expectedTarget/d.lowPrice-1)*100;
                fresh.currentPotential=(fresh.expectedTarget/livePrice-1)*100;
                fresh.headroom=fresh.currentPotential-fresh.requiredReturn;
                fresh.technicalEntry=d.entry;
                // Headroom is mapped so 0 scores 0 and HeadroomScale scores 100; 3.011% with scale
                // 0.5 clips to 100.
                fresh.potentialAdequacy=Scale(fresh.headroom,0,c.HeadroomScale);
                fresh.entryScore=Sum(c.EntryWeights,fresh.technicalEntry,fresh.potentialAdequacy);
                // The first matching condition wins, so risk and lack of edge override a high
                // score; e.g. entryScore 80 with progress 70 is LATE, not STRONG.
                fresh.status=d.risk>=65?"RISKY":fresh.headroom<=0?"NO EDGE":d.completed||d.progress>=65?"LATE":fresh.entryScore>=70?"STRONG":fresh.entryScore>=55?"GOOD":fresh.entryScore>=35?"WATCH":"WAIT";
                fresh.valid=true;
                fresh.entryExplanation="Technical "+fresh.technicalEntry.ToString("0")+"; headroom "+fresh.headroom.ToString("0.000")+"%; remaining potential "+fresh.currentPotential.ToString("0.000")+"%; required "+fresh.requiredReturn.ToString("0.000")+"%. Target is a configurable recovery scenario, not a calibrated forecast.";
            }

            if(!position.HasValue)
            {
                if(!dumpValid&&!fresh.valid)fresh.reason="Waiting for dump event";
                if(fresh.valid)
                {
                    // Only valid snapshots are stored, so a later position seeds only from a real
                    // scored event.
                    if(preEntries.Count>2000)preEntries.Clear();
                    preEntries[symbol]=fresh;
                }
                return fresh;
            }

            var active=position.Value;
            fresh.mode="POSITION";fresh.positionKey=active.Key;
            // A future open time is rejected as well as a bad entry price, since holding time and
            // the blend below assume now is not before Opened.
            if(active.Entry<=0||!DecisionSettings.Finite(active.Entry)||active.Opened>now){fresh.valid=false;fresh.status="WAIT";fresh.reason="Invalid position";return fresh;}
            double sign=active.Long?1:-1;
            PositionMemory memory;
            if(!positions.TryGetValue(active.Key,out memory))
            {
                // A pre-trade target is reused only for long positions and only if it was observed
                // no more than 1500 ms before the position opened.
                bool previousFresh=preEntries.TryGetValue(symbol,out Snapshot pre)&&pre.valid&&pre.observedAt<=active.Opened&&active.Opened-pre.observedAt<=1500&&active.Long;
                double candidateTarget=previousFresh?pre.expectedTarget:active.Target;
                bool usable=DecisionSettings.Finite(candidateTarget)&&candidateTarget>0;
                // Without a usable target the entry price stands in, Potential is 0 and the source
                // is UNAVAILABLE, which later forces the snapshot invalid; Complete is false if
                // the first evaluation comes over 1500 ms after opening.
                memory=new PositionMemory{Target=usable?candidateTarget:active.Entry,Potential=usable?sign*(candidateTarget/active.Entry-1)*100:0,Prior=previousFresh?pre.displayedConfidence:h.Score,LastTime=active.Opened,TargetSource=!usable?"UNAVAILABLE":previousFresh?"EVENT_AT_ENTRY":"INITIAL_POSITION_TP_FALLBACK",Complete=now-active.Opened<=1500};
                // The cap clears all stored positions at once, including live ones, which then
                // restart from fresh memory.
                if(positions.Count>=2000)positions.Clear();
                positions[active.Key]=memory;
            }
            // A gap over 2500 ms between evaluations, or time going backwards, means extremes may
            // have been missed, so coverage stays marked partial from then on.
            if(now<memory.LastTime||now-memory.LastTime>2500)memory.Complete=false;
            fresh.currentProfit=sign*(livePrice/active.Entry-1)*100;
            if(DecisionSettings.Finite(active.Best)&&active.Best>0)memory.Mfe=Math.Max(memory.Mfe,sign*(active.Best/active.Entry-1)*100);
            // latest and b2 hold the last trade prices at or before 2 s and 4 s ago; both default
            // to the live price so missing samples give zero movement.
            double latest=livePrice,b2=livePrice,buy=0,sell=0;int rise=0,eval=0,lows=0;double lastLow=active.Long?double.MinValue:double.MaxValue;long lowTime=0;bool sawPrev2=false,sawPrev4=false;
            for(int i=0;i<ticks.Count;i++)
            {
                var t=ticks[i];
                // Trades after now, with non-positive price or a non-finite notional are ignored.
                if(t.Time>now||t.Price<=0||!DecisionSettings.Finite(t.Price*t.Size))continue;
                if(t.Time>=active.Opened)
                {
                    double pnl=sign*(t.Price/active.Entry-1)*100;
                    memory.Mfe=Math.Max(memory.Mfe,pnl);memory.Mae=Math.Max(memory.Mae,-pnl);
                }
                // Trades come in time order, so the last matching assignment keeps the newest
                // trade that is at least 2 s (or 4 s) old.
                if(t.Time<=now-2000){latest=t.Price;sawPrev2=true;}
                if(t.Time<=now-4000){b2=t.Price;sawPrev4=true;}
                // Buy and sell notional over the last 2 s feed the flow imbalance.
                if(t.Time>=now-2000){if(t.Buy)buy+=t.Price*t.Size;else sell+=t.Price*t.Size;}
                // The structure window is the later of the opening time and 8 s ago; rise counts
                // moves that are flat or in the position's favor.
                if(t.Time>=Math.Max(active.Opened,now-8000)&&i>0)
                {
                    eval++;if(sign*(t.Price-ticks[i-1].Price)>=0)rise++;
                    // A local extreme (a trough for longs, a peak for shorts) needs a following
                    // trade not after now to confirm it, and must be at least 250 ms after the
                    // last recorded one.
                    if(i+1<ticks.Count&&ticks[i+1].Time<=now&&t.Time-lowTime>=250&&(active.Long?(t.Price<ticks[i-1].Price&&t.Price<ticks[i+1].Price):(t.Price>ticks[i-1].Price&&t.Price>ticks[i+1].Price)))
                    {
                        // The first extreme is only recorded; later ones count when they improve
                        // on the previous, e.g. troughs 10.0 then 10.2 give one higher low.
                        if(lowTime>0&&(active.Long?t.Price>lastLow:t.Price<lastLow))lows++;
                        lastLow=t.Price;lowTime=t.Time;
                    }
                }
            }
            memory.Mfe=Math.Max(memory.Mfe,fresh.currentProfit);memory.Mae=Math.Max(memory.Mae,-fresh.currentProfit);
            // Deliberately simple displacement proxies; missing inputs are neutral, not reversed.
            double velocity=sawPrev2?sign*(livePrice/latest-1)*50:0;
            double accel=sawPrev2&&sawPrev4?sign*(latest/b2-1)*50:0;
            double flow=buy+sell>0?sign*(buy-sell)/(buy+sell)*100:0;
            fresh.reboundVelocity=Scale(velocity,0,.5);fresh.favorableFlow=Scale(flow,-20,60);
            // Rewards velocity above the previous 2-second move; e.g. velocity 0.2 and accel 0.05
            // give Scale(0.15, 0, 0.3) = 50.
            fresh.positiveAcceleration=Scale(velocity-accel,0,.3);
            // Two higher lows reach 100, so each one adds 50.
            fresh.higherLowStrength=Scale(lows,0,2);
            fresh.bookSupport=dumpValid?(active.Long?d.bidSupport:100-d.bidSupport):50;
            fresh.energy=Sum(c.EnergyWeights,fresh.reboundVelocity,fresh.favorableFlow,fresh.positiveAcceleration,fresh.higherLowStrength,fresh.bookSupport);
            double elapsed=Math.Max(0,(now-memory.LastTime)/1000.0);
            // On the first evaluation the smoothed energy is seeded with the current value, so the
            // trend starts at zero.
            if(memory.LastEnergy==0&&memory.SmoothedEnergy==0)memory.SmoothedEnergy=fresh.energy;
            fresh.energyTrend=fresh.energy-memory.SmoothedEnergy;
            // Only falling energy adds decay; a trend of -20 gives 50.
            fresh.energyDecay=Scale(-fresh.energyTrend,0,40);
            // Exponential smoothing with a 3-second time constant; 3 s elapsed moves the average
            // about 63% of the way to the new energy.
            memory.SmoothedEnergy+=(fresh.energy-memory.SmoothedEnergy)*(1-Math.Exp(-elapsed/3.0));
            memory.LastEnergy=fresh.energy;memory.LastTime=now;

            fresh.mfe=memory.Mfe;fresh.mae=memory.Mae;
            // Example: profit 1% after an MFE of 2% retains 50 and gives back 50; without an MFE
            // both are neutral.
            fresh.retainedMfe=memory.Mfe>0?Clip(fresh.currentProfit/memory.Mfe*100):50;
            fresh.giveback=memory.Mfe>0?100-fresh.retainedMfe:0;
            double holding=dumpValid&&active.Long?d.lowHolding:(velocity>=0?60:20);
            // Structure is 40% higher lows, 30% low holding and 30% share of non-adverse ticks,
            // with 50 when no ticks were evaluated.
            fresh.structure=.4*fresh.higherLowStrength+.3*holding+.3*(eval>0?rise*100.0/eval:50);
            fresh.positionConfidence=Sum(c.ConfidenceWeights,fresh.energy,fresh.structure,fresh.retainedMfe,h.Score);
            // Blend goes from 0 at opening to 1 after TransitionSeconds; with 4 s, at 2 s the
            // displayed value is half the prior and half the live confidence.
            double blend=Math.Max(0,Math.Min(1,(now-active.Opened)/(c.TransitionSeconds*1000)));
            fresh.displayedConfidence=memory.Prior*(1-blend)+fresh.positionConfidence*blend;
            fresh.confidenceStatus=ConfidenceStatus(fresh.displayedConfidence,c);
            fresh.targetSource=memory.TargetSource;fresh.expectedTarget=memory.Target;
            fresh.potentialAtEntry=memory.Potential;
            fresh.remainingPotential=sign*(memory.Target/livePrice-1)*100;
            fresh.remainingEdge=fresh.remainingPotential-holdingCost-c.HoldingRiskPremium;
            // Example: entry potential 3% and profit 1.5% give 50; zero or negative potential
            // gives 0.
            fresh.potentialUtilization=memory.Potential>0?Clip(fresh.currentProfit/memory.Potential*100):0;
            fresh.targetProximity=fresh.potentialUtilization;
            fresh.continuationRisk=dumpValid&&active.Long?d.risk:Clip(.5*Scale(-flow,0,80)+.5*Scale(-velocity,0,.5));
            // Example: remaining edge 0.25% with HeadroomScale 0.5 scores 50, so the lack of edge
            // is 50.
            double lackEdge=100-Scale(fresh.remainingEdge,0,c.HeadroomScale);
            fresh.exitPressure=Sum(c.ExitWeights,fresh.potentialUtilization,lackEdge,fresh.energyDecay,fresh.continuationRisk,fresh.giveback);
            // A reversal needs all three: high continuation risk, flow below -30 and velocity
            // below -0.05.
            bool reversal=fresh.continuationRisk>=75&&flow<-30&&velocity<-.05;
            // True once the live price reaches the target in the position's direction.
            bool target=sign*(livePrice-memory.Target)>=0;
            // Checks run in order: reversal, then take profit only when in profit, then exit, then
            // hold strong, then hold.
            fresh.status=reversal?"REVERSAL":fresh.currentProfit>0&&(target||fresh.potentialUtilization>=75&&fresh.remainingEdge<=0)?"TAKE PROFIT":fresh.remainingEdge<=0||fresh.exitPressure>=65?"EXIT":fresh.displayedConfidence>=75&&fresh.remainingEdge>=c.HeadroomScale*.5&&fresh.exitPressure<35?"HOLD STRONG":"HOLD";
            // Validity depends only on having a usable target, so missing trade data alone does
            // not invalidate the position snapshot.
            fresh.valid=memory.TargetSource!="UNAVAILABLE";
            fresh.positionMetricsComplete=memory.Complete;
            if(!fresh.valid){fresh.status="WAIT";fresh.reason="Initial target unavailable";}
            fresh.confidenceExplanation="Position energy "+fresh.energy.ToString("0")+"; structure "+fresh.structure.ToString("0")+"; retained MFE "+fresh.retainedMfe.ToString("0")+"; history "+h.Score.ToString("0")+". "+(memory.Complete?"":"Extrema coverage is partial.");
            fresh.exitExplanation="Potential used "+fresh.potentialUtilization.ToString("0")+"%; remaining edge "+fresh.remainingEdge.ToString("0.000")+"%; energy trend "+fresh.energyTrend.ToString("+0;-0;0")+"; giveback "+fresh.giveback.ToString("0")+"%. "+memory.TargetSource;
            return fresh;
        }

        public static double Clip(double x)=>Math.Max(0,Math.Min(100,x));
        static double Scale(double x,double a,double b)=>Clip((x-a)/(b-a)*100);
        /// <summary>
        /// Each weight multiplies the value at the same index; the weighted total is clipped to
        /// 0–100.
        /// </summary>
        static double Sum(double[] w,params double[] values){double s=0;for(int i=0;i<w.Length;i++)s+=w[i]*values[i];return Clip(s);}
        /// <summary>
        /// With default thresholds 25, 40, 60 and 75, a score of 50 is NEUTRAL and exactly 75 is
        /// STRONG, because each band excludes its upper bound.
        /// </summary>
        public static string ConfidenceStatus(double x,DecisionSettings c)=>x<c.ConfidenceThresholds[0]?"VERY LOW":x<c.ConfidenceThresholds[1]?"LOW":x<c.ConfidenceThresholds[2]?"NEUTRAL":x<c.ConfidenceThresholds[3]?"HIGH":"STRONG";
    }
}
