/*
 * Sends a signed private REST request, but only after checking the terminal's current state, and
 * tracks the request while it is in flight. A write (any method but GET) must pass extra checks.
 * It also takes a gate from A02HostExecutionAuthority and raises the mutation counters and account
 * write revision, all under A02HostExecutionAuthority.Gate. The sending itself is done by
 * SendSignedCoreAsync, run through RequestDeadline, and ChartTelemetry gets start and failure
 * lines tagged with one request id. The finally block undoes the counters under the same lock, so
 * they stay balanced on success, failure or cancellation.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Contracts;
using Lynx.Trading.Persistence;
using Lynx.Trading.Execution;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPrivateClient : MonoBehaviour
    {
        /// <summary>
        /// Returns the response text from SendSignedCoreAsync. The intent token is passed through
        /// unchanged, while the cancellation token the core call receives is the one
        /// RequestDeadline supplies.
        /// </summary>
        private async Task<string> SendSignedAsync(
            HttpMethod method,
            string path,
            string payload,
            string orderLinkId = "",
            CancellationToken intent = default)
        {
            if (method != HttpMethod.Get && LicenseClient.Current != null
                && !LicenseClient.Current.PersonalCommandsAllowed)
            {
                throw new TradingNotSentException(
                    "Server trading context blocks new exchange commands.");
            }
            if (contractExecutionAtCreation && method != HttpMethod.Get)
            {
                throw new TradingNotSentException(
                    "Contract mode excludes legacy financial dispatch from startup.");
            }
            // The licence, contract-mode and update checks let GET through, but this check and the
            // training check reject every method.
            if (nativeExecutionOwnerActive)
            {
                throw new TradingNotSentException(
                    "Native execution owner exclusively owns private REST");
            }
            if (TrainingSession.Enabled)
            {
                throw new InvalidOperationException(
                    "Private exchange requests are disabled in training.");
            }
            if (method != HttpMethod.Get && TerminalUpdateManager.InstallationRequested)
            {
                throw new InvalidOperationException("Update restart in progress");
            }
            bool exclusiveWrite = method != HttpMethod.Get;
            FileStream a02Gate = null;
            // If EnterLegacy throws, no counter has been raised yet and the try block is never
            // entered, so there is nothing to undo.
            lock (A02HostExecutionAuthority.Gate)
            {
                if (exclusiveWrite)
                {
                    a02Gate = A02HostExecutionAuthority.EnterLegacy(
                        a02AuthenticatedUid, UseTestnet);
                }
                PendingRequests++;
                if (exclusiveWrite)
                {
                    pendingMutationRequests++;
                    // The revision is raised and the REST account invalidated before the request
                    // is sent, not after it returns.
                    accountWriteRevision++;
                    InvalidateRestAccount();
                }
            }

            int requestId = ++privateRequestSequence;
            long requestStarted = ExchangeClock.MonotonicMs;
            ChartTelemetry.Log(
                "private_request",
                "",
                $"id={requestId} method={method.Method} path={path} stage=start");
            try
            {
                return await RequestDeadline.RunAsync(
                    token => SendSignedCoreAsync(
                        method,
                        path,
                        payload,
                        orderLinkId,
                        token,
                        requestId,
                        intent),
                    8000);
            }
            catch (Exception exception)
            {
                ChartTelemetry.Log(
                    "private_request",
                    "",
                    $"id={requestId} path={path} stage=failed elapsedMs=" +
                    $"{ExchangeClock.MonotonicMs - requestStarted} error=" +
                    exception.GetType().Name);
                // A bare throw rethrows the same exception with its original stack trace after the
                // failure is logged.
                throw;
            }
            finally
            {
                lock (A02HostExecutionAuthority.Gate)
                {
                    PendingRequests--;
                    if (exclusiveWrite)
                    {
                        pendingMutationRequests--;
                    }
                    // Disposing the gate inside the lock releases it in the same step as the
                    // counter decrements. For GET requests the gate is null and this is skipped.
                    a02Gate?.Dispose();
                }
            }
        }

        /// <summary>
        /// Signs and sends one private request. The exchange clock is brought within its bound
        /// first; the signature covers timestamp, key, receive window and payload, which GET
        /// carries as its query and other methods as a JSON body. A cancelled intent or an
        /// unusable clock before dispatch is reported as not sent. The reply text is returned
        /// whatever its HTTP status, so the caller reads Bybit's own retCode.
        /// </summary>
        private async Task<string> SendSignedCoreAsync(HttpMethod method, string path, string payload,
            string orderLinkId, CancellationToken deadline, int requestId, CancellationToken intent)
        {
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(deadline, intent))
            {
                await EnsureServerTimeAsync(linked.Token);
                if (intent.IsCancellationRequested) throw new TradingNotSentException("Request was cancelled before dispatch.");
                long timestamp;
                try { timestamp = SignedTimestampMs(); }
                catch (InvalidOperationException clock) { throw new TradingNotSentException(clock.Message); }
                string body = payload ?? string.Empty;
                string stamp = timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture);
                using (var request = new HttpRequestMessage(method,
                    BaseUrl() + path + (method == HttpMethod.Get && body.Length > 0 ? "?" + body : "")))
                {
                    request.Headers.Add("X-BAPI-API-KEY", ApiKey);
                    request.Headers.Add("X-BAPI-TIMESTAMP", stamp);
                    request.Headers.Add("X-BAPI-RECV-WINDOW", RecvWindow);
                    request.Headers.Add("X-BAPI-SIGN", Sign(stamp + ApiKey + RecvWindow + body, ApiSecret));
                    if (method != HttpMethod.Get)
                        request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                    HttpClient http = TransportOverride ?? (method == HttpMethod.Get ? Http : OrderHttp);
                    using (HttpResponseMessage response = await http.SendAsync(request, linked.Token))
                    {
                        string reply = await response.Content.ReadAsStringAsync();
                        ChartTelemetry.Log("private_request", "",
                            $"id={requestId} path={path} link={orderLinkId} stage=reply status={(int)response.StatusCode}");
                        return reply;
                    }
                }
            }
        }
    }
}
