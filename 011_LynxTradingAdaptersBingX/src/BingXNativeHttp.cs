/*
 * Sends HTTP requests to one fixed HTTPS origin. Public GETs go out with an escaped, unsigned
 * query string. SendAsync copies the caller's parameters, adds the timestamp and recvWindow it
 * owns, signs the whole query through BingXNativeSigning.Query and adds the API key header. Both
 * paths then hand the request to NativeHttpResponse.SendAsync.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Net.Http; using System.Net.Http.Headers; using System.Text; using System.Threading; using System.Threading.Tasks; using Lynx.Trading.Contracts; using Lynx.TradingAdapters.Native;
namespace Lynx.TradingAdapters.BingX
{
    public sealed class BingXNativeHttp
    {
        private readonly HttpClient http;
        private readonly Uri origin;
        private readonly string key;
        private readonly string secret;
        public Uri Origin { get { return origin; } }
        public BingXNativeHttp(HttpClient http, Uri origin, string key, string secret)
        {
            this.http = http ?? throw new ArgumentNullException("http");
            // Only the scheme, host and port of origin are used later, so any path, query or user
            // info is refused rather than silently dropped; key and secret are not checked here,
            // and an empty secret fails only when Query signs.
            if (origin == null || origin.Scheme != "https" || origin.AbsolutePath != "/" || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.UserInfo)) throw new ArgumentException("HTTPS origin required");
            this.origin = origin; this.key = key; this.secret = secret;
        }
        /// <summary>
        /// The exchange's REST origin for the live or VST demo venue; LYNX_BINGX_API_URL points it
        /// at another origin, e.g. a stand-in on this machine.
        /// </summary>
        public static Uri VenueOrigin(bool demo) { string configured = Environment.GetEnvironmentVariable("LYNX_BINGX_API_URL"); return new Uri(string.IsNullOrWhiteSpace(configured) ? (demo ? "https://open-api-vst.bingx.com" : "https://open-api.bingx.com") : configured); }
        public static bool IsVenueOrigin(Uri origin, bool demo) { Uri venue = VenueOrigin(demo); return origin.Host == venue.Host && origin.Port == venue.Port; }
        public async Task<HttpResponseMessage> GetPublicAsync(string path, IDictionary<string,string> parameters, CancellationToken token)
        {
            // Paths must sit under /openApi/ and carry no query or parent segment, because
            // parameters are appended separately; a null dictionary sends no query.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/openApi/", StringComparison.Ordinal) || path.Contains("?") || path.Contains("..")) throw new ArgumentException("Invalid public endpoint");
            var q = parameters == null ? "" : string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            using (var request = new HttpRequestMessage(HttpMethod.Get, origin.GetLeftPart(UriPartial.Authority) + path + (q.Length == 0 ? "" : "?" + q))) return await NativeHttpResponse.SendAsync(http, request, token, 4000000).ConfigureAwait(false);
        }
        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, IDictionary<string,string> parameters, long verifiedTimestampMs, CancellationToken token, Action beforeDispatch = null)
        {
            if (method == null || string.IsNullOrEmpty(path) || !path.StartsWith("/openApi/", StringComparison.Ordinal) || path.Contains("?") || path.Contains("#") || path.Contains("..")) throw new ArgumentException("Invalid native endpoint");
            if (verifiedTimestampMs <= 0) throw new ArgumentOutOfRangeException("verifiedTimestampMs");
            // Copying leaves the caller's dictionary unchanged when the clock fields are added.
            var request = parameters == null ? new Dictionary<string,string>() : new Dictionary<string,string>(parameters);
            if (request.ContainsKey("timestamp") || request.ContainsKey("recvWindow")) throw new ArgumentException("Session owns signature clock fields");
            request.Add("timestamp", verifiedTimestampMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
            request.Add("recvWindow", "5000");
            var signed = BingXNativeSigning.Query(request, secret);
            using (var message = new HttpRequestMessage(method, origin.GetLeftPart(UriPartial.Authority) + path + "?" + signed))
            {
                message.Headers.Add("X-BX-APIKEY", key);
                // beforeDispatch runs after signing and just before sending, between two
                // cancellation checks, so a cancel raised during it still stops the send; an
                // exception it throws also prevents the send.
                token.ThrowIfCancellationRequested();
                if (beforeDispatch != null) beforeDispatch();
                token.ThrowIfCancellationRequested();
                return await NativeHttpResponse.SendAsync(http, message, token, 4000000).ConfigureAwait(false);
            }
        }
    }
}
