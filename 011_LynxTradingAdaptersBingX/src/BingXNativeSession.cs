/*
 * Keeps one private account stream open. ConnectAsync fetches a listen key with POST, opens the
 * socket with it, then starts two loops: one renews the key with PUT every 30 minutes and one
 * checks liveness every 15 seconds. Frames pass through Receive, which answers pings, treats key
 * expiry as a gap and forwards everything else through JsonReceived. Every failure path ends in
 * Gap, which runs once, cancels the shared lifetime token that stops the loops, disposes the
 * socket and raises GapDetected. A session connects only once, so reconnecting needs a new
 * instance.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Net.Http; using System.Net.Http.Headers; using System.Text; using System.Threading; using System.Threading.Tasks; using Lynx.Trading.Contracts; using Lynx.TradingAdapters.Native;
namespace Lynx.TradingAdapters.BingX
{
    public sealed class BingXNativeSession : IDisposable
    {
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly HttpClient http; private readonly string key; private readonly Uri origin; private readonly string privateEndpoint;
        private readonly NativeQuotaScheduler limiter; private readonly string uidQuota; private readonly NativeStreamLiveness liveness;
        private readonly NativePrivateSocket socket; private string listenKey; private int gapped; private int connectStarted;
        private Task renewing = Task.CompletedTask, monitoring = Task.CompletedTask, pong = Task.CompletedTask; private bool ready;
        /// <summary>
        /// True only after a successful connect and before any gap or disposal, and only while the
        /// liveness tracker still reports the stream alive.
        /// </summary>
        public bool IsReady { get { return ready && !lifetime.IsCancellationRequested && Volatile.Read(ref gapped) == 0 && liveness.Alive; } }
        public event Action<string> JsonReceived;
        public event Action GapDetected;
        public BingXNativeSession(HttpClient http, string key, bool demo, string accountId, NativeQuotaScheduler limiter, IExecutionClock clock)
        {
            this.http = http; this.key = key; this.limiter = limiter;
            liveness = new NativeStreamLiveness(clock, 60000);
            origin = BingXNativeHttp.VenueOrigin(demo);
            // LYNX_BINGX_WS_URL points the private stream at another address, e.g. a stand-in on
            // this machine.
            privateEndpoint = Environment.GetEnvironmentVariable("LYNX_BINGX_WS_URL");
            if (string.IsNullOrWhiteSpace(privateEndpoint)) privateEndpoint = demo ? "wss://vst-open-api-ws.bingx.com/swap-market" : "wss://open-api-swap.bingx.com/swap-market";
            // Listen key requests draw on both an IP-wide quota and one keyed by accountId.
            uidQuota = "bingx:" + accountId + ":listenKey"; limiter.Define("bingx:ip:listenKey", 2, 1000); limiter.Define(uidQuota, 2, 1000);
            socket = new NativePrivateSocket(bytes => BingXPrivateFrame.Decode(bytes, 1048576), Receive, Gap, 1048576, demo);
        }
        public async Task ConnectAsync(CancellationToken token)
        {
            // The exchange makes a second call throw even when two calls race, so connect work
            // runs at most once per instance.
            if (Interlocked.Exchange(ref connectStarted, 1) != 0) throw new InvalidOperationException("Reconnect requires a fresh session generation");
            // The key request and socket connect end when the caller cancels, the session is
            // disposed or 15 seconds pass; the background loops use lifetime instead.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token)) { deadline.CancelAfter(15000);
            // Any failure here, including the 15-second timeout, marks a gap, so GapDetected fires
            // before the exception is rethrown.
            try
            {
                var tokenXml = NativeJson.Parse(await ListenKeyAsync(HttpMethod.Post, deadline.Token).ConfigureAwait(false));
                // The key is read from a data element when present, otherwise from the root.
                var data = tokenXml.Element("data") ?? tokenXml; listenKey = NativeJson.Text(data, "listenKey");
                if (string.IsNullOrEmpty(listenKey)) throw new FormatException("Missing listen key");
                await socket.ConnectAsync(new Uri(privateEndpoint + "?listenKey=" + Uri.EscapeDataString(listenKey)), deadline.Token).ConfigureAwait(false);
                // Liveness starts before ready is set, and the loops start only once the socket is
                // open.
                liveness.Connected(); ready = true; renewing = RenewAsync(); monitoring = MonitorAsync();
            }
            catch { Gap(); socket.Dispose(); throw; }
            }
        }
        private async Task<string> ListenKeyAsync(HttpMethod method, CancellationToken token)
        {
            await limiter.AcquireAsync(new[]{"bingx:ip:listenKey", uidQuota}, 20, token).ConfigureAwait(false);
            // The first POST runs before any key is known and sends no query; renewals send the
            // current key.
            string query = string.IsNullOrEmpty(listenKey) ? "" : "?listenKey=" + Uri.EscapeDataString(listenKey);
            // Key requests carry only the API key header, not a signature; a non-success status
            // throws HttpRequestException, which ConnectAsync or RenewAsync turns into a gap.
            using (var request = new HttpRequestMessage(method, origin.GetLeftPart(UriPartial.Authority) + "/openApi/user/auth/userDataStream" + query)) { request.Headers.Add("X-BX-APIKEY", key); using (var response = await NativeHttpResponse.SendAsync(http, request, token, 4000000).ConfigureAwait(false)) { response.EnsureSuccessStatusCode(); return await response.Content.ReadAsStringAsync().ConfigureAwait(false); } }
        }
        private void Receive(string json)
        {
            // Every frame, pings included, counts as traffic for liveness.
            liveness.Received();
            // The pong is not awaited here; if the previous reply is still pending when a new ping
            // arrives, the stream is treated as broken rather than queuing replies.
            if (BingXPrivateFrame.IsPing(json)) { if (!pong.IsCompleted) { Gap(); return; } pong = PongAsync(); return; }
            // Each non-ping frame is parsed, and an expiry event ends the session without being
            // forwarded.
            if (NativeJson.Text(NativeJson.Parse(json), "e") == "listenKeyExpired") { Gap(); return; }
            // Copying the delegate keeps a concurrent unsubscribe from clearing it between the
            // check and the call.
            var handler = JsonReceived; if (handler != null) handler(json);
        }
        private async Task PongAsync() { try { await socket.SendAsync("Pong", lifetime.Token).ConfigureAwait(false); } catch { Gap(); } }
        private async Task MonitorAsync() // BingX receive deadline is 60 seconds; liveness is independent from REST.
        {
            // A dead stream throws into the catch; cancelling lifetime also ends the delay with an
            // exception, so Dispose too leads here to Gap.
            try { while (!lifetime.IsCancellationRequested) { await Task.Delay(15000, lifetime.Token).ConfigureAwait(false); if (!liveness.Alive) throw new InvalidOperationException("Private stream receive deadline"); } }
            catch { Gap(); }
        }
        private async Task RenewAsync()
        {
            // A reply whose code is present and nonzero fails the renewal, while a reply with no
            // code counts as success.
            try { while (!lifetime.IsCancellationRequested) { await Task.Delay(TimeSpan.FromMinutes(30), lifetime.Token).ConfigureAwait(false); var renewed = NativeJson.Parse(await ListenKeyAsync(HttpMethod.Put, lifetime.Token).ConfigureAwait(false)); if (renewed.Element("code") != null && NativeJson.Integer(renewed, "code") != 0L) throw new InvalidOperationException("Listen key renewal rejected"); } }
            catch { Gap(); }
        }
        /// <summary>
        /// The Interlocked flag lets only the first caller through, so concurrent failures raise
        /// GapDetected once, and ready is cleared before the event so handlers see IsReady false.
        /// </summary>
        private void Gap() { if (Interlocked.Exchange(ref gapped, 1) != 0) return; ready = false; liveness.Disconnected(); lifetime.Cancel(); socket.Dispose(); var handler = GapDetected; if (handler != null) handler(); }
        /// <summary>
        /// Each background task catches its own exceptions, so this wait only lets them finish.
        /// </summary>
        public async Task StopAndDrainAsync() { Dispose(); await socket.StopAndDrainAsync().ConfigureAwait(false); await Task.WhenAll(renewing, monitoring, pong).ConfigureAwait(false); }
        /// <summary>
        /// Dispose does not set the gap flag itself.
        /// </summary>
        public void Dispose() { ready = false; liveness.Disconnected(); lifetime.Cancel(); socket.Dispose(); }
    }
    public static class BingXNativeSigning
    {
        /// <summary>
        /// Keys are sorted ordinally, and an HMAC-SHA256 signature over the unescaped pairs is
        /// appended as lowercase hex after the escaped query. For example, timestamp "1" and
        /// recvWindow "5000" sign the text "recvWindow=5000&amp;timestamp=1".
        /// </summary>
        public static string Query(IDictionary<string, string> parameters, string secret)
        {
            if (parameters == null || string.IsNullOrEmpty(secret)) throw new ArgumentException("Signing inputs required");
            var ordered = new SortedDictionary<string, string>(parameters, StringComparer.Ordinal);
            if (ordered.ContainsKey("signature")) throw new ArgumentException("Already signed");
            // Refusing separators and line breaks in keys and values keeps each signed pair
            // unambiguous, so the unescaped signed text and the escaped sent query describe the
            // same pairs.
            if (ordered.Any(p => p.Key == null || p.Key.Length == 0 || p.Value == null || p.Key.IndexOfAny(new[] {'&', '=', '?', '#', '\r', '\n'}) >= 0 || p.Value.IndexOfAny(new[] {'&', '=', '?', '#', '\r', '\n'}) >= 0)) throw new ArgumentException("Invalid native parameter");
            var unsigned = string.Join("&", ordered.Select(p => p.Key + "=" + p.Value));
            using (var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            { var signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(unsigned))).Replace("-", "").ToLowerInvariant();
              return string.Join("&", ordered.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))) + "&signature=" + signature; }
        }
        /// <summary>
        /// Uses invariant culture with up to 28 decimals and no exponent or trailing zeros, so
        /// 1.2500m gives "1.25" and 100m gives "100".
        /// </summary>
        public static string Number(decimal value) { return value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rejects null, empty or over-40-character ids and lowercases the rest, so "AbC" becomes
        /// "abc".
        /// </summary>
        public static string ClientId(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 40) throw new ArgumentException("BingX client ID must contain 1–40 characters");
            return value.ToLowerInvariant();
        }
    }
}
