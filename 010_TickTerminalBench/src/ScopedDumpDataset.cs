/*
 * Turns indicator outcome rows into rows labelled with one chart instrument and session. When Step
 * sees a new key or session, it first flushes the old engine with an empty step tagged
 * "chart-or-session-changed", provided the old instrument was valid. It then replaces the engine
 * and the stored pair, so outcomes never carry over. Snapshots from another instrument, session or
 * symbol, from the future, or too old are dropped and the step is censored.
 */
using System;
using System.Collections.Generic;
using Lynx.TradingAdapters.Bybit;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    // Dataset rows scoped to one chart instrument and session. It owns its
    // engine and restarts it when the instrument or session changes, so another
    // venue cannot inherit its state.
    public sealed class ScopedDumpDataset
    {
        private DumpIndicatorOutcomes engine=new DumpIndicatorOutcomes();
        private Lynx.Trading.InstrumentKey instrument;private int session;
        public List<Row> Step(Lynx.Trading.InstrumentKey key,int chartSession,IReadOnlyList<DumpIndicatorsV3.Trade> trades,long now,DumpIndicatorsV3.Snapshot snapshot,double rebound,double quality,string censor=null)
        {
            var output=new List<Row>();
            if(!key.Equals(instrument)||chartSession!=session)
            {
                // The flush is wrapped before the fields change, so its rows still carry the old
                // instrument and session.
                if(instrument.IsValid)Wrap(output,engine.Step(Array.Empty<DumpIndicatorsV3.Trade>(),now,null,0,0,"chart-or-session-changed"));
                engine=new DumpIndicatorOutcomes();instrument=key;session=chartSession;
            }
            // The new pair is stored even when invalid. An invalid key or a session at or below
            // zero returns only any flush rows.
            if(!key.IsValid||chartSession<=0)return output;
            // The age check rejects a snapshot 1600 or more behind now. With now 10,000,
            // observedAt 8,400 is rejected and 8,401 passes.
            if(snapshot!=null&&(!snapshot.Instrument.Equals(key)||snapshot.ChartSessionId!=chartSession||snapshot.symbol!=key.Symbol||snapshot.observedAt>now||now-snapshot.observedAt>=1600))
            {
                snapshot=null;censor="invalid-observation-scope";
            }
            // rebound and quality are passed as zero for every exchange except the one this
            // comparison names.
            Wrap(output,engine.Step(trades,now,snapshot,key.Venue.Exchange=="BYBIT"?rebound:0,key.Venue.Exchange=="BYBIT"?quality:0,censor));
            return output;
        }
        private void Wrap(List<Row> output,List<DumpIndicatorOutcomes.Row> rows)
        {
            // source and legacyMetricsAvailable come from the stored instrument's exchange string.
            foreach(var row in rows)output.Add(new Row
            {
                version=2,mode="LIVE",
                environment=(int)instrument.Venue.Environment,
                chartSessionId=session,exchange=instrument.Venue.Exchange,market=instrument.MarketType,
                symbol=instrument.Symbol,source=instrument.Venue.Exchange=="BINGX"?"durable-trades-v1":"bybit-cache-v2",
                legacyMetricsAvailable=instrument.Venue.Exchange=="BYBIT",data=row
            });
        }
        [Serializable] public sealed class Row
        {
            public int version=2;public string mode="LIVE";public int environment;
            public int chartSessionId;public string exchange,market,symbol,source;
            public bool legacyMetricsAvailable;
            public DumpIndicatorOutcomes.Row data;
        }
    }
}
