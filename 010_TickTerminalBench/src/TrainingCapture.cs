/*
 * Records trades for one instrument into a bounded clip spanning one minute before a trigger to
 * five minutes after it, then checks and tags the clip so it can be replayed offline. Two feed
 * adapters push into the shared TrainingCaptureBuffer. One reads a Bybit cache stream. The other
 * uses a BingX durable archive: a demand subscription, a live stream and a history range load.
 * Each adapter sets Ready and PrerollReady on the buffer and records quality issues on it. Finish
 * seals the buffer. TrainingClip.Read and Validate reload a saved clip, and
 * TrainingIndicatorBuffer attaches recent matching indicator rows to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench{
/// <summary>Foreground owned capture. Not a terminal cache/history feature flag.</summary>
public sealed class TrainingCaptureBuffer{
 /// <summary>
 /// Two caps apply together: the tick count, and an estimated memory total built up by Add.
 /// </summary>
 public const int MaxTicks=500000; public const long MaxEstimatedBytes=64L*1024*1024;
 /// <summary>
 /// Tick ids already accepted, compared ordinally, so replayed or overlapping deliveries are
 /// dropped without raising an issue.
 /// </summary>
 public readonly TrainingClip Clip; readonly HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
 /// <summary>
 /// Once sealedCapture is set by Finish, Issue, AcceptStore and Add all ignore further input, so
 /// the sorted clip and its Complete flag cannot change.
 /// </summary>
 readonly int limit; long estimatedBytes; bool sealedCapture;
 /// <summary>
 /// The feed adapters set Ready when the live snapshot has been delivered, and PrerollReady when
 /// history is in. Finish turns a missing flag into a quality issue.
 /// </summary>
 public bool Ready,PrerollReady; public bool HasIssues{get{return Clip.QualityIssues.Count>0;}}
 public InstrumentKey Instrument{get{return Clip.Instrument;}}
 /// <summary>
 /// The window is derived from the trigger. For triggerMs 1,000,000, StartMs is 940,000 and EndMs
 /// is 1,300,000. Requiring triggerMs above 60000 keeps StartMs positive, which Validate demands.
 /// The exchange fixes Source. The Bybit source has no store id of its own, so StoreId is preset to
 /// a fixed label that every tick must then carry.
 /// </summary>
 public TrainingCaptureBuffer(InstrumentKey instrument,string signal,long triggerMs,int maxTicks=MaxTicks){
  if(!instrument.IsValid || triggerMs<=60000 || maxTicks<1 || maxTicks>MaxTicks) throw new ArgumentException("Invalid capture scope or limit.");
  limit=maxTicks;
  string source=instrument.Venue.Exchange=="BINGX"?"durable-trades-v1":instrument.Venue.Exchange=="BYBIT"?"bybit-cache-v2":null;
  if(source==null)throw new ArgumentException("Unsupported capture source.");
  Clip=new TrainingClip{Version=2,Id=Guid.NewGuid().ToString("N"),Symbol=instrument.Symbol,Exchange=instrument.Venue.Exchange,Environment=(int)instrument.Venue.Environment,Market=instrument.MarketType,Signal=signal,TriggerMs=triggerMs,StartMs=triggerMs-60000,EndMs=triggerMs+300000,Source=source,StoreId=source=="bybit-cache-v2"?"legacy-cache-no-store-id":null,Coverage="exchange-unverified",Warning="Trades only; no order book. Exchange completeness unverified. Missing indicators are NOT RECORDED."};}
 /// <summary>
 /// Each reason is recorded once, and not at all after sealing, so QualityIssues stays a short
 /// distinct list.
 /// </summary>
 public void Issue(string reason){if(!sealedCapture && !Clip.QualityIssues.Contains(reason))Clip.QualityIssues.Add(reason);}
 /// <summary>
 /// The first non-empty store id pins Clip.StoreId. Any later different id raises store-changed and
 /// is refused, which keeps every tick from a single store.
 /// </summary>
 public bool AcceptStore(string store){if(sealedCapture)return false;if(string.IsNullOrEmpty(store)){Issue("store-missing");return false;}if(Clip.StoreId==null)Clip.StoreId=store;if(Clip.StoreId==store)return true;Issue("store-changed");return false;}
 /// <summary>
 /// Checks run in order: wrong instrument, then malformed fields or store, then live timing
 /// mismatch. Each of these raises an issue. Ticks outside the window or already seen are dropped
 /// silently. Only then are the capacity limits checked.
 /// </summary>
 public bool Add(InstrumentKey instrument,TrainingTick tick){
  if(sealedCapture)return false;
  if(!instrument.Equals(Instrument)){Issue("foreign-instrument");return false;}
  if(tick==null||tick.Source!=Clip.Source||!AcceptStore(tick.StoreId)||string.IsNullOrEmpty(tick.Id)||tick.Sequence==0||tick.ExchangeMs<=0||tick.ReceiveMs<=0||tick.TerminalReceiveMs<=0
   ||!RiskSizing.Finite(tick.Price)||tick.Price<=0||!RiskSizing.Finite(tick.Size)||tick.Size<=0
   ||(tick.Timing!="cache-history"&&tick.Timing!="terminal-live")){Issue("invalid-event");return false;}
  // Live ticks must use their terminal receive time as arrival. Validate repeats this rule on
  // load.
  if(tick.Timing=="terminal-live"&&tick.ArrivalMs!=tick.TerminalReceiveMs){Issue("invalid-live-time");return false;}
  if(tick.ArrivalMs<Clip.StartMs||tick.ArrivalMs>Clip.EndMs)return false;
  if(seen.Contains(tick.Id))return false;
  // The estimate is 160 bytes plus four per id character. A 19-character id costs 236, so the 64
  // MiB cap allows about 284,000 such ticks, fewer than MaxTicks. Writing the test as a
  // subtraction keeps the running sum from overflowing.
  long estimate=160+((long)tick.Id.Length<<2);
  if(Clip.Ticks.Count>=limit||estimate>MaxEstimatedBytes-estimatedBytes){Issue("capture-capacity");return false;}
  seen.Add(tick.Id);estimatedBytes+=estimate;Clip.Ticks.Add(tick);if(tick.Timing=="cache-history")Clip.CacheTimedPreroll=true;return true;
 }
 /// <summary>
 /// Issues are added before Complete is computed, so any problem, including ones raised here, makes
 /// the clip incomplete.
 /// </summary>
 public void Finish(bool elapsed,bool pending){
  if(sealedCapture)return;
  if(!elapsed)Issue("capture-interrupted");if(!Ready)Issue("live-not-ready");if(!PrerollReady)Issue("preroll-incomplete");if(pending)Issue("delivery-pending");
  Clip.Complete=elapsed&&Ready&&PrerollReady&&!HasIssues;
  // Ticks are sorted by arrival time, with sequence breaking ties. Validate requires
  // non-decreasing ArrivalMs, and the history and live paths can deliver out of order.
  sealedCapture=true;Clip.Ticks.Sort(delegate(TrainingTick a,TrainingTick b){int r=a.ArrivalMs.CompareTo(b.ArrivalMs);return r==0?a.Sequence.CompareTo(b.Sequence):r;});
  if(Clip.CacheTimedPreroll)Clip.Warning+=" Cache history uses collector timestamps, not original terminal arrivals.";
  if(!Clip.Complete)Clip.Warning+=" INCOMPLETE: "+string.Join(", ",Clip.QualityIssues.ToArray());
 }
}
/// <summary>Minimal typed Bybit V2 consumer. No completeness assertion is made.</summary>
internal sealed class BybitTrainingCaptureSource:ITrainingCaptureSource,IDisposable{
 /// <summary>
 /// lastSequence is the last trade sequence taken from any frame. It drives duplicate skipping and
 /// gap detection for live frames.
 /// </summary>
 readonly TrainingCaptureBuffer buffer;readonly GoCacheV2Client client;readonly CancellationTokenSource stop=new CancellationTokenSource();ulong lastSequence;
 public bool Failed{get;private set;}
 public bool Pending{get{return client.PendingTrades>0;}}
 public BybitTrainingCaptureSource(TrainingCaptureBuffer buffer,string url,bool connect=true){
  // Any status containing ERROR or CLOSED, in any case, marks the source failed.
  this.buffer=buffer;client=new GoCacheV2Client(Receive,delegate(string status){if(status.IndexOf("ERROR",StringComparison.OrdinalIgnoreCase)>=0||status.IndexOf("CLOSED",StringComparison.OrdinalIgnoreCase)>=0){buffer.Issue("source-disconnected");Failed=true;}});
  // The client is given a check that only turns true once the last snapshot slice has set Ready.
  client.CanAcceptLive=delegate(){return buffer.Ready;};
  if(connect)Connect(url);
 }
 /// <summary>
 /// A connect failure is recorded on the buffer instead of being thrown, and the source is marked
 /// failed.
 /// </summary>
 async Task Connect(string url){try{await client.ConnectAsync(url,buffer.Instrument.Symbol,stop.Token);}catch(Exception){buffer.Issue("source-connect-failed");Failed=true;}}
 /// <summary>
 /// Snapshot frames become cache-history ticks timed by the trade's receive time. Other frames
 /// become terminal-live ticks timed by the frame's observed receive time, which satisfies Add's
 /// live-time rule.
 /// </summary>
 void Receive(GoCacheV2Frame frame){
  if(frame.Symbol!=buffer.Instrument.Symbol){buffer.Issue("foreign-instrument");Failed=true;return;}
  bool initial=frame.Type==GoCacheV2FrameType.Snapshot;
  foreach(GoCacheV2Trade raw in frame.Trades){GoCacheV2Trade trade=raw;if(trade.Symbol!=buffer.Instrument.Symbol){buffer.Issue("foreign-instrument");continue;}
   // Live frames skip sequences already seen. After that, the next sequence must follow exactly.
   // With lastSequence 41, a trade numbered 43 raises delivery-gap and the rest of the frame is
   // dropped.
   if(!initial && trade.Sequence<=lastSequence)continue;
   if(!initial && lastSequence>0 && trade.Sequence!=lastSequence+1){buffer.Issue("delivery-gap");Failed=true;return;}
   lastSequence=trade.Sequence;
   // When a trade has no trade id, its sequence number stands in as the tick id.
   buffer.Add(buffer.Instrument,new TrainingTick{Id=!string.IsNullOrEmpty(trade.TradeId)?trade.TradeId:trade.Sequence.ToString(),Source=buffer.Clip.Source,StoreId=buffer.Clip.StoreId,Timing=initial?"cache-history":"terminal-live",ExchangeMs=trade.ExchangeTimeMs,ReceiveMs=trade.ReceiveTimeMs,TerminalReceiveMs=frame.ObservedReceiveMs,ArrivalMs=initial?trade.ReceiveTimeMs:frame.ObservedReceiveMs,Sequence=trade.Sequence,Price=trade.Price,Size=trade.Size,Buy=trade.IsBuy});
  }
  if(initial && frame.IsLastSlice){buffer.Ready=true;buffer.PrerollReady=true;}
 }
 /// <summary>
 /// A dropped connection only counts as a failure after Ready has been set.
 /// </summary>
 public void Pump(){client.Pump(2048,1);if(buffer.Ready&&!client.IsConnected){buffer.Issue("source-disconnected");Failed=true;}}
 /// <summary>
 /// Cancelling first stops a connect still in progress before the client is disposed.
 /// </summary>
 public void Dispose(){stop.Cancel();client.Dispose();stop.Dispose();}
}

/// <summary>Foreground durable capture. No terminal global cache/history flag is required.</summary>
internal sealed class BingXTrainingCaptureSource:ITrainingCaptureSource,IDisposable{
 readonly TrainingCaptureBuffer buffer;readonly Uri endpoint;readonly CancellationTokenSource stop;readonly string consumer;readonly ChartSessionScope scope;
 CacheStreamClient client;Task range;readonly CacheStreamHistorySource source=new CacheStreamHistorySource();bool subscribed,disposed;
 /// <summary>
 /// initial stays true until the first snapshot view is delivered. delivered is the highest stream
 /// sequence handed to the buffer.
 /// </summary>
 bool initial=true;ulong delivered;
 public bool Failed{get;private set;}
 /// <summary>
 /// Pending stays true while history is still missing, frames are queued, or rows beyond delivered
 /// are waiting to be read.
 /// </summary>
 public bool Pending{get{return !buffer.PrerollReady||(client!=null&&(client.Session.PendingFrames>0||client.Session.Read(delivered).Rows.Count>0));}}
 public BingXTrainingCaptureSource(TrainingCaptureBuffer buffer,string url){
  stop=new CancellationTokenSource();consumer="capture-"+Guid.NewGuid().ToString("N");
  // The consumer name is unique per capture, so its demand subscription can be renewed and
  // released without touching other consumers.
  this.buffer=buffer;endpoint=new Uri(url);string error;if(!ChartSessionScope.TryCreate(buffer.Instrument,1,1,out scope,out error))throw new ArgumentException("Invalid capture instrument.");Run();
 }
 async Task Run(){
  try{
   // The demand is polled once a second until the archive reports ready. It times out after 30
   // seconds, and the store id must agree on every reply.
   Stopwatch deadline=Stopwatch.StartNew();
   while(true){subscribed=true;var demand=await source.DemandAsync(endpoint,buffer.Instrument,consumer,false,stop.Token);
    if(!buffer.AcceptStore(demand.storeId))throw new IOException("store-changed");
    if(demand.ready)break;
    if(deadline.ElapsedMilliseconds>30000L)throw new TimeoutException();
    await Task.Delay(1000,stop.Token);}
   client=new CacheStreamClient(new CacheStreamSession(8192,256,2097152),true);
   // The stream goes to the /archive path on the endpoint's host, with query and fragment cleared.
   await client.ConnectAsync(new UriBuilder(endpoint){Path="/archive",Query="",Fragment=""}.Uri,buffer.Instrument,false,stop.Token);
   if(!buffer.AcceptStore(client.DurableStoreId))throw new IOException("store-changed");
   // After connecting, the demand is renewed every 30 s and archive health is read every 10 s.
   // Pump must deliver the snapshot and set Ready within 10 s.
   long renewAt=Now()+30000,healthAt=Now(),snapshotDeadline=Now()+10000;
   while(!stop.IsCancellationRequested){
    long now=Now();if(!buffer.Ready&&now>snapshotDeadline)throw new TimeoutException();
    if(now>=renewAt){var demand=await source.DemandAsync(endpoint,buffer.Instrument,consumer,false,stop.Token);if(!demand.ready||!buffer.AcceptStore(demand.storeId))throw new IOException("subscription-lost");renewAt=now+30000;}
    if(now>=healthAt){var status=await source.ReadStatusAsync(endpoint,scope,buffer.Clip.StoreId,stop.Token);if(!status.Present||status.WriterFailed)throw new IOException("archive-unavailable");if(status.SourceGap)buffer.Issue("source-gap");healthAt=now+10000;}
    if(client.Completion.IsCompleted)throw new IOException("source-disconnected");
    await Task.Delay(100,stop.Token);}
  }catch(OperationCanceledException)when(stop.IsCancellationRequested){return;}catch(Exception){buffer.Issue("durable-source-failed");Failed=true;}finally{
   // Cancelling stop also ends the history load, which is awaited before the client is disposed.
   stop.Cancel();if(range!=null)await range;if(client!=null)client.Dispose();
   // The release request passes true to DemandAsync, with its own 5-second token because stop is
   // already cancelled. Its errors are ignored so that cleanup still completes.
   if(subscribed)try{using(var release=new CancellationTokenSource(5000)){await source.DemandAsync(endpoint,buffer.Instrument,consumer,true,release.Token);}}catch(Exception){}
   stop.Dispose();
  }
 }
 static long Now(){return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();}
 /// <summary>
 /// The history range starts 60 s before the window start, clamped at 0, and runs to historyEnd+1.
 /// The row callback drops anything received after historyEnd, and Add drops rows before StartMs.
 /// PrerollReady is only set when the whole load succeeds, so a failure shows up in Finish as
 /// preroll-incomplete.
 /// </summary>
 async Task Preroll(long historyEnd){
  try{var result=await source.LoadRangeAsync(endpoint,scope,Math.Max(0,buffer.Clip.StartMs-60000),historyEnd+1,delegate(MarketTradeEnvelope[] rows,CacheStreamHistorySource.RangeResult quality){
     // This callback runs per batch: it checks the store and records gap, truncation and writer
     // problems. The rows passed to it are not added.
     if(!buffer.AcceptStore(quality.StoreId))throw new IOException("store-changed");
     if(quality.SourceGap)buffer.Issue("source-gap");if(quality.RetentionTruncated)buffer.Issue("retention-truncated");if(quality.WriterFailed)buffer.Issue("archive-writer-failed");
     return Task.CompletedTask;
    },stop.Token,null,delegate(CacheStreamHistorySource.RangeObservation row,CacheStreamHistorySource.RangeResult quality){
     if(row.ReceiveMs>historyEnd)return;
     // History rows have no terminal arrival, so arrival uses the collector receive time and
     // TerminalReceiveMs is set to the load time. Add then marks the clip with CacheTimedPreroll.
     buffer.Add(buffer.Instrument,new TrainingTick{Id=row.Id,StoreId=row.StoreId,Source=buffer.Clip.Source,Timing="cache-history",Sequence=row.Sequence,ExchangeMs=row.ExchangeMs,ReceiveMs=row.ReceiveMs,TerminalReceiveMs=Now(),ArrivalMs=row.ReceiveMs,Price=(float)row.Price,Size=(float)row.Size,Buy=row.Buy});
    });
   if(result.Restarts>0)buffer.Issue("archive-restarted");buffer.PrerollReady=true;
  }catch(OperationCanceledException)when(stop.IsCancellationRequested){}catch(Exception){buffer.Issue("preroll-failed");}
 }
 public void Pump(){
  // The first read passes no cursor, to take the whole snapshot. Later reads continue from
  // delivered.
  if(disposed||client==null)return;client.Session.Pump(initial?1:4);var view=client.Session.Read(initial?(ulong?)null:delivered);
  // awaiting_snapshot_or_resume is the only not-ready status treated as normal waiting. Any other
  // becomes a delivery-<status> issue and a failure.
  if(!view.DeliveryReady){if(view.Status!="awaiting_snapshot_or_resume"){buffer.Issue("delivery-"+view.Status);Failed=true;}return;}
  bool startPreroll=initial;
  if(!Deliver(buffer,client.DurableStoreId,view,ref initial,ref delivered)){Failed=true;return;}
  // startPreroll records that this call delivered the snapshot. History then starts exactly once,
  // ending at the current time.
  if(startPreroll&&!initial)range=Preroll(Now());
 }
 /// <summary>
 /// The snapshot view adds every row as cache-history, then jumps delivered to the view cursor and
 /// sets Ready. Later views skip rows at or below delivered and require contiguous sequences. With
 /// delivered 100, rows 99 to 102 and cursor 102, only 101 and 102 are added. With cursor 103, a
 /// delivery-gap is raised.
 /// </summary>
 internal static bool Deliver(TrainingCaptureBuffer buffer,string store,CacheStoreView view,ref bool initial,ref ulong delivered){
  if(!view.Instrument.Equals(buffer.Instrument)||view.Cursor==null){buffer.Issue("foreign-instrument");return false;}
  if(view.SourceGap)buffer.Issue("source-gap");
  foreach(CacheTrade trade in view.Rows){
   // Only the side bytes B and S are accepted. Any other byte stops delivery for the whole view.
   if(trade.Side!=(byte)'B'&&trade.Side!=(byte)'S'){buffer.Issue("unknown-trade-side");return false;}
   if(initial||trade.Sequence>delivered){
    if(!initial&&trade.Sequence!=delivered+1){buffer.Issue("delivery-gap");return false;}
    long terminalTime=trade.TerminalReceiveMs;
    buffer.Add(buffer.Instrument,new TrainingTick{Id=trade.Id,StoreId=store,Source=buffer.Clip.Source,Timing=initial?"cache-history":"terminal-live",Sequence=trade.Sequence,ExchangeMs=trade.ExchangeTimeMs,ReceiveMs=trade.ReceiveTimeMs,TerminalReceiveMs=terminalTime,ArrivalMs=initial?trade.ReceiveTimeMs:terminalTime,Price=(float)trade.Price,Size=(float)trade.Size,Buy=trade.Side==(byte)'B'});
    delivered=trade.Sequence;}
  }
  if(initial){delivered=view.Cursor.Value.Sequence;initial=false;buffer.Ready=true;}
  if(delivered!=view.Cursor.Value.Sequence){buffer.Issue("delivery-gap");return false;}
  return true;
 }
 /// <summary>
 /// Run's finally block may already have disposed stop, so the ObjectDisposedException from
 /// cancelling is swallowed. The disposed flag makes repeat calls do nothing.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;try{stop.Cancel();}catch(ObjectDisposedException){}if(client!=null)client.Dispose();}
}
/// <summary>Bounded, deterministic offline clip.</summary>
[Serializable]public sealed class TrainingIndicator{
 public long TimeMs;public string Kind, Status;public float Score;
 public int Version,Environment,ChartSessionId;public string Exchange,Market,Symbol,Mode,Source;public string Account,PositionId;public long ObservedAt,AccountRevision,ConnectionGeneration,BindingRevision;public bool Partial;
 /// <summary>
 /// A Version 0 row matches any legacy clip or any BYBIT clip, with no further checks. A Version 2
 /// row must match the clip's identity, come from a live session, lie inside the window, and have
 /// been observed no more than 2 s before its TimeMs. For example, TimeMs 950,000 with ObservedAt
 /// 948,500 passes.
 /// </summary>
 public bool Matches(TrainingClip clip){
  if(Version==0)return clip.Version==1||clip.Exchange=="BYBIT";
  return Version==2&&clip.Version==2&&Exchange==clip.Exchange&&Environment==clip.Environment&&Market==clip.Market&&Symbol==clip.Symbol&&ChartSessionId>0&&(Mode=="LIVE"||Mode=="Real")&&Source=="terminal-indicators-v2"&&ObservedAt>0&&ObservedAt<=TimeMs&&TimeMs-ObservedAt<=2000&&TimeMs>=clip.StartMs&&TimeMs<=clip.EndMs&&RiskSizing.Finite(Score);
 }
}
[Serializable]public sealed class TrainingTick{public long ExchangeMs,ReceiveMs,ArrivalMs,TerminalReceiveMs;public ulong Sequence;public string Id,Source,StoreId,Timing;public float Price,Size;public bool Buy;}
[Serializable]public sealed class TrainingClip{
 public string Id,Symbol,Signal,Warning;public long TriggerMs,StartMs,EndMs;public float DetectSampleSeconds,DetectStartPrice,DetectEndPrice;
 public bool Complete,CacheTimedPreroll;
 public string Exchange,Market,Source,StoreId,Coverage;public int Environment;
 public bool LegacyIdentity{get{return Version==1;}}
 /// <summary>
 /// Only Version 2 clips carry a full instrument. Other versions yield the default key.
 /// </summary>
 public InstrumentKey Instrument{get{return Version==2?new InstrumentKey(new VenueKey(Exchange,(ExchangeEnvironment)Environment),Market,Symbol):default(InstrumentKey);}}
 public string IdentityLabel{get{return LegacyIdentity?("BYBIT / legacy environment unknown / "+Symbol):Instrument.ToString();}}
 /// <summary>
 /// Picks the latest matching row of the kind at or before clockMs, and returns it only if it is at
 /// most 2 s old. With rows at 10,000 and 11,500, clock 13,000 returns the 11,500 row, while clock
 /// 14,000 returns null, meaning not recorded.
 /// </summary>
 public TrainingIndicator IndicatorAt(string kind,long clockMs){
  TrainingIndicator row=null;
  if(Indicators!=null)foreach(TrainingIndicator item in Indicators)if(item!=null&&item.Matches(this)&&item.Kind==kind&&item.TimeMs<=clockMs)if(row==null||item.TimeMs>row.TimeMs)row=item;
  return row!=null&&clockMs-row.TimeMs<=2000?row:null;
 }
 /// <summary>
 /// Defaults to the legacy form. The capture buffer always writes 2.
 /// </summary>
 public int Version=1;
 public List<string> QualityIssues=new List<string>();
 public List<TrainingTick> Ticks=new List<TrainingTick>();
 public List<TrainingIndicator> Indicators=new List<TrainingIndicator>();
 /// <summary>
 /// Checks run in three stages: general bounds, then Version 2 identity and provenance, then each
 /// tick. Arrival times must start at StartMs and never go backwards, which Finish's sort
 /// guarantees. A complete clip may not list issues.
 /// </summary>
 public void Validate(){
  if((Version!=1 && Version!=2)||string.IsNullOrEmpty(Symbol)||StartMs<=0||EndMs<=StartMs||Ticks==null||Ticks.Count==0||Ticks.Count>TrainingCaptureBuffer.MaxTicks)throw new InvalidDataException("Empty or unsupported training clip.");
  if(Version==2){
   // Building the instrument may throw ArgumentException, which is reported as invalid data.
   try{if(!Instrument.IsValid||Instrument.MarketType!=Market||Instrument.Venue.Exchange!=Exchange||Instrument.Symbol!=Symbol)throw new ArgumentException();}catch(ArgumentException){throw new InvalidDataException("Invalid clip instrument.");}
   if(TriggerMs<StartMs||TriggerMs>EndMs||(Source!="durable-trades-v1"&&Source!="bybit-cache-v2")||Coverage!="exchange-unverified"||(Source=="durable-trades-v1"&&(Exchange!="BINGX"||string.IsNullOrEmpty(StoreId)))||(Source=="bybit-cache-v2"&&(Exchange!="BYBIT"))||QualityIssues==null||(Complete&&QualityIssues.Count>0))throw new InvalidDataException("Invalid clip provenance/quality.");
  }
  long cursor=StartMs;HashSet<string> ids=Version==2?new HashSet<string>(StringComparer.Ordinal):null;
  foreach(TrainingTick tick in Ticks){
   if(tick==null||tick.ArrivalMs<cursor||tick.ArrivalMs>EndMs||tick.ExchangeMs<=0||!RiskSizing.Finite(tick.Price)||tick.Price<=0f||!RiskSizing.Finite(tick.Size)||tick.Size<=0f)throw new InvalidDataException("Invalid training event or timeline.");
   cursor=tick.ArrivalMs;
   if(Version==2){
    if(string.IsNullOrEmpty(tick.Id)||!ids.Add(tick.Id)||tick.Source!=Source||tick.StoreId!=StoreId||(tick.Timing!="terminal-live"&&tick.Timing!="cache-history")||tick.ReceiveMs<=0||tick.TerminalReceiveMs<=0||tick.Sequence==0||(tick.Timing=="terminal-live"&&tick.ArrivalMs!=tick.TerminalReceiveMs))throw new InvalidDataException("Invalid clip event provenance.");
   }
  }
 }
 public static TrainingClip Read(string path){
  // The file size is capped at 256 MB before the text is read into memory.
  if(new FileInfo(path).Length>256L*1024*1024)throw new InvalidDataException("Clip exceeds 256 MB.");
  TrainingClip clip=JsonUtility.FromJson<TrainingClip>(File.ReadAllText(path));if(clip==null)throw new InvalidDataException("Invalid clip.");clip.Validate();return clip;
 }
}
/// <summary>Bounded local terminal indicators. Unavailable -> NOT RECORDED.</summary>
public sealed class TrainingIndicatorBuffer{
 /// <summary>
 /// History is kept per instrument. Once 200 instruments are held, the whole map is cleared before
 /// a new one is added.
 /// </summary>
 readonly Dictionary<InstrumentKey,List<TrainingIndicator>> history=new Dictionary<InstrumentKey,List<TrainingIndicator>>();
 public bool Observe(InstrumentKey key,TrainingIndicator item,long now){
  // Rows are rejected unless they are Version 2 live rows for this key, with finite scores,
  // observed no later than their own time and within 2 s before now.
  if(!key.IsValid||item==null||item.Version!=2||item.Exchange!=key.Venue.Exchange||item.Environment!=(int)key.Venue.Environment||item.Market!=key.MarketType||item.Symbol!=key.Symbol||item.ChartSessionId<=0||item.ObservedAt<=0||item.ObservedAt>item.TimeMs||item.TimeMs>now||now-item.ObservedAt>2000||(item.Mode!="LIVE"&&item.Mode!="Real")||item.Source!="terminal-indicators-v2"||!RiskSizing.Finite(item.Score))return false;
  List<TrainingIndicator> rows;if(!history.TryGetValue(key,out rows)){if(history.Count>=200)history.Clear();history[key]=rows=new List<TrainingIndicator>();}
  // Only the newest row with the same kind and binding fields is compared. A new row less than 250
  // ms after it is rejected: a previous row at 10,000 blocks 10,200 but allows 10,250.
  for(int i=rows.Count-1;i>=0;i--)if(rows[i].Kind==item.Kind&&rows[i].ChartSessionId==item.ChartSessionId&&rows[i].Mode==item.Mode&&rows[i].Account==item.Account&&rows[i].PositionId==item.PositionId&&rows[i].ConnectionGeneration==item.ConnectionGeneration&&rows[i].BindingRevision==item.BindingRevision){if(item.TimeMs-rows[i].TimeMs<250)return false;break;}
  // Rows older than 60 s are pruned. If 4096 rows remain, the oldest is removed before appending.
  rows.RemoveAll(delegate(TrainingIndicator row){return row.TimeMs<now-60000;});if(rows.Count>=4096)rows.RemoveAt(0);rows.Add(item);return true;
 }
 /// <summary>
 /// Appends stored rows up to through that match the clip. Because TrainingIndicator keeps
 /// reference equality, only the same object is skipped as already attached.
 /// </summary>
 public void Attach(TrainingClip clip,long through){
  List<TrainingIndicator> rows;if(clip.Version!=2||!history.TryGetValue(clip.Instrument,out rows))return;
  foreach(TrainingIndicator row in rows)if(row.TimeMs<=through&&row.Matches(clip)&&!clip.Indicators.Contains(row))clip.Indicators.Add(row);
 }
}
}
