/*
 * Builds and sends HTTPS requests to /v5/ REST paths under one fixed origin. GetPublicAsync sends
 * unsigned GETs. SendAsync adds the key, timestamp, receive-window and signature headers, using
 * BybitNativeSigning. Both pass the request to NativeHttpResponse.SendAsync and return its
 * response.
 */
using System;
using System.Globalization;
using Lynx.TradingAdapters.Native;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.TradingAdapters.Bybit
{
    public sealed class BybitNativeHttp
    {
        private readonly HttpClient http; private readonly Uri origin; private readonly string key,secret; public Uri Origin { get { return origin; } }
        /// <summary>
        /// The URL joins only the origin's scheme, host and port with the path, so the path checks
        /// keep query text and parent segments out of the address.
        /// </summary>
        public async Task<HttpResponseMessage> GetPublicAsync(string path,string query,CancellationToken token)
        { if(string.IsNullOrEmpty(path)||!path.StartsWith("/v5/",StringComparison.Ordinal)||path.Contains("?")||path.Contains("..")) throw new ArgumentException("Invalid public endpoint"); using(var request=new HttpRequestMessage(HttpMethod.Get,origin.GetLeftPart(UriPartial.Authority)+path+(string.IsNullOrEmpty(query)?"":"?"+query))) return await NativeHttpResponse.SendAsync(http,request,token,4000000).ConfigureAwait(false); }
        /// <summary>
        /// The origin must be a bare HTTPS root with no path, query or user info. Key and secret
        /// are not checked here, but Sign throws later if either is empty.
        /// </summary>
        public BybitNativeHttp(HttpClient http,Uri origin,string key,string secret)
        { this.http=http??throw new ArgumentNullException("http"); if(origin==null||origin.Scheme!=Uri.UriSchemeHttps||origin.AbsolutePath!="/"||!string.IsNullOrEmpty(origin.Query)||!string.IsNullOrEmpty(origin.UserInfo)) throw new ArgumentException("HTTPS origin required"); this.origin=origin; this.key=key; this.secret=secret; }
        /// <summary>
        /// The exchange's REST origin for the environment; LYNX_BYBIT_API_URL points it at another
        /// origin, e.g. a stand-in on this machine.
        /// </summary>
        public static Uri VenueOrigin(bool testnet) { string configured=Environment.GetEnvironmentVariable("LYNX_BYBIT_API_URL"); return new Uri(string.IsNullOrWhiteSpace(configured)?(testnet?"https://api-testnet.bybit.com":"https://api.bybit.com"):configured); }
        public static bool IsVenueOrigin(Uri origin,bool testnet) { Uri venue=VenueOrigin(testnet); return origin.Host==venue.Host&&origin.Port==venue.Port; }
        public async Task<HttpResponseMessage> SendAsync(HttpMethod method,string path,string exactPayload,long verifiedTimestampMs,CancellationToken token,Action beforeDispatch=null)
        {
            if(method==null||string.IsNullOrEmpty(path)||!path.StartsWith("/v5/",StringComparison.Ordinal)||path.Contains("?")||path.Contains("#")||path.Contains("..")) throw new ArgumentException("Invalid native endpoint");
            // For GET the exact payload becomes the query string; other methods send it as the
            // JSON body. The same string is signed either way, e.g. GET with "category=linear"
            // goes to path?category=linear and signs that text.
            string body=exactPayload??"", query=origin.GetLeftPart(UriPartial.Authority)+path+(method==HttpMethod.Get&&body.Length>0?"?"+body:"");
            using(var request=new HttpRequestMessage(method,query)) {
                // The window header must stay 5000 to match Sign's default, because the window
                // value is part of the signed text.
                request.Headers.Add("X-BAPI-API-KEY",key); request.Headers.Add("X-BAPI-TIMESTAMP",verifiedTimestampMs.ToString(System.Globalization.CultureInfo.InvariantCulture)); request.Headers.Add("X-BAPI-RECV-WINDOW","5000"); request.Headers.Add("X-BAPI-SIGN",BybitNativeSigning.Sign(verifiedTimestampMs,key,secret,body));
                if(method!=HttpMethod.Get) request.Content=new StringContent(body,Encoding.UTF8,"application/json");
                // Cancellation is checked on both sides of beforeDispatch, so the callback never
                // runs after a cancel, and a cancel raised during it stops the send.
                token.ThrowIfCancellationRequested();
                if(beforeDispatch!=null) beforeDispatch();
                token.ThrowIfCancellationRequested();
                return await NativeHttpResponse.SendAsync(http,request,token,4000000).ConfigureAwait(false);
            }
        }
    }

}
