/*
 * Runs one private websocket connection. Sends are serialised, and a single background loop reads
 * whole text messages and passes each one through decode and then receive. ConnectAsync starts the
 * read loop once the connection is made. Any end of reading, whether a close frame, an oversized
 * message, a failed callback or an abort, ends in one call to gap. Dispose cancels the shared
 * lifetime token and aborts the socket; StopAndDrainAsync also waits for the read loop to finish.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.TradingAdapters.Native
{
    /// <summary>Reusable native private transport with one logical writer, a continuous reader for all private
    /// traffic, handshake/message limits, graceful drain on stop, and deliberately destructive read-loss cleanup.</summary>
    public sealed class NativePrivateSocket : IDisposable
    {
        private readonly Func<byte[], string> decode;
        private readonly Action<string> receive;
        private readonly Action gap;
        private readonly int maximumBytes;
        private readonly bool explicitTlsHandshake;
        /// <summary>
        /// Set once to 1 by Dispose through Interlocked; ConnectAsync reads it under socketGate
        /// before publishing a promoted socket.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Replaced at most once, inside socketGate, when the explicit TLS path connects; the first
        /// ClientWebSocket is then disposed.
        /// </summary>
        private WebSocket socket = new ClientWebSocket();
        private readonly object socketGate = new();
        private readonly CancellationTokenSource lifetime = new();
        /// <summary>
        /// Allows a single send in flight at a time, because one websocket accepts only one
        /// outstanding send.
        /// </summary>
        private readonly SemaphoreSlim sendGate = new(1, 1);
        private Task receiving = Task.CompletedTask;
        public NativePrivateSocket(Func<byte[], string> decode, Action<string> receive, Action gap,
            int maximumBytes = 1024 * 1024, bool explicitTlsHandshake = false)
        {
            this.decode = decode;
            this.receive = receive;
            this.gap = gap;
            this.maximumBytes = maximumBytes;
            this.explicitTlsHandshake = explicitTlsHandshake;
        }
        public async Task ConnectAsync(Uri uri, CancellationToken token)
        {
            // Either the caller's token or disposal cancels the connection attempt.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            if (explicitTlsHandshake)
            {
                // The socket/close/dispose all lock socketGate: a close racing publication would leak the
                // promoted TLS socket (#70).
                WebSocket promoted = await MonoTlsWebSocket.ConnectAsync(uri, linked.Token).ConfigureAwait(false);
                lock (socketGate)
                {
                    if (Volatile.Read(ref disposed) != 0)
                    {
                        promoted.Dispose();
                        throw new ObjectDisposedException(nameof(NativePrivateSocket));
                    }
                    socket.Dispose();
                    socket = promoted;
                }
            }
            else await ((ClientWebSocket)socket).ConnectAsync(uri, linked.Token).ConfigureAwait(false);
            // The read loop starts only after a successful connect; a connect that fails or is
            // cancelled leaves receiving as an already-completed task.
            receiving = ReceiveAsync();
        }
        public async Task SendAsync(string message, CancellationToken token)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
            // The wait can also be cancelled by disposal, so a queued sender does not block
            // forever after a stop.
            await sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),
                    WebSocketMessageType.Text, true, linked.Token).ConfigureAwait(false);
            }
            finally
            {
                sendGate.Release();
            }
        }
        /// <summary>
        /// The bare catch swallows every exception, so the receiving task always completes without
        /// faulting and can be awaited safely.
        /// </summary>
        private async Task ReceiveAsync()
        {
            try
            {
                var buffer = new byte[8192];
                // A cancellation between messages ends the loop quietly without calling gap; a
                // cancellation or abort during a pending read throws and does call gap.
                while (!lifetime.IsCancellationRequested)
                {
                    using var frame = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token)
                            .ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                            throw new IOException("Private socket closed");
                        // The limit covers the whole assembled message, not each chunk. With the
                        // default of 1,048,576 bytes, a message of exactly that size passes and
                        // one more byte throws.
                        if (frame.Length + result.Count > maximumBytes) throw new IOException("Private frame exceeds limit");
                        frame.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    // Runs on the read loop, so a slow receive handler delays further reads, and
                    // an exception from decode or receive ends the loop through gap.
                    receive(decode(frame.ToArray()));
                }
            }
            catch
            {
                // An exception thrown by gap is swallowed so that the receiving task still
                // completes.
                try { gap(); } catch { }
            }
        }
        public async Task StopAndDrainAsync()
        {
            // Disposing first aborts any pending read, which lets the awaited loop finish
            // promptly.
            Dispose();
            await receiving.ConfigureAwait(false);
        }
        public void Dispose()
        {
            // Only the first call does anything, so Dispose and StopAndDrainAsync can both run
            // without aborting or disposing twice.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lifetime.Cancel();
            lock (socketGate)
            {
                // Done under socketGate so that it cannot interleave with the socket swap in
                // ConnectAsync.
                socket.Abort();
                socket.Dispose();
            }
        }
    }
}
