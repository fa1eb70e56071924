/*
 * Sends one signed limit-order create request to the exchange's v5 order endpoint and turns every
 * outcome into an A02Receipt instead of throwing. CreateOrderAsync first asks the
 * A02ExecutionAuthority whether the request's scope may be sent, and if not it returns a
 * HardDisabled receipt without touching the network. Otherwise SendOnceAsync posts the body
 * exactly once and reads at most 4096 response bytes within two seconds. It then classifies the
 * result as Accepted, Rejected or Unknown. Unknown receipts are marked query-only, so callers
 * reconcile by reading state rather than resending.
 */
using System;

using System.IO;

using System.Net;

using System.Net.Http;

using System.Runtime.CompilerServices;

using System.Text;

using System.Threading;

using System.Threading.Tasks;

using UnityEngine;



namespace Lynx.TradingV2

{

    /// <summary>
    /// Immutable signed request. ExactBody is copied from Terms.Payload once at construction, so
    /// the posted body is that single string even though Payload is rebuilt on every access.
    /// </summary>
    public sealed class A02CreateRequest

    {

        public readonly PreparedTerms Terms;

        public readonly string ExactBody;

        public readonly long TimestampMs;

        public readonly string ApiKey, Signature;

        /// <summary>
        /// Sent as the receive-window header. A02Facts.Timestamp uses the same 5000 ms bound when
        /// it picks TimestampMs.
        /// </summary>
        public const int ReceiveWindowMs = 5000;

        /// <summary>
        /// Only the testnet scope goes to the testnet host. Every other environment value, which
        /// A02Scope limits to mainnet, goes to the live host.
        /// </summary>
        public string OriginalEndpoint => BaseUrl(Terms.Capture.Scope.Environment) + "/v5/order/create";

        /// <summary>
        /// The LYNX_BYBIT_API_URL environment variable, when set, points both hosts at another
        /// address, such as a local stand-in of the exchange.
        /// </summary>
        internal static string BaseUrl(string environment) { string configured = Environment.GetEnvironmentVariable("LYNX_BYBIT_API_URL"); return (string.IsNullOrWhiteSpace(configured) ? (environment == "testnet" ? "https://api-testnet.bybit.com" : "https://api.bybit.com") : configured).TrimEnd('/'); }

        public A02CreateRequest(PreparedTerms terms, long timestamp, string apiKey, string signature)

        { if (terms == null || timestamp <= 0 || string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(signature)) throw new ArgumentException("Signed original request required"); Terms = terms; ExactBody = terms.Payload; TimestampMs = timestamp; ApiKey = apiKey; Signature = signature;

        }

    }



    public sealed class A02CreateTransport : IDisposable

    {

        readonly A02ExecutionAuthority authority;

        readonly HttpClient http;

        /// <summary>
        /// True for the parameterless constructor, which leaves authority null, and whenever the
        /// authority is not ControlledLive.
        /// </summary>
        public bool FinancialCreateHardDisabled => authority == null || !authority.ControlledLive;

        public A02CreateTransport() { }

        /// <summary>
        /// Redirects are off, so a 3xx answer comes back as a non-OK status and is classified
        /// Rejected instead of being followed to another host.
        /// </summary>
        public A02CreateTransport(A02ExecutionAuthority session) : this(session, new HttpClientHandler { AllowAutoRedirect = false }) { }

        /// <summary>
        /// The 5 second client timeout covers sending and receiving headers; reading the body has
        /// its own 2 second limit in SendOnceAsync.
        /// </summary>
        A02CreateTransport(A02ExecutionAuthority session, HttpMessageHandler handler)

