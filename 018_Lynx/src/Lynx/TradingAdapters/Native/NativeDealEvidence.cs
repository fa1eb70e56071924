/*
 * Defines immutable records for one trading cycle: the captured scope and orders, the matched
 * fills, a position witness, a settlement result, and the evidence that combines them. The
 * abstract evidence source shares one background read among all callers of an equal capture and
 * limits in-flight captures to 64. It checks owner, deadline and supersession both before and
 * after each read, and turns every failure into pending evidence rather than an exception. Helpers
 * bound HTTP body size and time, parse JSON through the XML reader with quotas, and pace retries
 * with capped doubling delays.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace Lynx.TradingAdapters.Native
{
 /// <summary>Original scoped cycle with its bounded window and captured orders.</summary>
 public sealed class NativeDealCapture : IEquatable<NativeDealCapture> {
  public PositionKey Target { get; }
  public TradingContext Context => Target.Context;
  public InstrumentKey Instrument => Target.Instrument;
  public long Generation { get; }
  public string CycleKey { get; }
  public long Revision { get; }
  public TradingPositionMode PositionMode { get; }
  public string NativePositionBinding { get; }
  public DateTimeOffset WindowStart { get; }
  public DateTimeOffset WindowEnd { get; }
  public long DeadlineMilliseconds { get; }
  public IReadOnlyList<NativeDealOrder> EntryOrders { get; }
  public IReadOnlyList<NativeDealOrder> CloseOrders { get; }
  /// <summary>
  /// Recomputed on every access by summing the entry orders; the constructor requires at least one
  /// entry order.
  /// </summary>
  public decimal ExpectedOpenedQuantity => EntryOrders.Sum(order => order.ExpectedExecutedQuantity);
  public decimal ExpectedClosedQuantity => CloseOrders.Sum(order => order.ExpectedExecutedQuantity);
  /// <summary>
  /// Rejects Unknown and undefined position modes, a start at or before the Unix epoch, an inverted
  /// window and any window longer than seven days, so a valid capture always spans zero to seven
  /// days.
  /// </summary>
  public NativeDealCapture(PositionKey target, long generation, string cycleKey, long revision, TradingPositionMode positionMode, string nativePositionBinding, DateTimeOffset windowStart, DateTimeOffset windowEnd, long deadlineMilliseconds, IEnumerable<NativeDealOrder> entryOrders, IEnumerable<NativeDealOrder> closeOrders)
  { if (!target.IsValid || generation <= 0 || string.IsNullOrWhiteSpace(cycleKey) || revision <= 0 || positionMode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(TradingPositionMode), positionMode) || string.IsNullOrWhiteSpace(nativePositionBinding) || windowStart.ToUnixTimeMilliseconds() <= 0 || windowEnd < windowStart || windowEnd - windowStart > TimeSpan.FromDays(7) || deadlineMilliseconds <= 0) throw new ArgumentException("Original scoped cycle and bounded actual window required");
   var entries = (entryOrders ?? throw new ArgumentNullException(nameof(entryOrders))).ToArray();
   var closes = (closeOrders ?? throw new ArgumentNullException(nameof(closeOrders))).ToArray();
   // Orders without a LogicalId skip the scope test; orders with one must match both the target
   // context and the target instrument. Entries and closes together are capped at 100.
   if (entries.Length == 0 || entries.Length + closes.Length > 100 || entries.Concat(closes).Any(order => order == null || (order.LogicalId.HasValue && (!order.LogicalId.Value.Context.Equals(target.Context) || !order.LogicalId.Value.Instrument.Equals(target.Instrument)))))
    throw new ArgumentException("Captured original order scopes required");
   var all = entries.Concat(closes).ToArray();
   // Native order ids and client order ids must be unique across entries and closes combined, with
   // nulls ignored. For example, an entry and a close that both carry native id A are rejected as
   // duplicate lineage.
   if (all.Distinct().Count() != all.Length || all.Where(order => order.NativeOrderId != null).GroupBy(order => order.NativeOrderId).Any(group => group.Count() != 1)
    || all.Where(order => order.NativeClientOrderId != null).GroupBy(order => order.NativeClientOrderId).Any(group => group.Count() != 1))
    throw new ArgumentException("Duplicate captured order lineage");
   Target = target; Generation = generation; CycleKey = cycleKey; Revision = revision; PositionMode = positionMode; NativePositionBinding = nativePositionBinding; WindowStart = windowStart; WindowEnd = windowEnd; DeadlineMilliseconds = deadlineMilliseconds;
   // The captured arrays are wrapped read-only, so later changes to the caller's sequences cannot
   // alter the capture.
   EntryOrders = new ReadOnlyCollection<NativeDealOrder>(entries); CloseOrders = new ReadOnlyCollection<NativeDealOrder>(closes);
  }
  /// <summary>
  /// Value equality over every field, with both order lists compared in sequence. This is what lets
  /// the source use a capture as a dictionary key and confirm that a read returned the same
  /// capture.
  /// </summary>
  public bool Equals(NativeDealCapture other) => other != null && Target.Equals(other.Target) && Generation == other.Generation && CycleKey == other.CycleKey && Revision == other.Revision && PositionMode == other.PositionMode
   && NativePositionBinding == other.NativePositionBinding && WindowStart == other.WindowStart && WindowEnd == other.WindowEnd && DeadlineMilliseconds == other.DeadlineMilliseconds && EntryOrders.SequenceEqual(other.EntryOrders) && CloseOrders.SequenceEqual(other.CloseOrders);
  public override bool Equals(object value) => Equals(value as NativeDealCapture);
  /// <summary>
  /// Hashes a subset of the fields that Equals compares, so equal captures always hash alike. The
  /// constructor guarantees CycleKey is non-null.
  /// </summary>
  public override int GetHashCode() => Target.GetHashCode() ^ CycleKey.GetHashCode() ^ Revision.GetHashCode();
 }

 /// <summary>Immutable matched fill.</summary>
 public sealed class NativeDealExecution {
  public string ExecutionId { get; }
  public string NativeOrderId { get; }
  public string NativeClientOrderId { get; }
  public OrderKey? LogicalId { get; }
  public DateTimeOffset SourceTime { get; }
  public long? SourceSequence { get; }
  public PositionSide Side { get; }
  public string ExecutionType { get; }
  public string OrderType { get; }
  public bool IsEntry { get; }
  public decimal Quantity { get; }
  public decimal Price { get; }
  public decimal? ClosedQuantity { get; }
  public decimal? Fee { get; }
  public string FeeAsset { get; }
  /// <summary>
  /// A null closedQuantity passes both range tests because lifted comparisons with null are false.
  /// Fee, fee asset, times and type strings are not validated.
  /// </summary>
  public NativeDealExecution(string executionId, string nativeOrderId, string nativeClientOrderId, OrderKey? logicalId, DateTimeOffset sourceTime, long? sourceSequence, PositionSide side, string executionType, string orderType, bool isEntry, decimal quantity, decimal price, decimal? closedQuantity, decimal? fee, string feeAsset)
  { if (string.IsNullOrWhiteSpace(executionId) || string.IsNullOrWhiteSpace(nativeOrderId) || quantity <= 0 || price <= 0 || closedQuantity < 0 || closedQuantity > quantity || !Enum.IsDefined(typeof(PositionSide), side)) throw new ArgumentException("Genuine execution identity and positive actual quantity/price required"); ExecutionId = executionId; NativeOrderId = nativeOrderId; NativeClientOrderId = nativeClientOrderId; LogicalId = logicalId; SourceTime = sourceTime; SourceSequence = sourceSequence; Side = side; ExecutionType = executionType; OrderType = orderType; IsEntry = isEntry; Quantity = quantity; Price = price; ClosedQuantity = closedQuantity; Fee = fee; FeeAsset = feeAsset; }
 }

 /// <summary>Scoped position witness.</summary>
 public sealed class NativeDealPosition {
  public decimal Quantity { get; }
  public decimal? WeightedEntry { get; }
  public DateTimeOffset SourceTime { get; }
  public long? SourceSequence { get; }
  public string NativePositionBinding { get; }
  public bool FlatWitness { get; }
  public string Source { get; }
  /// <summary>
  /// A null weightedEntry passes for the same reason. A flat witness forces zero quantity, but zero
  /// quantity alone does not mark the position as flat.
  /// </summary>
  public NativeDealPosition(decimal quantity, decimal? weightedEntry, DateTimeOffset sourceTime, long? sourceSequence, string nativePositionBinding, bool flatWitness, string source)
  { if (quantity < 0 || weightedEntry <= 0 || (flatWitness && quantity != 0) || string.IsNullOrWhiteSpace(nativePositionBinding) || string.IsNullOrWhiteSpace(source))
    throw new ArgumentException("Actual scoped position witness required"); Quantity=quantity; WeightedEntry=weightedEntry; SourceTime=sourceTime; SourceSequence=sourceSequence; NativePositionBinding=nativePositionBinding; FlatWitness=flatWitness; Source=source; }
 }

 /// <summary>Native settlement result. A confirmed net requires a currency.</summary>
 public sealed class NativeDealClosedResult {
  public decimal? Gross { get; }
  public decimal? Fees { get; }
  public decimal? Funding { get; }
  public decimal? NativeNet { get; }
  public decimal? ReportedRealized { get; }
  public string Currency { get; }
  public bool NetConfirmed { get; }
  public NativeDealPendingReason PendingReason { get; }
  public string Source { get; }
  /// <summary>
  /// Only a confirmed result is constrained: it needs a net, a currency and no pending reason.
  /// Unconfirmed results accept nulls everywhere.
  /// </summary>
  public NativeDealClosedResult(decimal? gross, decimal? fees, decimal? funding, decimal? nativeNet, string currency, bool netConfirmed, NativeDealPendingReason pendingReason, string source,
   decimal? reportedRealized = null)
  { if (netConfirmed && (!nativeNet.HasValue || string.IsNullOrWhiteSpace(currency) || pendingReason != NativeDealPendingReason.None)) throw new ArgumentException("Confirmed actual net and currency required"); Gross=gross; Fees=fees; Funding=funding; NativeNet=nativeNet; Currency=currency; ReportedRealized=reportedRealized; NetConfirmed=netConfirmed; PendingReason=pendingReason; Source=source; }
 }

 /// <summary>Actual lifecycle evidence for a captured cycle.</summary>
 public sealed class NativeDealEvidence {
  public NativeDealCapture Capture { get; }
  public DateTimeOffset? SourceTime { get; }
  public long DeadlineMilliseconds { get; }
  public string Source { get; }
  public bool CoverageComplete { get; }
  public IReadOnlyList<NativeDealExecution> Executions { get; }
  public NativeDealPosition Position { get; }
  public NativeDealClosedResult ClosedResult { get; }
  public decimal OpenedQuantity { get; }
  public decimal ClosedQuantity { get; }
  /// <summary>
  /// Never negative, because the constructor rejects a closed quantity above the opened quantity.
  /// </summary>
  public decimal RemainingQuantity => OpenedQuantity - ClosedQuantity;
  public decimal? EntryVwap { get; }
  public decimal? ExitVwap { get; }
  public NativeDealPendingReason PendingReason { get; }
  /// <summary>
  /// Every gate must hold. For example, opened 2, closed 2, a flat witness, a confirmed net,
  /// complete coverage and a source time give true; closed 1.5 gives false.
  /// </summary>
  public bool ReadyToFinish => PendingReason == NativeDealPendingReason.None && CoverageComplete && SourceTime.HasValue && Position?.FlatWitness == true
   && ClosedResult?.NetConfirmed == true && OpenedQuantity > 0 && ClosedQuantity == OpenedQuantity;
  /// <summary>
  /// Null executions become an empty list. The deadline and source are stored unchecked.
  /// </summary>
  public NativeDealEvidence(NativeDealCapture capture, DateTimeOffset? sourceTime, long deadlineMilliseconds, string source, bool coverageComplete, IEnumerable<NativeDealExecution> executions, NativeDealPosition position,
   NativeDealClosedResult closedResult, decimal openedQuantity, decimal closedQuantity, decimal? entryVwap, decimal? exitVwap, NativeDealPendingReason pendingReason)
  { if (capture == null || openedQuantity < 0 || closedQuantity < 0 || closedQuantity > openedQuantity) throw new ArgumentException("Original capture and matched execution aggregates required");
   Capture=capture; SourceTime=sourceTime; DeadlineMilliseconds=deadlineMilliseconds; Source=source; CoverageComplete=coverageComplete; Executions=new ReadOnlyCollection<NativeDealExecution>((executions ?? Enumerable.Empty<NativeDealExecution>()).ToArray());
   Position=position; ClosedResult=closedResult; OpenedQuantity=openedQuantity; ClosedQuantity=closedQuantity; EntryVwap=entryVwap; ExitVwap=exitVwap; PendingReason=pendingReason; }
  /// <summary>
  /// Pending evidence has no source time and zero quantities, so ReadyToFinish is always false and
  /// the expiry checks on results skip it.
  /// </summary>
  public static NativeDealEvidence Pending(NativeDealCapture capture, NativeDealPendingReason reason) => new NativeDealEvidence(capture, null, 0, null, false, null, null, null, 0, 0, null, null, reason);
 }

 /// <summary>Active capture reads with freshness, scope, deadline and complete drain gates.</summary>
 public abstract class NativeDealEvidenceSource : INativeDealEvidenceSource, IDisposable
 {
  /// <summary>
  /// Carries a pending reason out of the checks and read code; the callers catch it and turn it
  /// into Pending evidence.
  /// </summary>
  protected sealed class PendingRead : Exception { public NativeDealPendingReason Reason { get; } public PendingRead(NativeDealPendingReason reason) { Reason = reason; } }
  /// <summary>
  /// Maps each in-flight capture, by value equality, to the single shared task that all callers of
  /// that capture await.
  /// </summary>
  private readonly object gate = new object(); private readonly Dictionary<NativeDealCapture, Task<NativeDealEvidence>> pending = new Dictionary<NativeDealCapture, Task<NativeDealEvidence>>();
  /// <summary>
  /// The lifetime token cancels every background read on Dispose. The lease and capture delegates
  /// are asked again on every check.
  /// </summary>
  private readonly CancellationTokenSource lifetime = new CancellationTokenSource(); private readonly Func<bool> currentLease; private readonly Func<NativeDealCapture, bool> currentCapture; private int disposed;
  protected readonly IExecutionClock Clock;
  public TradingContext Context { get; }
  public long Generation { get; }
  protected NativeDealEvidenceSource(TradingContext context, long generation, IExecutionClock clock, Func<bool> currentLease, Func<NativeDealCapture, bool> currentCapture)
  { if (!context.IsValid || generation <= 0) throw new ArgumentException("Original managed owner required"); Context=context; Generation=generation; Clock=clock ?? throw new ArgumentNullException(nameof(clock)); this.currentLease=currentLease ?? throw new ArgumentNullException(nameof(currentLease)); this.currentCapture=currentCapture ?? throw new ArgumentNullException(nameof(currentCapture)); }
  /// <summary>
  /// Tests run in a fixed order, so the first failing reason wins: caller cancellation throws
  /// OperationCanceledException, then scope, then the monotonic deadline, then supersession.
  /// </summary>
  protected void CheckCapture(NativeDealCapture capture, CancellationToken token) {
   token.ThrowIfCancellationRequested();
   if (Volatile.Read(ref disposed) != 0 || !currentLease() || !Context.Equals(capture.Context) || capture.Generation != Generation) throw new PendingRead(NativeDealPendingReason.ScopeChanged);
   if (Clock.MonotonicMilliseconds >= capture.DeadlineMilliseconds) throw new PendingRead(NativeDealPendingReason.Expired);
   if (!currentCapture(capture)) throw new PendingRead(NativeDealPendingReason.CaptureSuperseded);
  }
  /// <summary>
  /// Implementations may throw PendingRead, FormatException or cancellation; CompleteRead maps each
  /// of these to a pending reason.
  /// </summary>
  protected abstract Task<NativeDealEvidence> ReadCycleAsync(NativeDealCapture capture, CancellationToken token);
  public Task<NativeDealEvidence> ReadCycleInBackgroundAsync(NativeDealCapture capture, CancellationToken cancellation) {
   if (capture == null) throw new ArgumentNullException(nameof(capture)); cancellation.ThrowIfCancellationRequested();
   // A stale capture returns a completed pending task without taking the lock or starting a read.
   try { CheckCapture(capture, cancellation); } catch (PendingRead stale) { return Task.FromResult(NativeDealEvidence.Pending(capture, stale.Reason)); }
   Task<NativeDealEvidence> task; TaskCompletionSource<NativeDealEvidence> started = null;
   lock (gate) {
    // Dispose sets the flag before StopAndDrainAsync takes its snapshot under this lock. Any read
    // registered here is therefore either in that snapshot or refused.
    if (Volatile.Read(ref disposed) != 0) return Task.FromResult(NativeDealEvidence.Pending(capture, NativeDealPendingReason.ScopeChanged));
    if (!pending.TryGetValue(capture, out task)) {
     // The limit counts distinct captures only. Joining an existing read always succeeds, but a
     // 65th new capture gets NotReady.
     if (pending.Count >= 64) return Task.FromResult(NativeDealEvidence.Pending(capture, NativeDealPendingReason.NotReady));
     // Continuations run asynchronously so that completing this source under the lock never runs
     // caller code inline while the lock is held.
     started = new TaskCompletionSource<NativeDealEvidence>(TaskCreationOptions.RunContinuationsAsynchronously); task = started.Task; pending[capture] = task;
    }
   }
   // Started outside the lock and not awaited. CompleteRead catches every read failure, so the
   // shared task only ever receives a result.
   if (started != null) _ = CompleteRead(capture, started);
   // Each caller waits with its own token, so one caller's cancellation never cancels the shared
   // read.
   return AwaitCaller(capture, task, cancellation);
  }
  private async Task<NativeDealEvidence> AwaitCaller(NativeDealCapture capture, Task<NativeDealEvidence> task, CancellationToken token) {
   // Lets a caller stop waiting early while the shared read keeps running for the other callers.
   TaskCompletionSource<NativeDealEvidence> cancelled = new TaskCompletionSource<NativeDealEvidence>(TaskCreationOptions.RunContinuationsAsynchronously);
   using (token.Register(() => cancelled.TrySetCanceled())) {
    // The outer await unwraps the winner. If the token wins, the cancelled task rethrows
    // OperationCanceledException to the caller, outside the catch below.
    NativeDealEvidence result = await await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
    // Checks again after waiting, because the lease, the deadline or the current capture may have
    // changed while the shared read ran. Results without a source time skip the expiry test.
    try { CheckCapture(capture, token); if (result.SourceTime.HasValue && Clock.MonotonicMilliseconds >= result.DeadlineMilliseconds) throw new PendingRead(NativeDealPendingReason.Expired); return result; }
    catch (PendingRead stale) { return NativeDealEvidence.Pending(capture, stale.Reason); }
   }
  }
  private async Task CompleteRead(NativeDealCapture capture, TaskCompletionSource<NativeDealEvidence> completion) {
   NativeDealEvidence result = null;
   // Caps each background read at 15 seconds and links it to the lifetime token, then checks the
   // capture both before and after ReadCycleAsync.
   try { using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) { bounded.CancelAfter(15000); CheckCapture(capture, bounded.Token); var read = await ReadCycleAsync(capture, bounded.Token).ConfigureAwait(false); CheckCapture(capture, bounded.Token);
       // A read that reports a different or null capture is treated as superseded, and fresh
       // evidence past its own deadline is treated as expired.
       if (!capture.Equals(read?.Capture)) throw new PendingRead(NativeDealPendingReason.CaptureSuperseded); if (read.SourceTime.HasValue && Clock.MonotonicMilliseconds >= read.DeadlineMilliseconds) throw new PendingRead(NativeDealPendingReason.Expired); result = read; }}
   catch (PendingRead stale) { result = NativeDealEvidence.Pending(capture, stale.Reason); }
   catch (FormatException) { result = NativeDealEvidence.Pending(capture, NativeDealPendingReason.MalformedResponse); }
   catch (OperationCanceledException) { result = NativeDealEvidence.Pending(capture, lifetime.IsCancellationRequested ? NativeDealPendingReason.ScopeChanged : NativeDealPendingReason.Expired); }
   catch (Exception) { result = NativeDealEvidence.Pending(capture, NativeDealPendingReason.ReadFailed); }
   // Completing the task and removing the entry happen under one lock. A new caller therefore
   // either joins a task that is already finished or starts a fresh read, never a half-removed
   // one.
   lock (gate) { completion.TrySetResult(result); pending.Remove(capture); }
  }
  /// <summary>
  /// Disposes first so that no new reads register, then awaits a snapshot of the in-flight tasks.
  /// Those tasks only ever receive results, so WhenAll completes without throwing.
  /// </summary>
  public async Task StopAndDrainAsync() { Dispose(); Task[] drain; lock (gate) { drain=new Task[pending.Count]; int index=0; foreach (var item in pending.Values) drain[index++] = item; } await Task.WhenAll(drain).ConfigureAwait(false); }
  public void Dispose() { Interlocked.Exchange(ref disposed,1); lifetime.Cancel(); }
 }

 /// <summary>Sends a request and reads the response body with a size and time bound.</summary>
 public static class NativeHttpResponse {
  /// <summary>
  /// Reads headers first, then streams the body under a 10 second limit linked to the caller's
  /// token. The default limit is 4,000,000 bytes.
  /// </summary>
  public static async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, CancellationToken cancellation, int maximumBodyBytes = 4000000) {
   using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) { deadline.CancelAfter(10000); HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
    // A declared Content-Length over the limit fails at once. Otherwise the streamed byte count is
    // enforced below, since the header may be missing.
    try { if (response.Content.Headers.ContentLength > maximumBodyBytes) throw new System.IO.IOException("Native body exceeds limit"); using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using (var body = new System.IO.MemoryStream()) {
       // For example, with 3,995,000 bytes already buffered, a further 8192 bytes would make
       // 4,003,192, which is over the limit, so it throws before writing.
       byte[] buffer=new byte[8192]; int count; while ((count=await stream.ReadAsync(buffer,0,buffer.Length,deadline.Token).ConfigureAwait(false))>0) { if (body.Length + count > maximumBodyBytes) throw new System.IO.IOException("Native body exceeds limit"); body.Write(buffer,0,count); }
       // Swaps in a buffered copy so that later reads never touch the network. Content-Length is
       // skipped because the new content computes it itself. The caller then owns the response and
       // must dispose it.
       deadline.Token.ThrowIfCancellationRequested(); var old=response.Content; var buffered=new ByteArrayContent(body.ToArray()); foreach (var header in old.Headers) if (!string.Equals(header.Key,"Content-Length",StringComparison.OrdinalIgnoreCase)) buffered.Headers.TryAddWithoutValidation(header.Key,header.Value); response.Content=buffered; old.Dispose(); return response; } }
    catch { response.Dispose(); throw; }
   }
  }
 }

 /// <summary>
 /// Parsing and field helpers that report bad input as FormatException, which the evidence source
 /// maps to MalformedResponse.
 /// </summary>
 public static class NativeJson {
  /// <summary>
  /// Maps the JSON onto an XML tree through the built-in JSON reader, with depth, string and array
  /// quotas. Its length limit counts characters, not bytes.
  /// </summary>
  public static XElement Parse(string json) { if (string.IsNullOrEmpty(json)||json.Length>4000000) throw new FormatException("Invalid native response size"); byte[] bytes=Encoding.UTF8.GetBytes(json); var quotas=new XmlDictionaryReaderQuotas{ MaxDepth=32, MaxStringContentLength=4000000, MaxArrayLength=200000 }; using (var reader=JsonReaderWriterFactory.CreateJsonReader(bytes,quotas)) return XElement.Load(reader); }
  /// <summary>
  /// Returns an empty string for a missing node or field, so Decimal and Integer fail with
  /// FormatException instead of defaulting to zero.
  /// </summary>
  public static string Text(XElement node,string field) => node?.Element(field)?.Value ?? "";
  /// <summary>
  /// Float style allows a sign, a decimal point and an exponent, but not thousands separators. For
  /// example, 1e-3 parses to 0.001 and 1,000 fails.
  /// </summary>
  public static decimal Decimal(XElement node,string field) { decimal value; if(!decimal.TryParse(Text(node,field),NumberStyles.Float,CultureInfo.InvariantCulture,out value)) throw new FormatException("Invalid native decimal: "+field); return value; }
  public static long Integer(XElement node,string field) { long value; if(!long.TryParse(Text(node,field),NumberStyles.Integer,CultureInfo.InvariantCulture,out value)) throw new FormatException("Invalid native integer: "+field); return value; }
  /// <summary>
  /// Produces a quoted and escaped JSON string literal for the text.
  /// </summary>
  public static string Quote(string text) { using(var stream=new System.IO.MemoryStream()){ new DataContractJsonSerializer(typeof(string)).WriteObject(stream,text); return Encoding.UTF8.GetString(stream.ToArray()); } }
 }

 /// <summary>Deterministic lifecycle backoff; attempts reset only after sustained health.</summary>
 public sealed class NativeLifecycleRetry {
  /// <summary>
  /// Waiting means a delay has been scheduled but no replacement has begun. A healthySince of -1
  /// means no healthy streak is in progress.
  /// </summary>
  private readonly object gate=new object(); private readonly IExecutionClock clock; private readonly int maximumAttempts; private readonly long initialDelay,maximumDelay,stablePeriod; private int attempts; private long deadline,healthySince=-1; private bool waiting;
  public NativeLifecycleRetry(IExecutionClock clock,int maximumAttempts=8,long initialDelay=1000,long maximumDelay=30000,long stablePeriod=60000) { this.clock=clock ?? throw new ArgumentNullException(nameof(clock)); if(maximumAttempts<1||initialDelay<1||maximumDelay<initialDelay||stablePeriod<1) throw new ArgumentException("Invalid lifecycle backoff"); this.maximumAttempts=maximumAttempts; this.initialDelay=initialDelay; this.maximumDelay=maximumDelay; this.stablePeriod=stablePeriod; }
  public int Attempts { get { lock(gate) return attempts; } }
  public long DeadlineMilliseconds { get { lock(gate) return deadline; } }
  /// <summary>
  /// Counts as exhausted only when no retry is pending and the attempts have reached the maximum.
  /// </summary>
  public bool Exhausted { get { lock(gate) return !waiting && attempts >= maximumAttempts; } }
  /// <summary>
  /// The delay doubles once per prior attempt. With the defaults: 1000, 2000, 4000, 8000, 16000,
  /// then 30000, because 16000 exceeds half of 30000. Repeated failures while waiting add no
  /// attempt and return true; false means attempts are exhausted. Any failure ends the healthy
  /// streak.
  /// </summary>
  public bool ScheduleFailure() { lock(gate) { healthySince=-1; if(waiting) return true; if(attempts>=maximumAttempts) return false; long delay=initialDelay; for(int step=0;step<attempts && delay<maximumDelay;step++) delay=delay>maximumDelay/2?maximumDelay:delay*2; attempts++; deadline=clock.MonotonicMilliseconds+Math.Min(delay,maximumDelay); waiting=true; return true; } }
  /// <summary>
  /// Begins only when a retry is waiting, permission and the original scope are given, the deadline
  /// has passed and the drain finished without fault or cancellation. Clearing waiting lets the
  /// next failure schedule a fresh delay.
  /// </summary>
  public bool TryBeginReplacement(Task drain,bool permission,bool originalScopeAvailable) { lock(gate) { if(!waiting||!permission||!originalScopeAvailable||clock.MonotonicMilliseconds<deadline||drain==null||!drain.IsCompleted||drain.IsFaulted||drain.IsCanceled) return false; waiting=false; return true; } }
  /// <summary>
  /// Attempts reset only after an unbroken healthy streak of stablePeriod with no retry waiting.
  /// Any unready report restarts the streak.
  /// </summary>
  public void ObserveHealthy(bool ready) { lock(gate) { if(!ready) { healthySince=-1; return; } long now=clock.MonotonicMilliseconds; if(healthySince<0) healthySince=now; if(!waiting && now-healthySince>=stablePeriod) attempts=0; } }
 }
}
