/*
 * Runs one private WebSocket session. ConnectAsync opens the stream, authenticates, subscribes to
 * the order, execution, position and wallet topics, then starts a ping loop. Handshake replies
 * arrive through Receive, which completes the authenticated and subscribed tasks that ConnectAsync
 * awaits; every other message goes to JsonReceived. Any failure funnels into Gap, which tears the
 * session down once and raises GapDetected. A session connects only once, so recovery needs a new
 * instance.
 */
using System;
using System.Globalization;
using Lynx.TradingAdapters.Native;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;

namespace Lynx.TradingAdapters.Bybit
{
    public sealed class BybitNativeSession : IDisposable
    {
        private readonly NativePrivateSocket socket; private readonly string key,secret; private readonly Func<long> serverTimestamp;
        private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        private readonly TaskCompletionSource<bool> authenticated=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),subscribed=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly NativeStreamLiveness liveness;
        /// <summary>
        /// IsReady also requires liveness.Alive, so it can turn false between heartbeat checks
        /// without Gap having run.
        /// </summary>
        private bool ready; private int gapped,connectStarted; public bool IsReady { get { return ready && liveness.Alive; } }
        public event Action<string> JsonReceived; public event Action GapDetected; private Task heartbeat=Task.CompletedTask;
        public BybitNativeSession(string key,string secret,Func<long> serverTimestamp,IExecutionClock clock)
        {
            this.key=key;this.secret=secret;this.serverTimestamp=serverTimestamp;
            liveness=new NativeStreamLiveness(clock,60000L);
            // The decoder throws on invalid UTF-8 instead of substituting characters.
            socket=new NativePrivateSocket(b=>new UTF8Encoding(false,true).GetString(b),Receive,Gap,1048576,false);
        }
        public async Task ConnectAsync(bool testnet,CancellationToken token)
        {
            // The flag stays set even if the connect later fails, so a second call always throws.
            if(Interlocked.Exchange(ref connectStarted,1)!=0) throw new InvalidOperationException("Reconnect requires a fresh session generation");
            using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(token,lifetime.Token)) {
            // One 15 second budget covers connect, auth and subscribe together; caller
            // cancellation or session disposal also ends it.
            deadline.CancelAfter(15000);
            try {
            // LYNX_BYBIT_WS_URL points the private stream at another address, e.g. a stand-in on this machine.
            string configured=Environment.GetEnvironmentVariable("LYNX_BYBIT_WS_URL");
            await socket.ConnectAsync(new Uri(!string.IsNullOrWhiteSpace(configured)?configured:testnet?"wss://stream-testnet.bybit.com/v5/private":"wss://stream.bybit.com/v5/private"),deadline.Token).ConfigureAwait(false);
            // The auth signature is lowercase hex HMAC-SHA256 of "GET/realtime" plus an expiry 10
            // seconds past the server clock, e.g. server time 1000 gives "GET/realtime11000".
            long expires=serverTimestamp()+10000; string digest;
            using(var signature=new HMACSHA256(Encoding.UTF8.GetBytes(secret))) digest=BitConverter.ToString(signature.ComputeHash(Encoding.UTF8.GetBytes("GET/realtime"+expires.ToString(CultureInfo.InvariantCulture)))).Replace("-","").ToLowerInvariant();
            await socket.SendAsync("{\"op\":\"auth\",\"args\":["+NativeJson.Quote(key)+","+expires+","+NativeJson.Quote(digest)+"]}",deadline.Token).ConfigureAwait(false);
            // Subscribe is sent only after the auth acknowledgement, because Receive completes
            // each handshake task separately.
            await AwaitAsync(authenticated.Task,deadline.Token).ConfigureAwait(false);
            await socket.SendAsync("{\"op\":\"subscribe\",\"args\":[\"order\",\"execution\",\"position\",\"wallet\"]}",deadline.Token).ConfigureAwait(false);
            await AwaitAsync(subscribed.Task,deadline.Token).ConfigureAwait(false);
            liveness.Connected();
            // Ready is set, and the heartbeat started, only after both acknowledgements.
            ready=true;heartbeat=HeartbeatAsync();
            }catch{Gap();socket.Dispose();throw;}
            }
        }
        static async Task AwaitAsync(Task task,CancellationToken token)
        {
            var cancelled=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using(token.Register(()=>cancelled.TrySetCanceled())) {
            // WhenAny yields whichever task finished first; awaiting that task rethrows the
            // handshake's fault or the cancellation.
            await await Task.WhenAny(task,cancelled.Task).ConfigureAwait(false); }
        }
        private void Receive(string json)
        {
            liveness.Received();var root=NativeJson.Parse(json); string op=NativeJson.Text(root,"op");
            // Handshake replies are consumed here and never reach JsonReceived; only the text
            // "true" in success counts as acceptance.
            if(op=="auth"||op=="subscribe"){var task=op=="auth"?authenticated:subscribed;if(NativeJson.Text(root,"success")=="true")task.TrySetResult(true);else task.TrySetException(new InvalidOperationException("Private stream handshake rejected"));return;}
            if(JsonReceived!=null) JsonReceived(json);
        }
        private async Task HeartbeatAsync()
        {
            // Every 20 seconds the loop checks liveness and sends a ping. Any exception, including
            // cancellation of lifetime during a stop, ends in Gap.
            try {while(!lifetime.IsCancellationRequested) { await Task.Delay(20000,lifetime.Token).ConfigureAwait(false); if(!liveness.Alive) throw new InvalidOperationException("Private stream receive deadline"); await socket.SendAsync("{\"op\":\"ping\"}",lifetime.Token).ConfigureAwait(false); }}
            catch { Gap(); }
        }
        /// <summary>
        /// The gapped flag makes teardown run only once. Faulting both handshake tasks makes a
        /// pending ConnectAsync fail at once rather than wait out its deadline.
        /// </summary>
        private void Gap() { if(Interlocked.Exchange(ref gapped,1)!=0) return; ready=false; liveness.Disconnected(); lifetime.Cancel();socket.Dispose(); authenticated.TrySetException(new InvalidOperationException("Private stream gap"));subscribed.TrySetException(new InvalidOperationException("Private stream gap")); if(GapDetected!=null) GapDetected(); }
        /// <summary>
        /// Dispose cancels lifetime first so the heartbeat loop exits; its catch absorbs the
        /// cancellation, so awaiting it does not throw.
        /// </summary>
        public async Task StopAndDrainAsync() { Dispose(); await socket.StopAndDrainAsync().ConfigureAwait(false); await heartbeat.ConfigureAwait(false); }
        public void Dispose() { ready=false; liveness.Disconnected(); lifetime.Cancel();socket.Dispose(); }
    }

}
