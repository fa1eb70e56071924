/*
 * Parses one binary cache frame into a CacheFrame and maintains a CacheStreamSession. The session
 * queues raw frames from the network side and, on each Pump call, decodes them, checks that they
 * continue the stream and appends their trades to a fixed ring that Read copies out. Begin starts
 * a generation, Enqueue and Fail act only for that generation, and the first failure freezes the
 * session until the next Begin. All session state sits under one lock, and each pump is bounded by
 * a frame count and a time budget.
 */
using System; using System.Globalization; using System.IO; using System.Text; using Lynx.Trading;

namespace Lynx.Cache.Streaming;
public enum CacheFrameType : byte { Delta = 1, Snapshot = 2, Resume = 3 }
/// <summary>
/// Sequence is the last delivered sequence within one instance, instrument and revision; SameScope
/// compares everything except Sequence.
/// </summary>
public readonly struct CacheCursor {
  public string Instance { get; } public InstrumentKey Instrument { get; } public ulong Revision { get; } public ulong Sequence { get; }
  internal CacheCursor(string instance, InstrumentKey instrument, ulong revision, ulong sequence) { Instance = instance; Instrument = instrument; Revision = revision; Sequence = sequence; }
  public bool SameScope(CacheCursor other) { return Instance == other.Instance && Instrument.Equals(other.Instrument) && Revision == other.Revision; }
}
public readonly struct CacheTrade { public readonly long ExchangeTimeMs, ReceiveTimeMs, TerminalReceiveMs; public readonly ulong Sequence, SourceEpoch; public readonly double Price, Size;
  public readonly byte Side; public readonly string Id;
  internal CacheTrade(long exchange, long receive, ulong seq, ulong epoch, double price, double size, byte side, string id, long terminalReceive = 0)
  { ExchangeTimeMs = exchange; ReceiveTimeMs = receive; Sequence = seq; SourceEpoch = epoch; Price = price; Size = size; Side = side; Id = id; TerminalReceiveMs = terminalReceive; }
  /// <summary>
  /// Copies the trade, stamping it with the time its frame was queued.
  /// </summary>
  internal CacheTrade WithTerminalReceive(long time) => new(ExchangeTimeMs, ReceiveTimeMs, Sequence, SourceEpoch, Price, Size, Side, Id, time);
}
public sealed class CacheFrame { public CacheFrameType Type { get; } public CacheCursor Cursor { get; } public ulong FromSequence { get; }
  public bool SourceGap { get; } public bool RetentionTruncated { get; }
  public System.Collections.Generic.IReadOnlyList<CacheTrade> Rows { get; }
  internal CacheFrame(CacheFrameType type, CacheCursor cursor, ulong from, bool gap, bool truncated, CacheTrade[] rows)
  { Type = type; Cursor = cursor; FromSequence = from; SourceGap = gap; RetentionTruncated = truncated; Rows = Array.AsReadOnly(rows); }
}
public static class CacheStreamDecoder {
  public const int MaxRows = 8192, MaxFrameBytes = 1 << 20;
  /// <summary>
  /// Invalid UTF-8 throws a DecoderFallbackException, which derives from ArgumentException, so Pump
  /// treats it as an invalid frame.
  /// </summary>
  static readonly UTF8Encoding Utf8 = new(false, true);
  static void Require(bool condition) { if (!condition) throw new InvalidDataException("Invalid cache stream v2 frame."); }
  static bool FinitePositive(double x) => x > 0 && !double.IsInfinity(x) && !double.IsNaN(x);
  /// <summary>
  /// Little-endian reads with no bounds checks of their own; Decode checks lengths before every
  /// read.
  /// </summary>
  static ushort U16(byte[] b,int p)=>(ushort)(b[p]|b[p+1]<<8); static uint U32(byte[] b,int p)=>(uint)(b[p]|b[p+1]<<8|b[p+2]<<16|b[p+3]<<24); static ulong U64(byte[] b,int p)=>U32(b,p)|((ulong)U32(b,p+4)<<32);
  public static CacheFrame Decode(byte[] b, int count) {
    // Frame bytes are length-terminal. Do not infer an absent tail row from
    // incidental zero bytes in the preallocated receive buffer.
    Require(b != null && count >= 59 && count <= b.Length && count <= MaxFrameBytes);
    // Four magic bytes followed by format version 2.
    Require(b[0] == (byte)'L' && b[1] == (byte)'C' && b[2] == (byte)'V' && b[3] == (byte)'2' && b[4] == 2);
    CacheFrameType type = (CacheFrameType)b[5]; Require(type==CacheFrameType.Snapshot||type==CacheFrameType.Resume||type==CacheFrameType.Delta);
    // Only bit 0 (source gap) and bit 1 (retention truncated) may be set.
    ushort flags = U16(b,6); Require((flags & ~3) == 0);
    // Header layout: bytes 8-23 instance id, 24 environment, 25-30 the three identity string
    // lengths, 31 revision, 39 from-sequence, 47 last sequence, 55 row count, and the identity
    // strings start at 59.
    ulong rev=U64(b,31), from=U64(b,39), seq=U64(b,47); uint rows=U32(b,55);
    // Example: from 100 with 3 rows requires seq 103, and the rows must then carry sequences 101,
    // 102 and 103.
    Require(rev>0 && rows<=MaxRows && seq>=from && seq-from==rows);
    Require(type!=CacheFrameType.Delta || rows==1);
    bool truncated = (flags & 2) != 0;
    // A snapshot is marked truncated exactly when it starts after sequence 0; resume and delta
    // frames never carry the flag.
    Require(type==CacheFrameType.Snapshot ? truncated==(from!=0) : !truncated);
    int ie=U16(b,25), im=U16(b,27), iv=U16(b,29);
    Require(ie>0 && ie<=1024 && im>0 && im<=1024 && iv>0 && iv<=1024);
    // Each row takes at least 52 bytes (51 fixed plus a one-byte id), so 1000 bytes left after the
    // identity allow at most 19 rows; this bounds the row count before the array is allocated.
    int cursor=59+ie+im+iv; Require(cursor<=count && rows<=(ulong)(count-cursor)/ 52);
    string exchange=Utf8.GetString(b,59,ie), market=Utf8.GetString(b,59+ie,im), symbol=Utf8.GetString(b,59+ie+im,iv);
    InstrumentKey key=new(new VenueKey(exchange,(ExchangeEnvironment)(int)b[24]),market,symbol);
    // Rejects frames whose identity strings the InstrumentKey constructor does not keep exactly as
    // sent.
    Require(key.Venue.Exchange==exchange && key.MarketType==market && key.Symbol==symbol);
    // The 16 instance bytes become a 32-character lowercase hex string, the form SameScope
    // compares.
    StringBuilder instance=new(32); for(int i=8;i<24;++i)instance.Append(b[i].ToString("x2",CultureInfo.InvariantCulture));
    CacheTrade[] events=new CacheTrade[(int)rows];
    // Row layout: exchange time, receive time, sequence, epoch, price bits, size bits, side byte
    // at 48, id length at 49, id bytes from 51.
    for(int i=0;i<events.Length;++i){ Require(count-cursor>=51); long et=(long)U64(b,cursor), rt=(long)U64(b,cursor+8); ulong eseq=U64(b,cursor+16), epoch=U64(b,cursor+24);
      double price=BitConverter.Int64BitsToDouble((long)U64(b,cursor+32)), size=BitConverter.Int64BitsToDouble((long)U64(b,cursor+40)); byte side=b[cursor+48]; int iu=U16(b,cursor+49);
      Require(iu>0 && iu<=1024 && iu<=count-cursor-51); Require(et>0 && rt>=0 && eseq==(ulong)((long)from+i+1) && FinitePositive(price) && FinitePositive(size) && side is (byte)'B' or (byte)'S' or (byte)'U');
      events[i]=new CacheTrade(et,rt,eseq,epoch,price,size,side,Utf8.GetString(b,cursor+51,iu)); cursor+=51+iu; }
    // No bytes may follow the last row.
    Require(cursor==count);
    return new CacheFrame(type,new CacheCursor(instance.ToString(),key,rev,seq),from,(flags & 1)!=0,truncated,events);
  }
}
public sealed class CacheStoreView { public InstrumentKey Instrument { get; internal set; } public CacheCursor? Cursor { get; internal set; } public bool DeliveryReady { get; internal set; }
  public bool SourceGap { get; internal set; } public bool RetentionTruncated { get; internal set; } public string Status { get; internal set; } = "";
  public System.Collections.Generic.IReadOnlyList<CacheTrade> Rows { get; internal set; } = Array.Empty<CacheTrade>(); }
