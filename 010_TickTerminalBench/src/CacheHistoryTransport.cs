/*
 * Fetches history from the window URL and, only on 404 Not Found, requests a fixed 300-second hot
 * snapshot for the escaped symbol under root; every other status is returned, and the caller owns
 * disposing the response.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TickTerminalBench
{
    public static class CacheHistoryTransport
    {
        public static async Task<HttpResponseMessage> GetAsync(
            HttpClient client, string windowUrl, string root, string symbol,
            CancellationToken token, Action onFallback = null)
        {
            var response = await client.GetAsync(windowUrl, token);
            if (response.StatusCode != System.Net.HttpStatusCode.NotFound) return response;
            response.Dispose();
            // Checking here stops a cancelled caller from firing onFallback or sending a second
            // request.
            token.ThrowIfCancellationRequested();
            onFallback?.Invoke();
            return await client.GetAsync(root.TrimEnd('/') + "/api/hot-snapshot?symbol="
                + Uri.EscapeDataString(symbol) + "&seconds=300", token);
        }
    }
}