        { authority = session ?? throw new ArgumentNullException("session"); http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) }; }

        /// <summary>
        /// A null request throws. A scope the authority refuses yields a HardDisabled receipt that
        /// carries the native client id, and nothing is sent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public Task<A02Receipt> CreateOrderAsync(A02CreateRequest request, CancellationToken cancellation)

        { if (request == null) throw new ArgumentNullException("request"); if (authority == null || !authority.CanSend(request.Terms.Capture.Scope)) return Task.FromResult(new A02Receipt(A02ReceiptKind.HardDisabled, request.Terms.NativeClientId, "", "financial_create=HARD_DISABLED; controlled live OFF / original authority unavailable")); return SendOnceAsync(request, cancellation);

        }

        async Task<A02Receipt> SendOnceAsync(A02CreateRequest request, CancellationToken cancellation)

        {

            // The native client id is also the orderLinkId in the body, and the response must echo
            // it back before a receipt counts as Accepted.
            string id = request.Terms.NativeClientId;

            using HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, request.OriginalEndpoint);

            message.Headers.TryAddWithoutValidation("X-BAPI-API-KEY", request.ApiKey);

            message.Headers.TryAddWithoutValidation("X-BAPI-TIMESTAMP", request.TimestampMs.ToString());

            message.Headers.TryAddWithoutValidation("X-BAPI-RECV-WINDOW", A02CreateRequest.ReceiveWindowMs.ToString());

            message.Headers.TryAddWithoutValidation("X-BAPI-SIGN", request.Signature);

            message.Content = new StringContent(request.ExactBody, Encoding.UTF8, "application/json");

            HttpResponseMessage response;

            // One attempt with no retry. Failures before any response become Unknown, because the
            // exchange may already have received the order.
            try { response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false); }

            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return Unknown(id, "outcome unavailable before durable send marker"); }

            catch (OperationCanceledException) { return Unknown(id, "5s client timeout before response headers"); }

            catch (HttpRequestException ex) { return Unknown(id, ex.Message ?? "no response"); }

            try

            {

                Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);

                using MemoryStream bounded = new MemoryStream();

                // The body is read in 512-byte chunks into a buffer capped at 4096 bytes; a 4097th
                // byte ends the read as Unknown.
                byte[] chunk = new byte[512]; int total = 0;

                // The linked source ends the read on caller cancellation or after 2 seconds. The
                // first catch below tells these apart by checking the caller's own token.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);

                limit.CancelAfter(TimeSpan.FromSeconds(2));

                for (;;)

                {

                    int read;

                    try { read = await stream.ReadAsync(chunk, 0, chunk.Length, limit.Token).ConfigureAwait(false); }

                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return Unknown(id, "outcome unavailable before durable send marker"); }

                    catch (OperationCanceledException) { return Unknown(id, "2s original deadline"); }

                    catch (IOException) { return Unknown(id, "provider 2s receive window exhausted; cancellation; or body/header bound exceeded"); }

                    if (read <= 0) break;

                    if ((total += read) > 4096) return Unknown(id, "provider 2s receive window exhausted; cancellation; or body/header bound exceeded");

                    bounded.Write(chunk, 0, read);

                }

                byte[] bytes = bounded.ToArray();

                // The status is checked only after the bounded read, so an oversize or slow non-OK
                // body still comes back as Unknown rather than Rejected.
                if (response.StatusCode != HttpStatusCode.OK) return new A02Receipt(A02ReceiptKind.Rejected, id, "", "HTTP " + ((int)response.StatusCode).ToString());

                CreateEnvelope envelope; try { envelope = JsonUtility.FromJson<CreateEnvelope>(Encoding.UTF8.GetString(bytes)); } catch { return Unknown(id, "invalid application JSON after HTTP success"); }

                // Accepted needs retCode 0, a non-blank orderId and an orderLinkId equal to the id
                // sent; anything else is Rejected.
                if (envelope.retCode != 0 || envelope.result == null || string.IsNullOrWhiteSpace(envelope.result.orderId) || envelope.result.orderLinkId != id) return new A02Receipt(A02ReceiptKind.Rejected, id, "", "application rejection or identity/schema mismatch");

                A02Receipt receipt = new A02Receipt(A02ReceiptKind.Accepted, id, envelope.result.orderId);

                UnityEngine.Debug.Log("A02 create Accepted clientId=" + id + " privateOrderId=" + envelope.result.orderId);

                return receipt;

            }

            catch (Exception ex) { return Unknown(id, ex.Message ?? "outcome unavailable after send"); }

        }

        /// <summary>
        /// Every Unknown is logged, and its message gets the query-only suffix, so a later reader
        /// sees the ban on resending next to the reason.
        /// </summary>
        static A02Receipt Unknown(string id, string reason) { UnityEngine.Debug.Log("A02 create Unknown clientId=" + id + " " + reason); return new A02Receipt(A02ReceiptKind.Unknown, id, "", reason + "; query only, no resend"); }

        public void Dispose() => http?.Dispose();

        /// <summary>
        /// JsonUtility fills these public fields by name from the response keys retCode, result,
        /// orderId and orderLinkId.
        /// </summary>
        [Serializable] sealed class CreateEnvelope { public int retCode; public CreateResult result; }

        [Serializable] sealed class CreateResult { public string orderId; public string orderLinkId; }

    }

}
