/*
 * Paces and guards outbound calls for a venue connector using four independent helpers, each
 * reading monotonic time from an IExecutionClock. The quota scheduler queues callers behind named
 * sliding-window quotas, and a single background pump grants them by priority and then by arrival.
 * Read admission counts in-flight reads through leases, so a suspend can cancel them and wait for
 * the count to reach zero. The liveness and clock helpers turn monotonic timestamps into a silence
 * check and a server-time estimate that expires.
 */
using System;
using System.Linq;
using System.Threading;
using Lynx.Trading.Contracts;
namespace Lynx.TradingAdapters.Native
{
 public sealed class NativeQuotaScheduler
 {
  readonly object gate=new object();private readonly IExecutionClock clock;private long order;private sealed class Bucket
  {
   /// <summary>
   /// Sent holds the grant times still inside Window, so its length is the quota already used, and
   /// its head is the oldest grant.
   /// </summary>
   public int Count;public long Window;public long BlockedUntil;public readonly System.Collections.Generic.Queue<long> Sent=new System.Collections.Generic.Queue<long>();
  }
  readonly System.Collections.Generic.Dictionary<string,Bucket>buckets=new System.Collections.Generic.Dictionary<string,Bucket>();
  readonly System.Collections.Generic.List<Waiter>pending=new System.Collections.Generic.List<Waiter>();bool pumping;
  private sealed class Waiter
  {
   public string[]Keys;public int Priority;public long Order;public System.Threading.CancellationToken Token;public System.Threading.Tasks.TaskCompletionSource<bool>Completion;
  }
  public NativeQuotaScheduler(IExecutionClock clock){this.clock=clock??throw new ArgumentNullException(nameof(clock));}
  /// <summary>
  /// Defining the same key again with identical limits does nothing, which lets several callers
  /// share one quota, but different limits throw.
  /// </summary>
  public void Define(string key,int count,long windowMs){if(string.IsNullOrEmpty(key)||count<=0||windowMs<=0)throw new ArgumentException("Invalid quota");lock(gate){Bucket b;if(buckets.TryGetValue(key,out b)){if(b.Count!=count||b.Window!=windowMs)throw new InvalidOperationException("Conflicting shared quota definition");return;}buckets.Add(key,new Bucket{Count=count,Window=windowMs});}}
  /// <summary>
  /// Keys must be distinct and already defined, and at most 1024 waiters may queue. Only the first
  /// waiter starts the pump, and later ones join the running loop.
  /// </summary>
  public System.Threading.Tasks.Task AcquireAsync(string[]keys,int priority,System.Threading.CancellationToken token){token.ThrowIfCancellationRequested();lock(gate){if(keys==null||keys.Length==0||System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(keys))!=keys.Length||System.Linq.Enumerable.Any(keys,k=>!buckets.ContainsKey(k)))throw new ArgumentException("Unknown quota");if(pending.Count>=1024)throw new InvalidOperationException("Native request queue full");var w=new Waiter{Keys=(string[])keys.Clone(),Priority=priority,Order=++order,Token=token,Completion=new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously)};pending.Add(w);if(!pumping){pumping=true;PumpAsync();}return w.Completion.Task;}}
  /// <summary>
  /// Math.Max means a later, shorter block never cuts short an earlier, longer one.
  /// </summary>
  public void Suspend(string key,long untilMilliseconds){lock(gate){Bucket b;if(!buckets.TryGetValue(key,out b))throw new ArgumentException("Unknown quota");b.BlockedUntil=Math.Max(b.BlockedUntil,untilMilliseconds);}}
  async System.Threading.Tasks.Task PumpAsync()
  {
   while(true)
   {
    // Each pass first drops grants older than the window. It then walks a snapshot, so removing
    // waiters during the walk is allowed.
    long wait=50;lock(gate){long now=clock.MonotonicMilliseconds;foreach(var b in buckets.Values)while(b.Sent.Count>0&&now-b.Sent.Peek()>=b.Window)b.Sent.Dequeue();foreach(var w in System.Linq.Enumerable.OrderByDescending(pending,x=>x.Priority).ThenBy(x=>x.Order).ToArray())
     {
    if(w.Token.IsCancellationRequested){pending.Remove(w);w.Completion.TrySetCanceled();continue;}
      // The delay is the longest wait across all keys. For example, with Count 10, Window 1000, a
      // full queue whose oldest entry is 700 ms old, and a block ending 500 ms from now, the delay
      // is max(300, 500) = 500.
      long delay=0;foreach(var k in w.Keys){var b=buckets[k];delay=Math.Max(delay,b.BlockedUntil-now);if(b.Sent.Count>=b.Count)delay=Math.Max(delay,b.Window-(now-b.Sent.Peek()));}
    // A ready waiter takes one slot on every key at once, even while a higher-priority waiter is
    // still blocked. The sleep is capped at 50 ms, and the pump stops once no waiters remain.
    if(delay>0)wait=Math.Min(wait,delay);else{foreach(var k in w.Keys)buckets[k].Sent.Enqueue(now);pending.Remove(w);w.Completion.TrySetResult(true);}}if(pending.Count==0){pumping=false;break;}}await System.Threading.Tasks.Task.Delay((int)Math.Max(1,wait)).ConfigureAwait(false);}
  }
 }

 public sealed class NativeReadAdmission
 {
  readonly object gate=new object();System.Threading.CancellationTokenSource stop=new System.Threading.CancellationTokenSource();System.Threading.Tasks.TaskCompletionSource<bool>drained;int active;bool suspended;
  public Lease Enter(){lock(gate){if(suspended)throw new System.OperationCanceledException("Public REST owner suspended");active++;return new Lease(this,stop.Token);}}
  /// <summary>
  /// Interlocked.Exchange clears the owner, so only the first Dispose decrements the count.
  /// </summary>
  public sealed class Lease:IDisposable{NativeReadAdmission owner;public System.Threading.CancellationToken Token{get;}internal Lease(NativeReadAdmission owner,System.Threading.CancellationToken token){this.owner=owner;this.Token=token;}public void Dispose(){System.Threading.Interlocked.Exchange(ref owner,null)?.Exit();}}
  /// <summary>
  /// Each lease token is cancelled before the wait, so readers are told to stop. Cancelling this
  /// wait leaves the object suspended.
  /// </summary>
  public async System.Threading.Tasks.Task SuspendAndDrainAsync(System.Threading.CancellationToken token){System.Threading.Tasks.Task wait;System.Threading.CancellationTokenSource stopping;lock(gate){suspended=true;stopping=stop;wait=active==0?System.Threading.Tasks.Task.CompletedTask:(drained??(drained=new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously))).Task;}stopping.Cancel();var cancelled=new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);using(token.Register(()=>cancelled.TrySetCanceled()))await await System.Threading.Tasks.Task.WhenAny(wait,cancelled.Task).ConfigureAwait(false);}
  /// <summary>
  /// A fresh token source is created because the old one is already cancelled. Resume throws while
  /// any lease is still open.
  /// </summary>
  public void Resume(){lock(gate){if(active!=0)throw new InvalidOperationException("Public reads must drain first");if(!suspended)return;stop.Dispose();stop=new System.Threading.CancellationTokenSource();drained=null;suspended=false;}}
  void Exit(){lock(gate){if(--active==0)drained?.TrySetResult(true);}}
 }

 public sealed class NativeStreamLiveness
 {
  readonly IExecutionClock clock;readonly long silenceMilliseconds;long lastReceive;int connected;
  public NativeStreamLiveness(IExecutionClock clock,long silenceMilliseconds=60000){this.clock=clock??throw new ArgumentNullException(nameof(clock));if(silenceMilliseconds<=0)throw new ArgumentOutOfRangeException();this.silenceMilliseconds=silenceMilliseconds;}
  public void Connected(){Interlocked.Exchange(ref lastReceive,clock.MonotonicMilliseconds);Volatile.Write(ref connected,1);}
  public void Received(){Interlocked.Exchange(ref lastReceive,clock.MonotonicMilliseconds);}
  /// <summary>
  /// The stream is alive only between Connected and Disconnected, and only while the last receive
  /// is under the silence limit.
  /// </summary>
  public bool Alive=>Volatile.Read(ref connected)!=0&&clock.MonotonicMilliseconds-Interlocked.Read(ref lastReceive)<silenceMilliseconds;
  public void Disconnected(){Volatile.Write(ref connected,0);}
 }

 public sealed class NativeVerifiedClock
 {
  readonly object gate=new object();readonly IExecutionClock clock;long server,anchor,expires;
  public NativeVerifiedClock(IExecutionClock clock){this.clock=clock??throw new ArgumentNullException(nameof(clock));}
  public bool Ready{get{lock(gate)return server>0&&clock.MonotonicMilliseconds<expires;}}
  /// <summary>
  /// A round trip over 1000 ms is rejected, so the midpoint anchor is off by at most 500 ms. For
  /// example, a request at 1000 and a response at 1400 give an anchor of 1200 and an expiry of
  /// 61000.
  /// </summary>
  public void Observe(long serverMilliseconds,long requestStart,long responseEnd){if(serverMilliseconds<=0||responseEnd<requestStart||responseEnd-requestStart>1000)throw new InvalidOperationException("Native clock uncertainty exceeds 500ms");lock(gate){server=serverMilliseconds;anchor=requestStart+(responseEnd-requestStart)/2;expires=requestStart+60000;}}
  /// <summary>
  /// Server time is advanced by the monotonic time elapsed since the anchor. With anchor 1200 and
  /// now 1500, the result is the server time plus 300.
  /// </summary>
  public long Timestamp{get{lock(gate){if(!Ready)throw new InvalidOperationException("Native clock stale");return server+clock.MonotonicMilliseconds-anchor;}}}
  public void Invalidate(){lock(gate){server=0;expires=0;}}
 }
}
