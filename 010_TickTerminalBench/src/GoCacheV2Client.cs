/*
 * Opens a websocket to the cache service's trade stream and reads whole binary messages on a
 * background task. It decodes each message into a frame and queues it under the epoch of the
 * connection that received it, with snapshots and live deltas in separate queues. The main thread
 * calls Pump, which first raises queued status text and then hands frames to the callback in
 * slices of at most 64 trades, live before history, within a frame count and time budget. Every
 * disconnect bumps connectionEpoch, so frames and statuses from an older socket are dropped when
 * drained. pendingTrades counts trades queued but not yet delivered, and ingress is capped at
 * 65536 of them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Websocket client for the Go Cache v2 binary /ws/trades stream.
    /// Connection and frame reads are asynchronous; the Unity main thread
    /// drains the queued frames through Pump and receives them via the callback.
    /// </summary>
    public sealed class GoCacheV2Client : IDisposable
    {
        /// <summary>
        /// Size of the single reusable read buffer; a longer message arrives over several reads,
        /// which are copied out and merged.
        /// </summary>
        private const int ReceiveBufferBytes = 1024 * 1024;
        /// <summary>
        /// Non-snapshot frames, each tagged with the epoch of the connection that received it so
        /// stale ones can be discarded when drained.
        /// </summary>
        private readonly ConcurrentQueue<(int epoch, GoCacheV2Frame frame)> pending = new ConcurrentQueue<(int, GoCacheV2Frame)>();
        /// <summary>
        /// Status text raised by the receive task; Pump forwards only entries whose epoch still
        /// matches the current connection.
        /// </summary>
        private readonly ConcurrentQueue<(int epoch, string status)> statuses = new ConcurrentQueue<(int, string)>();
        /// <summary>
        /// Epoch for which the capacity observer was last told a stream began; -1 means none yet,
        /// so the first delta after each reconnect starts a new stream.
        /// </summary>
        private int capacityObservedEpoch = -1;
        private readonly Action<GoCacheV2Frame> onFrame;
        private readonly Action<string> onStatus;
        /// <summary>
        /// Injects a frame as if received on the current connection, adding its trades to
        /// pendingTrades first so the decrements in PumpSlice balance the count.
        /// </summary>
        internal void EnqueueBenchmarkFrame(GoCacheV2Frame frame)
        {
            Interlocked.Add(ref pendingTrades, frame.Trades.Count);
            QueueFrame(connectionEpoch, frame);
        }
        private void QueueFrame(int epoch, GoCacheV2Frame frame)
        {
            // Only non-empty deltas from the current connection are reported to the capacity
            // observer, using the exchange time of the frame's last trade.
            if (epoch == connectionEpoch && frame.Type == GoCacheV2FrameType.Delta && frame.Trades.Count > 0)
            {
                if (capacityObservedEpoch != epoch)
                {
                    FeedCapacityObserver.BeginStream(frame.Symbol);
                    capacityObservedEpoch = epoch;
                }
                FeedCapacityObserver.Receive(frame.Symbol, frame.Trades.Count, frame.Trades[frame.Trades.Count - 1].ExchangeTimeMs);
            }
            // Snapshots go to the history queue, which Pump drains only when no live slice is
            // delivered.
            if (frame.Type == GoCacheV2FrameType.Snapshot) history.Enqueue((epoch, frame));
            else pending.Enqueue((epoch, frame));
        }
        /// <summary>
        /// Delivers at most one slice from the live or history queue, and returns false only when
        /// no frame was in progress and the queue was empty. A cursor remembers how far delivery
        /// got into a large frame, so a frame of 150 trades goes out as slices of 64, 64 and 22
        /// over three calls, with only the last flagged IsLastSlice.
        /// </summary>
        private bool PumpSlice(bool historical)
        {
            ConcurrentQueue<(int epoch, GoCacheV2Frame frame)> source = historical ? history : pending;
            Cursor cursor = historical ? historyCursor : liveCursor;
            if (cursor == null)
            {
                if (!source.TryDequeue(out var item)) return false;
                cursor = new Cursor { Epoch = item.epoch, Frame = item.frame };
            }
            // A frame from an older connection is dropped whole and its undelivered trades are
            // subtracted from pendingTrades; this still counts as progress for Pump.
            if (cursor.Epoch != connectionEpoch)
            {
                Interlocked.Add(ref pendingTrades, -(cursor.Frame.Trades.Count - cursor.Next));
                cursor = null;
            }
            else
            {
                int count = Math.Min(64, cursor.Frame.Trades.Count - cursor.Next);
                var slice = new TradeSlice(cursor.Frame.Trades, cursor.Next, count);
                // The slice is a view over the original trade list, not a copy, and it keeps the
                // frame's observed receive time.
                var output = new GoCacheV2Frame(cursor.Frame.Type, cursor.Frame.Symbol, slice) { ObservedReceiveMs = cursor.Frame.ObservedReceiveMs, IsLastSlice = cursor.Next + count == cursor.Frame.Trades.Count };
                cursor.Next += count;
                Interlocked.Add(ref pendingTrades, -count);
                onFrame?.Invoke(output);
                if (cursor.Next == cursor.Frame.Trades.Count) cursor = null;
            }
            // Writing the cursor back keeps a partly delivered frame for the next call.
            if (historical) historyCursor = cursor; else liveCursor = cursor;
            return true;
        }
        /// <summary>
        /// Snapshot frames awaiting delivery, served after live frames.
        /// </summary>
        private readonly ConcurrentQueue<(int epoch, GoCacheV2Frame frame)> history = new ConcurrentQueue<(int, GoCacheV2Frame)>();
        private ClientWebSocket socket;
        private CancellationTokenSource cts;
        /// <summary>
        /// Incremented on every disconnect; work tagged with an older value is ignored.
        /// </summary>
        private int connectionEpoch;
        /// <summary>
        /// Trades queued but not yet handed to onFrame; raised on enqueue and lowered on delivery
        /// or discard.
        /// </summary>
        private int pendingTrades;
        private long receivedTrades;
        private long latestExchangeMs;
        private long latestReceiveMs;
        /// <summary>
        /// Monotonic-clock time of the last binary message; stays 0 until one arrives.
        /// </summary>
        private long latestPacketMono;
        private Cursor liveCursor;
        private Cursor historyCursor;

        public GoCacheV2Client(Action<GoCacheV2Frame> onFrame, Action<string> onStatus)
        {
            this.onFrame = onFrame;
            this.onStatus = onStatus;
        }

        /// <summary>
        /// Exchange time, server receive time and local receive time of the newest trade, read
        /// together under timingGate so all three come from the same frame.
        /// </summary>
        public (long exchange, long app, long local) LatestTiming
        {
            get { lock (timingGate) return (latestExchangeMs, latestServerReceiveMs, latestReceiveMs); }
        }
        /// <summary>
        /// Infinity until a binary message has arrived; after that, seconds since the last one on
        /// the monotonic clock.
        /// </summary>
        public float LastPacketAgeSeconds => Interlocked.Read(ref latestPacketMono) <= 0 ? float.PositiveInfinity : (ExchangeClock.MonotonicMs - Interlocked.Read(ref latestPacketMono)) / 1000f;
        public int PendingTrades => Volatile.Read(ref pendingTrades);
        public long ReceivedTrades => Interlocked.Read(ref receivedTrades);
        public long LatestExchangeMs => Interlocked.Read(ref latestExchangeMs);
        public long LatestReceiveMs => Interlocked.Read(ref latestReceiveMs);
        public long LatestServerReceiveMs => Interlocked.Read(ref latestServerReceiveMs);
        private long latestServerReceiveMs;
        /// <summary>
        /// When set, decoded frames go straight to onFrame from the receive loop instead of being
        /// queued for Pump.
        /// </summary>
        public bool LegacyMainThreadReceive { get; set; }
        /// <summary>
        /// Optional gates checked before each live or history slice; a null gate always accepts.
        /// </summary>
        public Func<bool> CanAcceptLive { get; set; }
        public Func<bool> CanAcceptHistory { get; set; }
        private readonly object timingGate = new object();

        /// <summary>
        /// Raises queued status messages, then delivers queued trades in slices
        /// within a frame count and time budget, live deltas before snapshots.
        /// </summary>
        public void Pump(int maxFrames = 2048, double maxMilliseconds = 2.0)
        {
            while (statuses.TryDequeue(out var status)) if (status.epoch == connectionEpoch) onStatus?.Invoke(status.status);
            var timer = Stopwatch.StartNew();
            int processed = 0;
            while (processed < maxFrames && timer.Elapsed.TotalMilliseconds < maxMilliseconds)
            {
                bool havePending = CanAcceptLive == null || CanAcceptLive();
                // If live slices are refused or none is available, a history slice is tried; the
                // loop ends early only when neither kind can be delivered.
                if (!havePending || !PumpSlice(false)) { if (!(CanAcceptHistory == null || CanAcceptHistory()) || !PumpSlice(true)) break; }
                processed++;
            }
        }

        /// <summary>
        /// Drops any current connection, then connects a new socket and starts the receive loop
        /// with that socket, token and epoch captured, so a later reconnect cannot be mixed up with
        /// this one.
        /// </summary>
        public async Task ConnectAsync(string baseUrl, string symbol, CancellationToken token)
        {
            Disconnect();
            // Trailing slashes are trimmed so the path can be appended directly.
            string normalized = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(normalized)) throw new ArgumentException("Go cache v2 base URL is empty.", nameof(baseUrl));
            var uri = BuildWebSocketUri(normalized, symbol);
            cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            socket = new ClientWebSocket();
            onStatus?.Invoke("GOCACHE V2 CONNECTING " + symbol);
            var connectedSocket = socket; var connectedToken = cts.Token; int epoch = connectionEpoch;
            await connectedSocket.ConnectAsync(uri, connectedToken);
            connectedToken.ThrowIfCancellationRequested();
            // If a disconnect ran during the await, the epoch has moved on and this connection is
            // abandoned without starting a reader.
            if (epoch != Volatile.Read(ref connectionEpoch)) return;
            onStatus?.Invoke("GOCACHE V2 LIVE " + symbol);
            // In legacy mode the loop starts on the calling context without being awaited;
            // otherwise it runs on the thread pool.
            if (LegacyMainThreadReceive) ReceiveLoopAsync(symbol, connectedSocket, connectedToken, epoch);
            else Task.Run(() => ReceiveLoopAsync(symbol, connectedSocket, connectedToken, epoch), connectedToken);
        }

        public bool IsConnected => socket != null && socket.State == WebSocketState.Open;

        public void Disconnect()
        {
            // Bumping the epoch first makes in-flight frames, statuses and cursors stale before
            // the socket is torn down.
            Interlocked.Increment(ref connectionEpoch);
            // Errors from cancel or dispose are ignored, and the finally clears both fields either
            // way.
            try { cts?.Cancel(); socket?.Dispose(); } catch (Exception) {}
            finally { cts?.Dispose(); cts = null; socket = null; }
        }

        public void Dispose() => Disconnect();

        /// <summary>
        /// Reads messages until cancellation or until the socket leaves the Open state. Each
        /// message may span several reads, and every read is copied out of the shared buffer before
        /// the next one.
        /// </summary>
        private async Task ReceiveLoopAsync(string symbol, ClientWebSocket connectedSocket, CancellationToken token, int epoch)
        {
            using (connectedSocket)
            {
                var buffer = new byte[ReceiveBufferBytes];
                var chunks = new List<byte[]>(2);
                int total = 0;
                try
                {
                    while (!token.IsCancellationRequested && connectedSocket.State == WebSocketState.Open)
                    {
                        chunks.Clear();
                        total = 0;
                        WebSocketReceiveResult result;
                        while (true)
                        {
                            result = await connectedSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                            // A close message ends the loop and reports the close under this
                            // connection's epoch.
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                statuses.Enqueue((epoch, "GOCACHE V2 CLOSED " + symbol));
                                return;
                            }
                            var owned = new byte[result.Count];
                            Buffer.BlockCopy(buffer, 0, owned, 0, result.Count);
                            chunks.Add(owned); total += result.Count;
                            // A message over 16 MiB in total is rejected; the outer catch turns
                            // the exception into an error status.
                            if (total > 16 * 1024 * 1024) throw new InvalidOperationException("FRAME_TOO_LARGE");
                            if (result.EndOfMessage) break;
                        }
                        // A non-binary message is still read to its end, then skipped with a
                        // status.
                        if (result.MessageType != WebSocketMessageType.Binary)
                        {
                            statuses.Enqueue((epoch, "GOCACHE V2 NON_BINARY " + symbol));
                            continue;
                        }
                        byte[] packet = MergeChunks(chunks, total);
                        Interlocked.Exchange(ref latestPacketMono, ExchangeClock.MonotonicMs);
                        if (GoCacheV2BinaryDecoder.TryDecode(packet, packet.Length, out var frame, out string error))
                        {
                            // Decoded frames are dropped if this connection has been cancelled or
                            // replaced in the meantime.
                            if (token.IsCancellationRequested || epoch != Volatile.Read(ref connectionEpoch)) return;
                            frame.ObservedReceiveMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            Interlocked.Add(ref receivedTrades, frame.Trades.Count);
                            if (frame.Trades.Count > 0)
                            {
                                lock (timingGate)
                                {
                                    Interlocked.Exchange(ref latestExchangeMs, frame.Trades[frame.Trades.Count - 1].ExchangeTimeMs);
                                    Interlocked.Exchange(ref latestReceiveMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                                    Interlocked.Exchange(ref latestServerReceiveMs, frame.Trades[frame.Trades.Count - 1].ReceiveTimeMs);
                                }
                            }
                            if (LegacyMainThreadReceive) onFrame?.Invoke(frame);
                            else
                            {
                                // If adding this frame would push queued trades over 65536, the
                                // count is restored and the loop ends with an overflow error
                                // status.
                                if (Interlocked.Add(ref pendingTrades, frame.Trades.Count) > 65536) { Interlocked.Add(ref pendingTrades, -frame.Trades.Count); throw new InvalidOperationException("INGRESS_OVERFLOW"); }
                                QueueFrame(epoch, frame);
                            }
                        }
                        else statuses.Enqueue((epoch, "GOCACHE V2 DECODE ERROR " + error));
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception error)
                {
                    // Errors are reported only when the token was not cancelled.
                    if (!token.IsCancellationRequested) statuses.Enqueue((epoch, "GOCACHE V2 ERROR " + error.GetType().Name + " " + error.Message));
                }
            }
        }

        /// <summary>
        /// Progress through one queued frame: its connection epoch and the index of the next
        /// undelivered trade.
        /// </summary>
        private sealed class Cursor
        {
            internal int Epoch;
            internal int Next;
            internal GoCacheV2Frame Frame;
        }
        /// <summary>
        /// Read-only window of Count trades starting at start in the source list, indexed relative
        /// to that start.
        /// </summary>
        private sealed class TradeSlice : IReadOnlyList<GoCacheV2Trade>
        {
            private readonly IReadOnlyList<GoCacheV2Trade> source;
            private readonly int start;
            internal TradeSlice(IReadOnlyList<GoCacheV2Trade> source, int start, int count) { this.source = source; this.start = start; Count = count; }
            public int Count { get; }
            public GoCacheV2Trade this[int index] => source[start + index];
            public IEnumerator<GoCacheV2Trade> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// Returns a lone chunk as is; otherwise copies all chunks in order into one array of total
        /// bytes.
        /// </summary>
        private static byte[] MergeChunks(List<byte[]> chunks, int total)
        {
            if (chunks.Count == 1) return chunks[0];
            var output = new byte[total];
            int offset = 0;
            for (int i = 0; i < chunks.Count; i++) { Buffer.BlockCopy(chunks[i], 0, output, offset, chunks[i].Length); offset += chunks[i].Length; }
            return output;
        }

        /// <summary>
        /// Maps http to ws and https to wss, leaves other prefixes unchanged, and appends the trade
        /// path with the symbol escaped; a null symbol gives an empty value.
        /// </summary>
        private static Uri BuildWebSocketUri(string baseUrl, string symbol)
        {
            string root = baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? "wss://" + baseUrl.Substring("https://".Length)
                : baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? "ws://" + baseUrl.Substring("http://".Length)
                    : baseUrl;
            return new Uri(root + "/ws/trades?symbol=" + Uri.EscapeDataString(symbol ?? string.Empty));
        }
    }
}
