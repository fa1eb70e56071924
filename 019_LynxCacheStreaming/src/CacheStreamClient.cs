/*
 * Connects to the cache service over a WebSocket, checks the server's hello, and sends one
 * subscription for an instrument, either a fresh snapshot or a resume from the session's
 * checkpoint. It then runs a background receive loop that copies each binary message into the
 * CacheStreamSession queue. Each connection gets a lease number from Session.Begin, and every
 * Session call carries that number, so calls from a superseded connection are ignored once the
 * session has moved on. connectionGate serialises connect, disconnect and dispose over the shared
 * socket, token source and lease. Decoding happens only when a caller pumps the session, and any
 * text message after the handshake ends the stream.
 */
using System; using System.Globalization; using System.IO; using System.Runtime.Serialization; using System.Runtime.Serialization.Json; using System.Net.WebSockets; using System.Text; using System.Threading; using System.Threading.Tasks; using Lynx.Trading;

namespace Lynx.Cache.Streaming;

// Client owns the WebSocket. Worker/delivery threads synchronously decode,
// submit, pump and read; the store never performs network I/O or awaits.
public sealed class CacheStreamClient : IDisposable {
  /// <summary>
  /// When enabled is false, ConnectAsync always throws, so no socket is ever opened.
  /// </summary>
  readonly bool enabled; readonly object connectionGate = new();
  /// <summary>
  /// lease holds the generation returned by the latest Begin; socket and lifetime belong to that
  /// connection and are replaced or cleared only under connectionGate.
  /// </summary>
  ClientWebSocket? socket; CancellationTokenSource? lifetime; long lease; bool disposed;
  public CacheStreamSession Session { get; }
  /// <summary>
  /// Set only when requireDurableIds is true and the hello carries a store id of 1 to 128
  /// characters; it is cleared at the start of every connect.
  /// </summary>
  public string? DurableStoreId { get; private set; }
  /// <summary>
  /// Task of the latest connection's receive loop; it stays completed until a handshake succeeds.
  /// </summary>
  public Task Completion { get; private set; } = Task.CompletedTask;

  public CacheStreamClient(CacheStreamSession session, bool enabled = false) {
    Session = session ?? throw new ArgumentNullException(nameof(session)); this.enabled = enabled;
  }

