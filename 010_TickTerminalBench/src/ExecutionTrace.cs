/*
 * Collects per-order stage timestamps from an execution adapter, exports them as scoped JSON
 * evidence, and rebuilds a visual market model from historical and live ticks.
 * ExecutionTraceBuffer keeps a bounded FIFO of samples and forwards each stage to a profile
 * registered when the intent is captured. ExecutionTraceExport reads a Snapshot of that buffer,
 * filters it to one context and instrument, and writes samples plus paired-stage durations
 * atomically to disk. ExternalHistoryRebuild merges render and arrival ticks, sorts them once, and
 * replays them through Apply so that ticks, extremes and aggregates all come from the same
 * ordering.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TickTerminalBench
{
    /// <summary>Bounded, thread-safe adapter-internal timing sink. Invalid samples and
    /// record exceptions are counted as drops.</summary>
    public sealed class ExecutionTraceBuffer : IExecutionObserver
    {
        /// <summary>
        /// Single lock guarding samples, profiles, profileKeys and dropped; each public member
        /// takes it for its own reads and writes.
        /// </summary>
        private readonly object gate = new object();
        private readonly IExecutionClock clock;
        private readonly int capacity;
        private readonly Queue<ExecutionTraceSample> samples =
            new Queue<ExecutionTraceSample>();
        /// <summary>
        /// Maps a (command, generation) pair to the profile captured at IntentCaptured so that
        /// later stages of the same generation report to it.
        /// </summary>
        private readonly Dictionary<(OrderKey, long), ScenarioStageTelemetry> profiles =
            new Dictionary<(OrderKey, long), ScenarioStageTelemetry>();
        /// <summary>
        /// Insertion order of profile keys, used to evict the oldest mapping once more than
        /// capacity pairs are registered.
        /// </summary>
        private readonly Queue<(OrderKey, long)> profileKeys =
            new Queue<(OrderKey, long)>();
        /// <summary>
        /// Counts rejected samples, negative clock readings, FIFO evictions and exceptions caught
        /// inside Record.
        /// </summary>
        private long dropped;

        /// <param name="clock">Shared adapter clock. Record never sleeps.</param>
        /// <param name="capacity">Positive sample bound, at most 65536.</param>
        public ExecutionTraceBuffer(IExecutionClock clock, int capacity = 4096)
        {
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            if (capacity < 1 || capacity > 65536)
                throw new ArgumentOutOfRangeException(nameof(capacity));
            this.capacity = capacity;
        }

        public long DroppedSamples { get { lock (gate) return dropped; } }

        /// <summary>Records one adapter-internal sample or increments the drop count.</summary>
        public void Record(OrderKey commandId, long generation, ExecutionTraceStage stage)
        {
            try
            {
                // Enum.IsDefined rejects integer values cast to the enum that name no stage, so
                // only known stages reach the buffer.
                if (!commandId.IsValid || generation <= 0 || !Enum.IsDefined(typeof(ExecutionTraceStage), stage))
                {
                    lock (gate) dropped++;
                    return;
                }
                var time = clock.MonotonicMilliseconds;
                if (time < 0) { lock (gate) dropped++; return; }
                lock (gate)
                {
                    // Oldest-first eviction keeps the queue at capacity; with capacity 4 and four
                    // samples held, a fifth sample dequeues the first and raises the drop count by
                    // one.
                    if (samples.Count == capacity) { samples.Dequeue(); dropped++; }
                    samples.Enqueue(new ExecutionTraceSample(commandId, generation, stage, time));
                }
                ScenarioStageTelemetry profile = null;
                lock (gate)
                {
                    var key = (commandId, generation);
                    // A profile is registered only when the first IntentCaptured arrives while
                    // OrderCommandTrace.CurrentProfile is set; a later stage with no registered
                    // key leaves profile null and is only buffered.
                    if (!profiles.TryGetValue(key, out profile)
                        && stage == ExecutionTraceStage.Input
                        && OrderCommandTrace.CurrentProfile != null)
                    {
                        profile = OrderCommandTrace.CurrentProfile;
                        profiles[key]=profile;
                        profileKeys.Enqueue(key);
                        // Bounds the profile map to the same capacity as the sample queue by
                        // removing the oldest registered key.
                        if (profileKeys.Count>capacity) profiles.Remove(profileKeys.Dequeue());
                    }
                }
                if (profile!=null)
                {
                    // The scope is rebound on every call before the stage is reported, so one
                    // profile shared by several generations records each stage under the right
                    // scope.
                    profile.Bind(OrderCommandTrace.Scope(commandId.Context,generation));
                    switch(stage)
                    {
                        case ExecutionTraceStage.Input:profile.Point("S01","native_intent_captured");break;
                        case ExecutionTraceStage.Plan:profile.Point("S03","native_plan_prepared");break;
                        case ExecutionTraceStage.Journal:profile.Point("S04","native_intent_durable");break;
                        case ExecutionTraceStage.Dispatch:profile.Begin("S06");break;
                        // TransportDispatched closes the S06 span opened by TransportDispatch and
                        // opens S07, which AckProcessed then closes, so the two spans meet without
                        // a gap.
                        case ExecutionTraceStage.TransportSend:profile.End("S06","native_transport_dispatched");profile.Begin("S07");break;
                        case ExecutionTraceStage.Ack:profile.End("S07","native_ack");break;
                        // OriginalApplied and OriginalReconciled both report a point under S08 and
                        // differ only in their label.
                        case ExecutionTraceStage.EventApplied:profile.Point("S08","original_native_event_applied");break;
                        case ExecutionTraceStage.Reconcile:profile.Point("S08","original_native_reconciled");break;
                    }
                }
                // Persistence runs only after SetPersistentPath has been given a non-null path; a
                // failure while writing is caught below and counted as a drop.
                if (persistentPath!=null)
                    OrderCommandTrace.Persist(persistentPath,"kind=contract_stage intent="+commandId.ClientOrderId+" symbol="+commandId.Instrument.Symbol+" "+OrderCommandTrace.Scope(commandId.Context,generation)+" stage="+stage+" monotonicMs="+time);
            }
            catch (Exception) { lock (gate) dropped++; }
        }
        private string persistentPath;
        public void SetPersistentPath(string path)=>persistentPath=path;

        /// <summary>Persists a restored observed order beside the stage samples, when a path is set.</summary>
        public void RecordObservedOrder(OrderKey target,ObservedOrderAdoption observation)
        {
            if(persistentPath==null||observation==null)return;
            try{OrderCommandTrace.Persist(persistentPath,"kind=observed_order intent="+target.ClientOrderId+" symbol="+observation.Instrument.Symbol+" "+OrderCommandTrace.Scope(observation.Context,observation.Generation)+" native="+observation.NativeOrderId+" lifecycle="+observation.Lifecycle+" role="+observation.Role);}
            catch(Exception){lock(gate)dropped++;}
        }

        /// <summary>Persists a restored protection observation beside the stage samples, when a path is set.</summary>
        public void RecordProtection(ProtectionObservation observation)
        {
            if(persistentPath==null||observation==null)return;
            try{OrderCommandTrace.Persist(persistentPath,"kind=protection kind="+observation.Kind+" origin="+observation.Origin+" generation="+observation.Generation+" revision="+observation.Revision+" source="+observation.Source);}
            catch(Exception){lock(gate)dropped++;}
        }

        /// <summary>Returns an immutable oldest-first copy; mutation cannot update the sink.</summary>
        public IReadOnlyList<ExecutionTraceSample> Snapshot()
        {
            // ToArray copies under the lock, so the returned list stays fixed while Record keeps
            // changing the queue.
            lock (gate) return new ReadOnlyCollection<ExecutionTraceSample>(samples.ToArray());
        }

        /// <summary>Returns elapsed milliseconds inside the supplied generation from
        /// the first <paramref name="from"/> sample to the first
        /// <paramref name="to"/> sample, or null when either is missing or the
        /// interval runs backwards.</summary>
        public long? Duration(OrderKey commandId,long generation,ExecutionTraceStage from,ExecutionTraceStage to)
        {
            lock(gate)
            {
                long? start=null,end=null;
                foreach(var item in samples)
                {
                    // Only the first sample of each stage for the exact command and generation
                    // counts; if eviction has already removed either stage, the result is null.
                    if(!item.CommandId.Equals(commandId)||item.Generation!=generation)continue;
                    if(item.Stage==from&&!start.HasValue)start=item.MonotonicMilliseconds;
                    if(item.Stage==to&&!end.HasValue)end=item.MonotonicMilliseconds;
                }
                // For example, from at 100 ms and to at 140 ms gives 40, while to at 90 ms gives
                // null rather than a negative value.
                return start.HasValue&&end.HasValue&&end.Value>=start.Value?end.Value-start.Value:(long?)null;
            }
        }
    }

    public static class ExecutionTraceExport
    {
        private static string Quote(string value)
        {
            var output=new StringBuilder("\"");
            var text=value??"";
            for(int i=0;i<text.Length;i++)
            {
                char letter=text[i];
                if(letter=='"'||letter=='\\')output.Append('\\').Append(letter);
                else if(letter<' ')output.Append("\\u").Append(((int)letter).ToString("x4",CultureInfo.InvariantCulture));
                else output.Append(letter);
            }
            return output.Append('"').ToString();
        }
        private static string ProfileHash(string profile)
        {
            using(var sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(profile))).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Same first-occurrence rule as ExecutionTraceBuffer.Duration, but the rows passed in are
        /// already limited to one command and generation.
        /// </summary>
        private static long? Duration(IEnumerable<ExecutionTraceSample> rows,ExecutionTraceStage from,ExecutionTraceStage to)
        {
            long? start=null;long? end=null;
            foreach(var row in rows)
            {
                if(row.Stage==from&&!start.HasValue)start=row.MonotonicMilliseconds;
                if(row.Stage==to&&!end.HasValue)end=row.MonotonicMilliseconds;
            }
            return start.HasValue&&end.HasValue&&end.Value>=start.Value?end.Value-start.Value:(long?)null;
        }

        /// <summary>Serializes scoped samples & stage durations, with null for
        /// each metric that is unavailable.</summary>
        public static string Serialize(TradingContext context,InstrumentKey instrument,ExecutionTraceBuffer trace,bool synthetic=false)
        {
            // Serialization requires a buffer and an instrument that the context accepts; anything
            // else throws before any output is built.
            if(trace==null||!context.Accepts(instrument))throw new ArgumentException("Captured trace scope required.");
            var rows=trace.Snapshot().Where(row=>row.CommandId.Context.Equals(context)
                &&row.CommandId.Instrument.Equals(instrument)).ToArray();
            var json=new StringBuilder();
            json.Append("{\"schema_version\":1,\"evidence_kind\":")
                .Append(Quote(synthetic?"synthetic-controlled-clock":"runtime-observation"));
            json.Append(",\"scope\":{\"venue\":").Append(Quote(context.Connection.Venue.Exchange));
            json.Append(",\"environment\":").Append(Quote(context.Connection.Venue.Environment.ToString()));
            json.Append(",\"profile_sha256\":").Append(Quote(ProfileHash(context.Connection.ProfileId)));
            json.Append(",\"mode\":").Append(Quote(context.Mode.ToString()));
            json.Append(",\"market\":").Append(Quote(instrument.MarketType)).Append(",\"symbol\":").Append(Quote(instrument.Symbol));
            // The drop count covers the whole buffer, not only the scoped rows listed after it.
            json.Append("},\"dropped_buffer_samples\":").Append(trace.DroppedSamples.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"samples\":[");
            bool comma=false;
            foreach(var row in rows)
            {
                if(comma)json.Append(',');comma=true;
                json.Append("{\"intent\":").Append(Quote(row.CommandId.ClientOrderId));
                json.Append(",\"generation\":").Append(row.Generation.ToString(CultureInfo.InvariantCulture));
                json.Append(",\"stage\":").Append(Quote(row.Stage.ToString()));
                json.Append(",\"monotonic_ms\":").Append(row.MonotonicMilliseconds.ToString(CultureInfo.InvariantCulture)).Append('}');
            }
            json.Append("],\"durations\":[");comma=false;
            // Anonymous-type keys compare CommandId and Generation by value, so each generation of
            // an intent yields one duration object, in order of first appearance in the snapshot.
            foreach(var group in rows.GroupBy(r=>new{r.CommandId,r.Generation}))
            {
                if(comma)json.Append(',');comma=true;
                json.Append("{\"intent\":").Append(Quote(group.Key.CommandId.ClientOrderId));
                json.Append(",\"generation\":").Append(group.Key.Generation.ToString(CultureInfo.InvariantCulture));
                // The local function appends to the shared builder and computes each metric from
                // the current group, writing a JSON null when a stage pair is missing or runs
                // backwards.
                void Metric(string name,ExecutionTraceStage from,ExecutionTraceStage to)
                {
                    json.Append(',').Append(Quote(name)).Append(':');
                    var value=Duration(group,from,to);
                    json.Append(value==null?"null":value.Value.ToString(CultureInfo.InvariantCulture));
                }
                Metric("input_to_plan_ms",ExecutionTraceStage.Input,ExecutionTraceStage.Plan);
                Metric("plan_to_journal_ms",ExecutionTraceStage.Plan,ExecutionTraceStage.Journal);
                Metric("journal_to_dispatch_ms",ExecutionTraceStage.Journal,ExecutionTraceStage.Dispatch);
                Metric("dispatch_to_transport_ms",ExecutionTraceStage.Dispatch,ExecutionTraceStage.TransportSend);
                Metric("transport_to_ack_ms",ExecutionTraceStage.TransportSend,ExecutionTraceStage.Ack);
                Metric("ack_to_apply_ms",ExecutionTraceStage.Ack,ExecutionTraceStage.EventApplied);
                // This metric spans the whole path from intent capture to reconciliation, so it
                // does not equal the sum of the stage metrics above it.
                Metric("input_to_reconcile_ms",ExecutionTraceStage.Input,ExecutionTraceStage.Reconcile);
                json.Append('}');
            }
            return json.Append("]}").ToString();
        }

        /// <summary>Atomically persists scoped immutable evidence, returning its path.</summary>
        public static string Write(string directory,TradingContext context,InstrumentKey instrument,ExecutionTraceBuffer trace)
        {
            string content=Serialize(context,instrument,trace,false);
            Directory.CreateDirectory(directory);
            // A random GUID in the file name keeps repeated writes to the same directory from
            // sharing a target name.
            string file=Path.Combine(directory,"execution-trace-"+Guid.NewGuid().ToString("N")+".json");
            string temporary=file+".tmp";
            // Content goes to a CreateNew temporary file as UTF-8 without a BOM and is renamed
            // only once fully written, so readers never see a partial evidence file.
            try{using(FileStream stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(StreamWriter writer=new StreamWriter(stream,new UTF8Encoding(false)))writer.Write(content);File.Move(temporary,file);}
            catch{if(File.Exists(temporary))File.Delete(temporary);throw;}
            return file;
        }
    }
    /// <summary>Rebuilds the visual market model (ticks, render store, aggregates)
    /// from history and arrival ticks, de-duplicated and ordered by time or
    /// visual index.</summary>
    public sealed class ExternalHistoryRebuild
    {
        public RingBuffer<MarketTick>Ticks;public MarketRenderTradeStore Render;public RingBuffer<MarketAggregate>Aggregates;
        /// <summary>
        /// Active and ActiveValid hold the aggregate currently being filled and are passed by
        /// reference to HistoricalAggregateBuilder. High and Low treat zero as not yet set.
        /// </summary>
        public MarketAggregate Active;public bool ActiveValid;public float LastPrice,High,Low;
        private readonly long anchorMs;private readonly float anchorCursor,tps;private readonly bool timebase;
        public ExternalHistoryRebuild(int capacity,int aggregateCapacity,long anchorMs,float anchorCursor,float tps,bool timebase)
        {Ticks=new RingBuffer<MarketTick>(capacity);Render=new MarketRenderTradeStore(capacity);Aggregates=new RingBuffer<MarketAggregate>(aggregateCapacity);this.anchorMs=anchorMs;this.anchorCursor=anchorCursor;this.tps=tps;this.timebase=timebase;}
        public void Build(MarketTick[] render,MarketTick[] arrivals)
        {
            // Render receives history first and arrivals second; the Add results are ignored here
            // because the Render contents are cleared and replayed below.
            foreach(var tick in render)Render.Add(tick);foreach(var tick in arrivals)Render.Add(tick);
            var ordered=new List<MarketTick>(Render.Count);for(int i=0;i<Render.Count;i++)ordered.Add(Render[i]);
            // Time ordering applies only with timebase on and a positive anchor; ties on TimeMs
            // fall back to ordinal TradeId order, so the sort result stays the same between runs.
            bool timed=timebase&&anchorMs>0L;
            if(timed)ordered.Sort((a,b)=>{int byTime=a.TimeMs.CompareTo(b.TimeMs);return byTime==0?string.CompareOrdinal(a.TradeId,b.TradeId):byTime;});
            else ordered.Sort((a,b)=>a.VisualIndex.CompareTo(b.VisualIndex));
            // Ticks and aggregates are rebuilt from this one ordered model.
            Render.Clear();
            Ticks.Clear();Aggregates.Clear();Active=default(MarketAggregate);ActiveValid=false;
            // A fresh allocator per Build means spread offsets are assigned again from this
            // ordered pass, not carried over from earlier rebuilds.
            var allocator=new MarketTimestampVisualSpreadAllocator();
            var timebaseMapper=new MarketVisualTimebase(anchorMs,anchorCursor);
            foreach(var value in ordered)
            {
                // In timed mode a tick with a positive TimeMs gets its VisualIndex recomputed from
                // the anchor mapping plus a spread offset for that timestamp and trade id. Other
                // ticks keep their stored index.
                var tick=value;if(timed&&tick.TimeMs>0L){float rawIndex=timebaseMapper.ToVisualIndex(tick.TimeMs,tps);tick=new MarketTick(tick.Time,tick.Price,tick.Size,tick.IsBuy,MarketTimestampVisualSpread.Apply(rawIndex,allocator.GetIndex(tick.TimeMs,tick.TradeId),tps),tick.IsAggregated,tick.TradeId,tick.TimeMs);}Apply(tick);
            }
        }
        public void Apply(MarketTick tick)
        {
            // A tick that Render.Add rejects is ignored completely, so Ticks, extremes and
            // aggregates only ever see ticks that Render accepted.
            if(!Render.Add(tick))return;
            Ticks.Add(tick);
            // Non-positive prices leave LastPrice, High and Low unchanged but still feed the
            // aggregate below.
            if(tick.Price>0f){LastPrice=tick.Price;High=High<=0f?tick.Price:UnityEngine.Mathf.Max(High,tick.Price);Low=Low<=0f?tick.Price:UnityEngine.Mathf.Min(Low,tick.Price);}
            float aggregateSpan=UnityEngine.Mathf.Max(1f,tps*2f);
            // Without timestamps, buckets are aggregateSpan wide: with tps 10 the span is 20, so
            // VisualIndex 47 floors to bucket start 40.
            float index=UnityEngine.Mathf.Floor(tick.VisualIndex/aggregateSpan)*aggregateSpan;
            // Timestamped ticks use two-second buckets from the anchor. With anchorMs 10000,
            // anchorCursor 5, tps 10 and TimeMs 13500, the time floors to 12000, giving 5 + 2 × 10
            // = 25.
            if(tick.TimeMs>0L&&timebase)index=anchorCursor+(float)((tick.TimeMs/2000L*2000L-anchorMs)/1000.0*tps);
            // The sort key passed to the aggregate builder is the timestamp when present,
            // otherwise the visual index.
            HistoricalAggregateBuilder.Apply(Aggregates,ref Active,ref ActiveValid,index,index+aggregateSpan,tick.Time,tick.Price,tick.Size,tick.IsBuy,tick.TimeMs>0L?(double)tick.TimeMs:(double)tick.VisualIndex,tick.TradeId);
        }
    }
}