public sealed class CacheStreamSession {
  /// <summary>
  /// Each pending entry pairs a frame copy with its enqueue time in Unix milliseconds; pendingBytes
  /// tracks their total size.
  /// </summary>
  readonly object gate=new(); readonly System.Collections.Generic.Queue<(byte[] bytes,long time)> pending=new();
  readonly CacheTrade[] ring; readonly int maxFrames, maxBytes; int pendingBytes;
  // Count is the number of valid events in the fixed ring.  A drained queue
  // must retain this count; otherwise trade counters would recede to zero and
  // later duplicate or dropped rows could masquerade as a source rollover.
  int next, count; long generation; InstrumentKey instrument; CacheCursor? cursor, resume; bool ready, failed, first, gap, truncated;
  string status="disabled";
  public int PendingFrames { get { lock(gate) return pending.Count; } }
  public CacheStreamSession(int capacity=8192,int maxFrames=256,int maxBytes=2097152){ if(capacity<1||capacity>8192||maxFrames<1||maxFrames>256||maxBytes<1||maxBytes>4194304) throw new ArgumentOutOfRangeException(nameof(capacity)); ring=new CacheTrade[capacity]; this.maxFrames=maxFrames; this.maxBytes=maxBytes; }
  /// <summary>
  /// The ring, cursor, gap and truncated flags carry over only when resume is allowed for the same
  /// instrument with a known cursor, and that cursor becomes the checkpoint; pending frames from
  /// the old generation are always dropped.
  /// </summary>
  public long Begin(InstrumentKey key, bool allowResume, out CacheCursor? checkpoint) { if(!key.IsValid) throw new ArgumentException("Invalid instrument.", nameof(key)); lock(gate) { generation++; pending.Clear(); pendingBytes=0; if(!allowResume || !instrument.Equals(key) || !cursor.HasValue) { Array.Clear(ring,0,ring.Length); next=count=0; cursor=null; gap=truncated=false; } instrument=key; resume=checkpoint=cursor; ready=failed=false; first=true; status="awaiting_snapshot_or_resume"; return generation; } }
  /// <summary>
  /// A null or oversized payload, a full queue, or bytes beyond the remaining budget fail the
  /// session. Example: with 2097152 bytes allowed and 2000000 pending, a 100000-byte frame fails
  /// it.
  /// </summary>
  public bool Enqueue(long lease,byte[] payload) { lock(gate) { if(lease!=generation || failed) return false; if(payload==null||payload.Length>CacheStreamDecoder.MaxFrameBytes||pending.Count>=maxFrames||payload.Length>maxBytes-pendingBytes){ FailLocked("client_queue_overflow"); return false; } pending.Enqueue(((byte[])payload.Clone(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())); pendingBytes+=payload.Length; return true; } }
  public void Fail(long lease,string reason) { lock(gate) if(lease==generation) FailLocked(reason); }
  /// <summary>
  /// Only the first reason is kept; later Fail calls leave the status unchanged.
  /// </summary>
  void FailLocked(string reason) { if(failed) return; ready=false; failed=true; status=reason; pending.Clear(); pendingBytes=0; }
  /// <summary>
  /// Applies queued frames in order until the queue empties, the session fails, frameBudget frames
  /// are applied or the time budget runs out; the first bad or discontinuous frame fails the
  /// session and stops the pump. A snapshot replaces the ring contents and takes its truncated
  /// flag.
  /// </summary>
  public int Pump(int frameBudget=16,double milliseconds=2) { var clock=System.Diagnostics.Stopwatch.StartNew(); int pumped=0; lock(gate) { while(!failed && pending.Count>0 && pumped<frameBudget && clock.Elapsed.TotalMilliseconds<milliseconds) { var queued=pending.Dequeue(); byte[] payload=queued.bytes; pendingBytes-=payload.Length; CacheFrame frame; try { frame=CacheStreamDecoder.Decode(payload,payload.Length); } catch(Exception ex) when(ex is InvalidDataException || ex is ArgumentException) { FailLocked("invalid_frame"); return pumped; } if(!Accepts(frame)) { FailLocked("delivery_discontinuity"); return pumped; } if(frame.Type==CacheFrameType.Snapshot) { Array.Clear(ring,0,ring.Length); next=count=0; truncated=frame.RetentionTruncated; }
      // When the ring is full, each new row overwrites the oldest and sets truncated. Example:
      // capacity 4 holding sequences 1 to 4, adding 5 overwrites 1 and next wraps to the following
      // slot.
      foreach(var row in frame.Rows) { if(count==ring.Length) truncated=true; else count++; ring[next]=row.WithTerminalReceive(queued.time); next=(next+1)%ring.Length; } cursor=frame.Cursor; gap=frame.SourceGap; first=false; ready=true; status=gap?"source_gap":"delivery_ready"; ++pumped; } }
    return pumped; }
  /// <summary>
  /// The first frame after Begin must be a snapshot, or, when resuming, a resume frame in the
  /// checkpoint's scope starting at its sequence; after that only deltas that continue the current
  /// cursor exactly are accepted, and a changed source-gap flag on a resume or delta counts as a
  /// discontinuity.
  /// </summary>
  bool Accepts(CacheFrame frame){ if(!instrument.Equals(frame.Cursor.Instrument)) return false; if(first) return !resume.HasValue ? frame.Type==CacheFrameType.Snapshot : frame.Type==CacheFrameType.Resume && resume.Value.SameScope(frame.Cursor) && frame.FromSequence==resume.Value.Sequence && gap==frame.SourceGap; return frame.Type==CacheFrameType.Delta && cursor.HasValue && cursor.Value.SameScope(frame.Cursor) && frame.FromSequence==cursor.Value.Sequence && gap==frame.SourceGap; }
  /// <summary>
  /// Returns a copy, oldest first; with afterSequence, it walks back from the newest row while
  /// sequences exceed that value. Example: a ring holding 101 to 105 with afterSequence 103 returns
  /// 104 and 105.
  /// </summary>
  public CacheStoreView Read(ulong? afterSequence=null) { lock(gate) { int first=0; if(afterSequence.HasValue){ first=count; while(first>0 && ring[(next-count+ring.Length+first-1)%ring.Length].Sequence>afterSequence.Value) --first; } var rows=new CacheTrade[count-first]; for(int i=first;i<count;++i) rows[i-first]=ring[(next-count+ring.Length+i)%ring.Length]; return new CacheStoreView{ Instrument=instrument, Cursor=cursor, DeliveryReady=ready, SourceGap=gap, RetentionTruncated=truncated, Status=status, Rows=Array.AsReadOnly(rows) }; } }
}