  // Handshake and first subscription complete before the connection is exposed.
  // Frames are then decoded/loaded only by the explicit Pump call.
  public async Task ConnectAsync(Uri baseUri, InstrumentKey key, bool resume,
      CancellationToken token, int maxRows = 8192, bool requireDurableIds = false) {
    if (disposed) throw new ObjectDisposedException(nameof(CacheStreamClient));
    if (!enabled) throw new InvalidOperationException("Cache stream v2 is disabled.");
    if (baseUri == null || !baseUri.IsAbsoluteUri || (baseUri.Scheme != "http" && baseUri.Scheme != "https" && baseUri.Scheme != "ws" && baseUri.Scheme != "wss")) throw new ArgumentException("Expected HTTP(S) or WS(S) cache base URI.", nameof(baseUri));
    if (!key.IsValid || maxRows < 1 || maxRows > CacheStreamDecoder.MaxRows) throw new ArgumentException("Invalid subscription.");
    DurableStoreId = null;
    UriBuilder b = new(baseUri) { Scheme = baseUri.Scheme == "https" || baseUri.Scheme == "wss" ? "wss" : "ws",
      Path = baseUri.AbsolutePath.TrimEnd('/') + "/ws/v2/trades", Query = "", Fragment = "" };
    // -1 makes UriBuilder omit the port, so the default port of the new scheme applies.
    if (baseUri.IsDefaultPort) b.Port = -1;
    long current; CacheCursor? checkpoint;
    ClientWebSocket ws;
    CancellationTokenSource source;
    lock (connectionGate) {
      if (disposed) throw new ObjectDisposedException(nameof(CacheStreamClient));
      // The earlier connection is torn down first; its Fail call still uses the old lease because
      // Begin has not yet started the new generation.
      Disconnect();
      // Begin returns the new generation, which identifies this connection in every later Session
      // call; checkpoint is non-null only when resuming the same instrument with a known cursor.
      current = lease = Session.Begin(key, resume, out checkpoint);
      source = lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
      ws = socket = new ClientWebSocket();
    }
    // The buffer is sized for the largest frame and is reused by the handshake and by every
    // receive in Run.
    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10); byte[] buffer = new byte[CacheStreamDecoder.MaxFrameBytes];
    try {
      using (CancellationTokenSource handshake = CancellationTokenSource.CreateLinkedTokenSource(source.Token)) {
        // Connect, hello and subscribe together must finish within five seconds.
        handshake.CancelAfter(TimeSpan.FromSeconds(5));
        await ws.ConnectAsync(b.Uri, handshake.Token).ConfigureAwait(false);
        (WebSocketMessageType type, int count) = await Receive(ws, buffer, 4096, handshake.Token).ConfigureAwait(false);
        if (type != WebSocketMessageType.Text) throw new InvalidDataException("hello_required");
        Control h = Deserialize<Control>(buffer, count) ?? throw new InvalidDataException("hello_required");
        // Example: a request for 8192 rows needs a hello advertising exactly 8192, since that
        // value may be neither smaller than the request nor larger than the decoder limit; 59 is
        // the smallest frame the decoder accepts, and the capabilities must offer snapshot or
        // resume to match the request.
        if (h.type != "hello" || h.version != 2 || h.maxRows < maxRows || h.maxRows > CacheStreamDecoder.MaxRows ||
            h.maxFrameBytes < 59 || h.maxFrameBytes > CacheStreamDecoder.MaxFrameBytes ||
            h.capabilities == null || Array.IndexOf(h.capabilities, "trades") < 0 || Array.IndexOf(h.capabilities, checkpoint == null ? "snapshot" : "resume") < 0)
          throw new InvalidDataException("unsupported_hello");
        if (requireDurableIds) {
          if (Array.IndexOf(h.capabilities, "durable_observation_ids") < 0 ||
              string.IsNullOrEmpty(h.storeId) || h.storeId!.Length > 128)
            throw new InvalidDataException("durable_observation_ids_required");
        }
        if (requireDurableIds) DurableStoreId = h.storeId;
        // The cursor is left out of the JSON when null, which asks for a snapshot.
        byte[] request = Serialize(new Subscribe {
          version = 2,
          instrument = Identity.Of(key),
          cursor = checkpoint == null ? null : Cursor.Of(checkpoint.Value),
          maxRows = maxRows
        });
        await ws.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, handshake.Token).ConfigureAwait(false);
      }
      lock (connectionGate) {
        // If Disconnect, Dispose or another ConnectAsync ran during the handshake, the lease or
        // socket has changed; this connection is then abandoned, and the catch disposes it without
        // touching the newer generation.
        if (lease != current || !ReferenceEquals(socket, ws)) throw new OperationCanceledException();
        Completion = Run(ws, source.Token, current, buffer);
      }
    } catch { Session.Fail(current, "handshake_failed"); ws.Dispose(); throw; }
  }

  /// <summary>
  /// Exits on Close, on any text message, when Enqueue refuses a frame, or on cancellation; finally
  /// always marks this lease disconnected, but since the session keeps only its first failure
  /// reason, an earlier one such as transport_failed or resync_required survives.
  /// </summary>
  async Task Run(ClientWebSocket ws, CancellationToken token, long current, byte[] buffer) {
    try {
      while (!token.IsCancellationRequested) {
        using CancellationTokenSource heartbeat = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each message must arrive within 60 seconds, or the receive is cancelled and the
        // connection ends as transport_failed.
        heartbeat.CancelAfter(TimeSpan.FromSeconds(60));
        (WebSocketMessageType type,int count) = await Receive(ws, buffer, buffer.Length, heartbeat.Token).ConfigureAwait(false);
        if (type == WebSocketMessageType.Close) { Session.Fail(current, "disconnected"); return; }
        if (type == WebSocketMessageType.Text) {
          if (count > 4096) throw new InvalidDataException("oversized_control");
          Control? c = Deserialize<Control>(buffer, count); if (c == null) throw new InvalidDataException("invalid_control");
          // A version 2 resync_required notice passes its reason into the status; any other
          // control message counts as a protocol error.
          Session.Fail(current, c.version == 2 && c.type == "resync_required" ? "resync_required:" + c.reason : "protocol_error");
          return;
        }
        // The bytes are copied out because the next receive overwrites the shared buffer.
        byte[] payload = new byte[count]; Buffer.BlockCopy(buffer, 0, payload, 0, count);
        // False means the lease is stale, the session has failed, or the queue overflowed.
        if (!Session.Enqueue(current, payload)) return;
      }
    } catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is InvalidDataException ||
        ex is SerializationException || ex is System.Xml.XmlException || ex is ObjectDisposedException || ex is ArgumentException || ex is IOException) { Session.Fail(current, "transport_failed"); }
    finally { Session.Fail(current, "disconnected"); ws.Dispose(); }
  }

  /// <summary>
  /// Collects fragments until EndOfMessage and fails if the message type changes between fragments;
  /// a Close frame is returned with count 0.
  /// </summary>
  static async Task<(WebSocketMessageType type,int count)> Receive(ClientWebSocket ws, byte[] buffer, int limit, CancellationToken token) {
    int count = 0; WebSocketMessageType? type = null;
    while (true) {
      // Example: with limit 4096, a 4096-byte message that ends on that read returns normally, but
      // a further fragment reaches this check and throws.
      if (count == limit) throw new InvalidDataException("frame_budget_exceeded");
      WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, limit - count), token).ConfigureAwait(false);
      if (r.MessageType == WebSocketMessageType.Close) return (r.MessageType, 0);
      if (type != null && type != r.MessageType) throw new InvalidDataException("mixed_fragments");
      type = r.MessageType; count += r.Count; if (r.EndOfMessage) return (r.MessageType, count);
    }
  }

  /// <summary>
  /// Fails the current lease, cancels the receive loop and aborts the socket; with nothing
  /// connected it only repeats the Fail on the current lease.
  /// </summary>
  public void Disconnect() { lock (connectionGate) { Session.Fail(lease, "disconnected"); lifetime?.Cancel(); socket?.Abort(); socket?.Dispose(); lifetime?.Dispose(); lifetime = null; socket = null; } }
  public void Dispose() { lock (connectionGate) { if (disposed) return; Disconnect(); disposed = true; } }

  [DataContract] sealed class Control { [DataMember] public string? type, reason, storeId; [DataMember] public int version, maxRows, maxFrameBytes; [DataMember] public string[]? capabilities; }
  [DataContract] sealed class Identity { [DataMember] public string? exchange, market, symbol; [DataMember] public int environment; internal static Identity Of(InstrumentKey key)
    => new() { exchange = key.Venue.Exchange, environment = (int)key.Venue.Environment, market = key.MarketType, symbol = key.Symbol }; }
  [DataContract] sealed class Cursor { [DataMember] public string? instance, revision, seq; [DataMember] public Identity? instrument;
    /// <summary>
    /// Revision and sequence are sent as invariant-culture decimal strings rather than JSON
    /// numbers.
    /// </summary>
    internal static Cursor Of(CacheCursor c) => new() { instance = c.Instance, instrument = Identity.Of(c.Instrument), revision = c.Revision.ToString(CultureInfo.InvariantCulture), seq = c.Sequence.ToString(CultureInfo.InvariantCulture) }; }
  [DataContract] sealed class Subscribe { [DataMember] public int version; [DataMember] public Identity? instrument; [DataMember(EmitDefaultValue = false)] public Cursor? cursor; [DataMember] public int maxRows; }
  static byte[] Serialize<T>(T value) { using MemoryStream s = new(); new DataContractJsonSerializer(typeof(T)).WriteObject(s, value!); return s.ToArray(); }
  static T? Deserialize<T>(byte[] bytes, int count) where T : class { using MemoryStream s = new(bytes, 0, count, false); return (T?)new DataContractJsonSerializer(typeof(T)).ReadObject(s); }
}
