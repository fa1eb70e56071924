/*
 * Builds entry-indicator snapshots only from data that matches one chart instrument and session.
 * Evaluate checks the dump and the newest tick against the key, the session and age limits. If a
 * check fails, or the trade window is incomplete, it returns a snapshot holding only a waiting
 * reason and an empty history. Otherwise it scores prior rebound history and passes everything to
 * DecisionIndicators.
 */
using System;
using System.Collections.Generic;
using Lynx.TradingAdapters.Bybit;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    // Entry evidence bound to one chart instrument and session. Stale or
    // mismatched data, or an incomplete trade window, yields a waiting snapshot.
    public sealed class ScopedEntryIndicators
    {
        public Result Evaluate(Lynx.Trading.InstrumentKey instrument,int session,long now,DumpIndicatorsV3.Snapshot dump,IReadOnlyList<DumpIndicatorsV3.Trade> ticks,PreviousReboundHistory history,string policy,DecisionSettings settings,double costs,bool complete)
        {
            var result=new Result{Instrument=instrument,ChartSessionId=session};
            // The dump must be less than 1600 behind now and the last tick at most 1500 behind;
            // neither may be later than now. Only the last element's time is checked.
            bool valid=instrument.IsValid&&session>0&&dump!=null&&dump.Instrument.Equals(instrument)&&dump.ChartSessionId==session&&dump.symbol==instrument.Symbol&&dump.observedAt<=now&&now-dump.observedAt<1600&&ticks!=null&&ticks.Count>0&&ticks[ticks.Count-1].Time<=now&&now-ticks[ticks.Count-1].Time<=1500;
            if(!valid||!complete){result.Snapshot=new DecisionIndicators.Snapshot{symbol=instrument.Symbol,observedAt=now,reason=!valid?"Waiting for original chart/session data":"Incomplete trade window",history=new DecisionIndicators.History()};return result;}
            // An invalid dump contributes depth 0 and velocity -1.
            var prior=history.Evaluate(DecisionRuntime.LiveScope(instrument),now,policy,dump.valid?dump.depth:0,dump.valid?dump.velocity:-1,settings,50,0);
            // With no samples, the prior is labelled NO_DATA and given a score of 50.
            if(prior.Samples==0){prior.Source="NO_DATA";prior.Scope="INSTRUMENT_NO_DATA";prior.Score=50;}
            result.Snapshot=new DecisionIndicators().Evaluate(instrument.Symbol,now,dump,ticks,prior,settings,costs);
            return result;
        }
        public sealed class Result
        {
            public Lynx.Trading.InstrumentKey Instrument{get;internal set;}public int ChartSessionId{get;internal set;}public DecisionIndicators.Snapshot Snapshot{get;internal set;}
            /// <summary>
            /// A waiting snapshot also counts as current, because its observedAt is the evaluation
            /// time; it stays current only while less than 1600 behind now.
            /// </summary>
            public bool IsCurrent(Lynx.Trading.InstrumentKey instrument,int session,long now){return Instrument.Equals(instrument)&&ChartSessionId==session&&Snapshot!=null&&now>=Snapshot.observedAt&&now-Snapshot.observedAt<1600;}
        }
    }
}
