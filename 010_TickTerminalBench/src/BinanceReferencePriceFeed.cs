/*
 * Follows trade prices for the simulator's active symbol, either by polling an HTTP cache endpoint
 * (every 250 ms, or 3 s after a failure) or by reading a trade WebSocket, and keeps accepted
 * trades as chart samples. Update runs every frame, compares the wanted symbol and source with the
 * current subscription, and starts PollCacheAsync or ConnectAsync, which hands off to
 * ReceiveLoopAsync; both paths end in ApplyTrade. The generation counter ties each async loop to
 * one subscription: ConnectAsync and Disconnect increment it, and a loop whose captured value no
 * longer matches stops writing state. Samples sit in a list guarded by gate, are trimmed by age
 * and count, and FillSnapshot reprojects them onto the chart's visual axis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench;


public sealed class BinanceReferencePriceFeed : MonoBehaviour
{
    // LYNX_BINANCE_WS_URL points the futures stream at another origin, e.g. a stand-in on this machine.
    private static readonly string FuturesWsBaseUrl = (Environment.GetEnvironmentVariable("LYNX_BINANCE_WS_URL") ?? "wss://fstream.binance.com") + "/ws/";
    private const string FuturesTradeStreamSuffix = "@trade";
    /// <summary>
    /// One client serves every instance; the 3 s timeout bounds each poll, and a timed-out request
    /// lands in PollCacheAsync's general catch as a failed poll.
    /// </summary>
    private static readonly HttpClient CacheHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(3.0) };
    /// <summary>
    /// JsonUtility fills these by field name, so the lowercase public field names must match the
    /// cache server's JSON keys.
    /// </summary>
    [Serializable] private sealed class CacheReferenceResponse
    {
        public string symbol;
        public bool hasData;
        public long ageMs;
        public long serverTimeMs;
        public CacheReferenceTrade trade;
    }
    [Serializable] private sealed class CacheReferenceTrade
    {
        public string symbol;
        public float price;
        public long exchangeTime;
        public long receiveTime;
    }
    private const int ReceiveBufferSize = 8192;
    private const int MaxSamples = 200000;
    private const float ReconnectCooldownSeconds = 3f;
    /// <summary>
    /// A sample older than this many ms makes the feed not fresh; TryParseCacheReference also uses
    /// it as its total staleness budget.
    /// </summary>
    private const long StaleThresholdMs = 2000L;
    private const long StatusLogIntervalMs = 5000L;
    /// <summary>
    /// 900000 ms is 15 minutes, measured against each sample's local ReceivedAtMs rather than
    /// exchange time.
    /// </summary>
    private const long RetentionMs = 900000L;
    /// <summary>
    /// Also used by FillSnapshot as a 1000 ms step to measure how many visual units one second
    /// spans.
    /// </summary>
    private const long TrimIntervalMs = 1000L;

    public MarketSimulator simulator;
    public bool enableReferencePrice = true;
    public bool useCacheServer = true;
    /// <summary>
    /// Compared with activeCacheUrl every frame, so changing it at runtime restarts polling against
    /// the new server. LYNX_MARKET_CACHE_URL points it at another address.
    /// </summary>
    public string cacheServerUrl = Environment.GetEnvironmentVariable("LYNX_MARKET_CACHE_URL") ?? "http://203.0.113.10:4181";

    /// <summary>
    /// Guards only the samples list; counters, status and timestamps are written without taking it.
    /// </summary>
    private readonly object gate = new object();
    private readonly List<BinanceReferencePriceSample> samples = new List<BinanceReferencePriceSample>(4096);

    private string subscribedSymbol = string.Empty;
    private string connectingSymbol = string.Empty;
    private bool cachePolling;
    private bool cacheConnected;
    private bool cacheSnapshotFresh;
    private string activeCacheUrl;
    private ClientWebSocket socket;
    private CancellationTokenSource cts;
    /// <summary>
    /// Incremented by ConnectAsync and Disconnect; each running loop keeps the value it started
    /// with and exits once they differ.
    /// </summary>
    private int generation;
    /// <summary>
    /// A Time.unscaledTime value in seconds, before which Update will not start a new socket
    /// connection.
    /// </summary>
    private float nextReconnectTime;
    private long lastSampleReceivedAtMs;
    private long lastMessageReceivedAtMs;
    private long lastStatusLogAtMs;
    private long lastTrimAtMs;
    private long receivedMessages;
    private long parsedMessages;
    private long acceptedSamples;
    private long rejectedSamples;
    private string lastRejectReason = string.Empty;

    public string Status { get; private set; } = "BINANCE OFF";
    public bool IsConnected { get { return useCacheServer ? cacheConnected : socket != null && socket.State == WebSocketState.Open; } }
    public bool IsConnecting { get; private set; }
    public string SubscribedSymbol { get { return subscribedSymbol; } }
    public float LastPrice { get; private set; }
    public long LastEventTimeMs { get; private set; }
    /// <summary>
    /// long.MaxValue means no sample yet, so every threshold comparison reports stale; the Max with
    /// 0 hides a clock that has moved backwards.
    /// </summary>
    public long LastSampleAgeMs { get { return lastSampleReceivedAtMs <= 0L ? long.MaxValue : Math.Max(0L, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastSampleReceivedAtMs); } }
    public long LastMessageAgeMs { get { return lastMessageReceivedAtMs <= 0L ? long.MaxValue : Math.Max(0L, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastMessageReceivedAtMs); } }
    /// <summary>
    /// In cache mode the last poll must also have parsed a fresh snapshot, not merely have returned
    /// a response.
    /// </summary>
    public bool IsFresh { get { return IsConnected && (!useCacheServer || cacheSnapshotFresh) && LastSampleAgeMs <= StaleThresholdMs; } }
    public bool HasFreshMessages { get { return IsConnected && LastMessageAgeMs <= StaleThresholdMs; } }
    public long ReceivedMessages { get { return receivedMessages; } }
    public long ParsedMessages { get { return parsedMessages; } }
    public long AcceptedSamples { get { return acceptedSamples; } }
    public long RejectedSamples { get { return rejectedSamples; } }
    public string LastRejectReason { get { return lastRejectReason; } }
    public int BufferedSamples { get { lock (gate) return samples.Count; } }

    /// <summary>
    /// Runs once per frame and reconciles the wanted source and symbol with what is active;
    /// Disconnect returns early when nothing is active, so calling it every frame while idle costs
    /// little.
    /// </summary>
    private void Update()
    {
        if (!enableReferencePrice || simulator == null || !simulator.HasActiveSymbol)
        {
            Disconnect("disabled_or_no_symbol");
            return;
        }

        var symbol = NormalizeSymbol(simulator.CurrentSymbol);
        if (string.IsNullOrEmpty(symbol))
        {
            Disconnect("empty_symbol");
            return;
        }

        if (useCacheServer)
        {
            // Polling restarts when it is not running, when the symbol changes or when the
            // configured URL changes.
            if (!cachePolling || subscribedSymbol != symbol || activeCacheUrl != cacheServerUrl)
            {
                Disconnect("cache_subscription_changed");
                subscribedSymbol = symbol;
                activeCacheUrl = cacheServerUrl;
                // Resetting LastEventTimeMs to 0 lets the first trade from the new poll pass
                // PollCacheAsync's newer-than check, and stops the old symbol's price from
                // showing.
                ClearSamplesForOtherSymbol(symbol);
                LastPrice = 0f;
                lastSampleReceivedAtMs = lastMessageReceivedAtMs = LastEventTimeMs = 0L;
                cts = new CancellationTokenSource(); cachePolling = true;
                // Not awaited: the loop runs until the generation passed here changes or the token
                // is cancelled.
                PollCacheAsync(symbol, generation, cts.Token);
            }
            LogStatusIfNeeded(symbol);
            return;
        }
        if (cachePolling) Disconnect("direct_source_selected");

        // Only connects when the symbol is neither subscribed nor already connecting and the
        // reconnect cooldown has passed, so a failure retries at most every 3 s.
        if (symbol != subscribedSymbol && symbol != connectingSymbol && Time.unscaledTime >= nextReconnectTime)
            ConnectAsync(symbol);

        if (subscribedSymbol == symbol && IsConnected && LastSampleAgeMs > StaleThresholdMs)
        {
            // If messages still arrive but none become samples, the timebase is missing rather
            // than the stream being stale.
            Status = !HasFreshMessages
                ? "BINANCE STALE " + LastSampleAgeMs.ToString(CultureInfo.InvariantCulture) + "ms"
                : "BINANCE NO TIMEBASE";
            LogStatusIfNeeded(symbol);
        }
    }

    private void OnDisable()
    {
        Disconnect("component_disabled");
    }


    /// <summary>
    /// Builds the URL once from the current cacheServerUrl, then polls until superseded; each
    /// response updates status, counters and possibly one sample.
    /// </summary>
    private async Task PollCacheAsync(string symbol, int activeGeneration, CancellationToken token)
    {
        string url;
        // An invalid URL ends the task without polling; the status stays as the error until the
        // subscription changes.
        try { url = BuildCacheUrl(cacheServerUrl, symbol); } catch (ArgumentException) { Status = "BINANCE CACHE URL ERROR"; return; }
        ChartTelemetry.Log("binance_reference_cache_connect", symbol, "endpoint=" + url);
        while (activeGeneration == generation && !token.IsCancellationRequested)
        {
            // IsConnecting stays true until a response arrives, and is true again after any failed
            // poll.
            IsConnecting = !cacheConnected;
            try
            {
                // The request duration is passed on as requestMs, so a slow round trip shrinks the
                // staleness budget.
                var requestClock = System.Diagnostics.Stopwatch.StartNew();
                using (var response = await CacheHttp.GetAsync(url, token))
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Checked again after both awaits, so a poll that was superseded while waiting
                    // never writes state.
                    if (activeGeneration != generation || token.IsCancellationRequested) break;
                    IsConnecting = false;
                    // A non-2xx status counts as disconnected, which also selects the 3000 ms
                    // delay below.
                    cacheConnected = response.IsSuccessStatusCode;
                    cacheSnapshotFresh = false;
                    if (!cacheConnected)
                    {
                        Status = "BINANCE CACHE UNAVAILABLE";
                        // The reason carries the numeric HTTP code, for example CACHE_HTTP_503.
                        lastRejectReason = "CACHE_HTTP_" + ((int)response.StatusCode).ToString();
                    }
                    else
                    {
                        receivedMessages++;
                        lastMessageReceivedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        BinanceAggTrade trade;
                        string reason;
                        if (TryParseCacheReference(json, symbol, requestClock.ElapsedMilliseconds, out trade, out reason))
                        {
                            cacheSnapshotFresh = true;
                            parsedMessages++;
                            // Only a newer exchange time becomes a sample; a repeated snapshot of
                            // the same trade just refreshes status while LastSampleAgeMs keeps
                            // growing.
                            if (trade.EventTimeMs > LastEventTimeMs) ApplyTrade(symbol, trade);
                            Status = LastSampleAgeMs <= StaleThresholdMs ? "BINANCE CACHE LIVE " + symbol : "BINANCE CACHE NO TIMEBASE";
                        }
                        else
                        {
                            rejectedSamples++;
                            lastRejectReason = reason;
                            Status = "BINANCE CACHE " + reason;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception after cancellation or a generation change means shutdown, not
                // failure, so no status is written.
                if (activeGeneration != generation || token.IsCancellationRequested) break;
                cacheConnected = false;
                cacheSnapshotFresh = false;
                IsConnecting = false;
                Status = "BINANCE CACHE UNAVAILABLE";
                lastRejectReason = ex.GetType().Name;
            }
            // Polls every 250 ms while connected and every 3000 ms otherwise; cancellation during
            // the wait ends the loop.
            try { await Task.Delay(cacheConnected ? 250 : 3000, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal static string BuildCacheUrl(string baseUrl, string symbol)
    {
        Uri baseUri;
        if (!Uri.TryCreate((baseUrl ?? string.Empty).Trim().TrimEnd('/') + "/", UriKind.Absolute, out baseUri) || (baseUri.Scheme != "http" && baseUri.Scheme != "https"))
            throw new ArgumentException("Invalid cache URL");
        return new Uri(baseUri, "api/binance/reference?symbol=" + Uri.EscapeDataString(ReferenceSymbol(symbol))).AbsoluteUri;
    }

    /// <summary>
    /// Returns false with a reason on any invalid or stale response; the default reason covers
    /// malformed JSON, a symbol mismatch and bad field values.
    /// </summary>
    internal static bool TryParseCacheReference(string json, string symbol, long requestMs, out BinanceAggTrade trade, out string reason)
    {
        trade = default(BinanceAggTrade);
        reason = "INVALID DATA";
        CacheReferenceResponse response;
        try { response = JsonUtility.FromJson<CacheReferenceResponse>(json); } catch (ArgumentException) { return false; }
        // The response must name the exchange form of the symbol, as produced by ReferenceSymbol.
        if (response == null || NormalizeSymbol(response.symbol) != ReferenceSymbol(symbol)) return false;
        if (!response.hasData) { reason = "NO DATA"; return false; }
        var item = response.trade;
        if (item == null || NormalizeSymbol(item.symbol) != ReferenceSymbol(symbol) || item.price <= 0f || float.IsNaN(item.price) || float.IsInfinity(item.price) || item.exchangeTime <= 0L || item.receiveTime <= 0L || response.serverTimeMs <= 0L || response.ageMs < 0L) return false;
        // The worse of the server-reported age and serverTimeMs minus exchangeTime must fit in
        // 2000 ms minus the request time. With age 300, gap 500 and a 200 ms request, 500 <= 1800
        // is accepted; the same values with a 1600 ms request give a 400 ms budget and are STALE.
        if (Math.Max(response.ageMs, response.serverTimeMs - item.exchangeTime) > StaleThresholdMs - Math.Max(0L, requestMs)) { reason = "STALE"; return false; }
        // Stores the normalized requested symbol, not the exchange form, so ApplyTrade's symbol
        // check matches it.
        trade = new BinanceAggTrade(NormalizeSymbol(symbol), item.price, item.exchangeTime);
        reason = string.Empty;
        return true;
    }

    public BinanceReferencePriceSample[] BuildSnapshot(string symbol, float visualStart, float visualEnd)
    {
        var result = new List<BinanceReferencePriceSample>(512);
        FillSnapshot(symbol, visualStart, visualEnd, result, 512);
        return result.Count > 0 ? result.ToArray() : Array.Empty<BinanceReferencePriceSample>();
    }

    /// <summary>
    /// Clears output and fills it with this symbol's samples that project into [visualStart,
    /// visualEnd], thinned to about maxSamples. It leaves output empty when the simulator has no
    /// timebase for the symbol.
    /// </summary>
    public void FillSnapshot(string symbol, float visualStart, float visualEnd, List<BinanceReferencePriceSample> output, int maxSamples)
    {
        if (output == null)
            return;

        output.Clear();
        var normalizedSymbol = NormalizeSymbol(symbol);
        long anchorMs;
        float anchorCursor;
        if (simulator == null || !simulator.TryGetSymbolVisualTimebase(normalizedSymbol, out anchorMs, out anchorCursor))
            return;

        float latestEventVisual;
        // The visual position one second after the anchor gives the rate in visual units per
        // second: anchorCursor 100 with that position at 103.5 gives rate 3.5. The rate is floored
        // at 1.
        if (!simulator.TryGetVisualIndexForSymbolTime(normalizedSymbol, anchorMs + TrimIntervalMs, out latestEventVisual))
            return;
        var rate = Mathf.Max(1f, latestEventVisual - anchorCursor);
        lock (gate)
        {
            if (samples.Count == 0 || maxSamples <= 0)
                return;

            // The first pass only counts in-view samples, so the stride can be chosen before any
            // sample is added.
            var inView = 0;
            for (var i = 0; i < samples.Count; i++)
            {
                // Samples are reprojected on each call instead of using their stored VisualIndex,
                // so they follow the simulator's current timebase.
                var projected = Project(samples[i], anchorMs, anchorCursor, rate);
                if (projected.Symbol != normalizedSymbol || projected.VisualIndex < visualStart || projected.VisualIndex > visualEnd)
                    continue;
                inView++;
            }

            if (inView <= 0)
                return;

            // With 1300 samples in view and a cap of 512, the stride is ceil(2.54) = 3, so every
            // third in-view sample is kept.
            var stride = Math.Max(1, Mathf.CeilToInt(inView / (float)maxSamples));
            var seenInView = 0;
            for (var i = 0; i < samples.Count; i++)
            {
                var projected = Project(samples[i], anchorMs, anchorCursor, rate);
                if (projected.Symbol != normalizedSymbol || projected.VisualIndex < visualStart || projected.VisualIndex > visualEnd)
                    continue;

                // The last in-view sample is always kept, so the drawn line reaches the newest
                // price.
                if (seenInView % stride == 0 || seenInView == inView - 1)
                    output.Add(projected);
                seenInView++;
            }
        }
    }

    /// <summary>
    /// Places a sample at anchorCursor plus its seconds from anchorMs times rate: 2000 ms after the
    /// anchor at rate 3.5 maps to anchorCursor + 7.
    /// </summary>
    private static BinanceReferencePriceSample Project(BinanceReferencePriceSample sample, long anchorMs, float anchorCursor, float rate)
    {
        return new BinanceReferencePriceSample(
            sample.Symbol,
            sample.Price,
            sample.EventTimeMs,
            anchorCursor + ((sample.EventTimeMs - anchorMs) / 1000f) * rate,
            sample.ReceivedAtMs,
            sample.ConnectionGeneration);
    }

    /// <summary>
    /// Claims a new generation first, so any earlier connect or receive loop stops writing state,
    /// then replaces the socket and token source with fresh ones.
    /// </summary>
    private async Task ConnectAsync(string symbol)
    {
        var currentGeneration = ++generation;
        connectingSymbol = symbol;
        IsConnecting = true;
        Status = "BINANCE CONNECTING " + symbol;
        ChartTelemetry.Log("binance_reference_connect_start", symbol, "");
        // Cancels and disposes the previous token source and socket before the fields are
        // overwritten with the new ones.
        DisconnectSocketOnly();

        var nextCts = new CancellationTokenSource();
        cts = nextCts;
        var nextSocket = new ClientWebSocket();
        socket = nextSocket;

        try
        {
            var uri = new Uri(BuildStreamUrl(symbol));
            await nextSocket.ConnectAsync(uri, nextCts.Token);
            // Superseded while connecting: a newer call or Disconnect now owns the fields, so this
            // attempt leaves them alone.
            if (currentGeneration != generation)
                return;

            subscribedSymbol = symbol;
            connectingSymbol = string.Empty;
            IsConnecting = false;
            Status = "BINANCE LIVE " + symbol;
            ClearSamplesForOtherSymbol(symbol);
            ChartTelemetry.Log("binance_reference_connected", symbol, "");
            // Deliberately not awaited; the receive loop runs on its own and is stopped by the
            // token or by a generation change.
            _ = ReceiveLoopAsync(nextSocket, nextCts.Token, currentGeneration, symbol);
        }
        catch (Exception ex)
        {
            if (currentGeneration != generation)
                return;

            subscribedSymbol = string.Empty;
            connectingSymbol = string.Empty;
            IsConnecting = false;
            // After a failed attempt, Update waits 3 s before trying again.
            nextReconnectTime = Time.unscaledTime + ReconnectCooldownSeconds;
            Status = "BINANCE ERROR " + ex.GetType().Name;
            ChartTelemetry.Log("binance_reference_connect_error", symbol, "error=" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Joins message fragments into one string, parses it as a trade and hands it to ApplyTrade
    /// until the socket closes, the token is cancelled or the generation moves on.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket activeSocket, CancellationToken token, int activeGeneration, string symbol)
    {
        var buffer = new byte[ReceiveBufferSize];
        var builder = new StringBuilder(ReceiveBufferSize);
        try
        {
            while (!token.IsCancellationRequested && activeGeneration == generation && activeSocket.State == WebSocketState.Open)
            {
                builder.Clear();
                WebSocketReceiveResult result;
                do
                {
                    result = await activeSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    // A close frame ends the loop; the finally block still arms the reconnect
                    // cooldown.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Status = "BINANCE CLOSED";
                        return;
                    }
                    builder.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                // Checked after the await, so a message that arrives after teardown is dropped
                // uncounted.
                if (token.IsCancellationRequested || activeGeneration != generation)
                    return;

                receivedMessages++;
                lastMessageReceivedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                BinanceAggTrade trade;
                if (TryParseAggTrade(builder.ToString(), out trade))
                {
                    parsedMessages++;
                    ApplyTrade(symbol, trade);
                }
                else
                {
                    rejectedSamples++;
                    lastRejectReason = "PARSE";
                    LogStatusIfNeeded(symbol);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are reported only by the current generation; a superseded loop exits
            // silently.
            if (activeGeneration == generation)
            {
                Status = "BINANCE RECEIVE " + ex.GetType().Name;
                ChartTelemetry.Log("binance_reference_receive_error", symbol, "error=" + ex.GetType().Name);
            }
        }
        finally
        {
            if (activeGeneration == generation)
            {
                nextReconnectTime = Time.unscaledTime + ReconnectCooldownSeconds;
                subscribedSymbol = string.Empty;
            }
        }
    }

    /// <summary>
    /// Validates a trade, maps it to a chart position and appends it, enforcing per-symbol time
    /// order, then publishes LastPrice and the timestamps.
    /// </summary>
    private void ApplyTrade(string requestedSymbol, BinanceAggTrade trade)
    {
        var symbol = NormalizeSymbol(trade.Symbol);
        // An empty trade symbol falls back to the requested one, and an exchange form such as
        // "BTCUSDT" maps back to a requested "BTC-USDT"; any other symbol then fails the check
        // below.
        if (string.IsNullOrEmpty(symbol)) symbol = requestedSymbol;
        else if (symbol == ReferenceSymbol(requestedSymbol)) symbol = NormalizeSymbol(requestedSymbol);
        if (simulator == null || symbol != requestedSymbol || float.IsNaN(trade.Price) || float.IsInfinity(trade.Price) || trade.Price <= 0f || trade.EventTimeMs <= 0L)
        {
            rejectedSamples++;
            lastRejectReason = "INVALID";
            LogStatusIfNeeded(symbol);
            return;
        }

        float visualIndex;
        // The simulator must map the event time onto its visual axis, otherwise the trade cannot
        // be placed and is rejected as NO_TIMEBASE.
        if (!simulator.TryGetVisualIndexForSymbolTime(symbol, trade.EventTimeMs, out visualIndex))
        {
            rejectedSamples++;
            lastRejectReason = "NO_TIMEBASE";
            Status = "BINANCE NO TIMEBASE";
            LogStatusIfNeeded(symbol);
            return;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sample = new BinanceReferencePriceSample(symbol, trade.Price, trade.EventTimeMs, visualIndex, now, generation);
        lock (gate)
        {
            // Within one symbol the list stays ordered by event time, and an older trade is
            // rejected.
            if (samples.Count > 0 && samples[samples.Count - 1].Symbol == symbol && trade.EventTimeMs < samples[samples.Count - 1].EventTimeMs)
            {
                rejectedSamples++;
                lastRejectReason = "TIME_REGRESSION";
                LogStatusIfNeeded(symbol);
                return;
            }

            // A trade with the same event time replaces the last sample, so the latest price for
            // that millisecond wins.
            if (samples.Count > 0 && samples[samples.Count - 1].Symbol == symbol && samples[samples.Count - 1].EventTimeMs == trade.EventTimeMs)
                samples[samples.Count - 1] = sample;
            else
                samples.Add(sample);

            // Trimming runs inside the lock because it removes from the same list.
            TrimSamples(now);
        }

        // Published after the lock, and only for trades that were stored.
        LastPrice = trade.Price;
        LastEventTimeMs = trade.EventTimeMs;
        lastSampleReceivedAtMs = now;
        acceptedSamples++;
        lastRejectReason = string.Empty;
        Status = "BINANCE LIVE " + symbol;
        LogStatusIfNeeded(symbol);
    }

    /// <summary>
    /// Always clears the cache flags, but only bumps the generation, logs and tears down when a
    /// socket or a symbol is active.
    /// </summary>
    private void Disconnect(string reason)
    {
        cachePolling = false;
        cacheConnected = false;
        cacheSnapshotFresh = false;
        if (socket == null && string.IsNullOrEmpty(subscribedSymbol) && string.IsNullOrEmpty(connectingSymbol))
        {
            Status = enableReferencePrice ? "BINANCE WAIT" : "BINANCE OFF";
            return;
        }

        ChartTelemetry.Log("binance_reference_disconnect", subscribedSymbol, "reason=" + reason);
        // Bumping the generation makes running poll and receive loops exit at their next check.
        ++generation;
        DisconnectSocketOnly();
        subscribedSymbol = string.Empty;
        connectingSymbol = string.Empty;
        IsConnecting = false;
        Status = enableReferencePrice ? "BINANCE WAIT" : "BINANCE OFF";
    }

    /// <summary>
    /// Each step swallows its own exceptions, so both fields always end up null.
    /// </summary>
    private void DisconnectSocketOnly()
    {
        try
        {
            if (cts != null)
            {
                cts.Cancel();
                cts.Dispose();
            }
        }
        catch
        {
        }
        cts = null;

        try
        {
            if (socket != null)
                socket.Dispose();
        }
        catch
        {
        }
        socket = null;
    }

    /// <summary>
    /// Logs at most once every 5000 ms; the first call always logs because lastStatusLogAtMs starts
    /// at 0.
    /// </summary>
    private void LogStatusIfNeeded(string symbol)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (now - lastStatusLogAtMs < StatusLogIntervalMs)
            return;

        lastStatusLogAtMs = now;
        ChartTelemetry.Log(
            "binance_reference_status",
            symbol,
            "status=" + Status +
            " received=" + receivedMessages.ToString(CultureInfo.InvariantCulture) +
            " parsed=" + parsedMessages.ToString(CultureInfo.InvariantCulture) +
            " accepted=" + acceptedSamples.ToString(CultureInfo.InvariantCulture) +
            " rejected=" + rejectedSamples.ToString(CultureInfo.InvariantCulture) +
            " buffered=" + BufferedSamples.ToString(CultureInfo.InvariantCulture) +
            " lastReject=" + lastRejectReason +
            " msgAgeMs=" + FormatAge(LastMessageAgeMs) +
            " sampleAgeMs=" + FormatAge(LastSampleAgeMs));
    }

    internal static string BuildStreamUrl(string symbol)
    {
        // "BTC-USDT" becomes the base URL followed by "btcusdt@trade".
        return FuturesWsBaseUrl + ReferenceSymbol(symbol).ToLowerInvariant() + FuturesTradeStreamSuffix;
    }

    private static string FormatAge(long ageMs)
    {
        // long.MaxValue is the no-data sentinel from the age properties.
        return ageMs == long.MaxValue
            ? "none"
            : ageMs.ToString(CultureInfo.InvariantCulture);
    }

    private void ClearSamplesForOtherSymbol(string symbol)
    {
        lock (gate)
        {
            // Iterates backwards so RemoveAt does not shift entries that have not been checked
            // yet.
            for (var i = samples.Count - 1; i >= 0; i--)
            {
                if (samples[i].Symbol != symbol)
                    samples.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Called under gate; runs at most once per second unless the list is over MaxSamples.
    /// </summary>
    private void TrimSamples(long nowMs)
    {
        if (nowMs - lastTrimAtMs < TrimIntervalMs && samples.Count <= MaxSamples)
            return;

        lastTrimAtMs = nowMs;
        var cutoff = nowMs - RetentionMs;
        var removeCount = 0;
        // The scan stops at the first sample still inside the window, so it relies on samples
        // being in arrival order.
        while (removeCount < samples.Count && samples[removeCount].ReceivedAtMs < cutoff)
            removeCount++;

        // Whichever is larger wins: with 200003 samples and 1 expired, 3 are removed to get back
        // to the cap.
        var excess = samples.Count - MaxSamples;
        if (excess > removeCount)
            removeCount = excess;

        if (removeCount > 0)
            samples.RemoveRange(0, removeCount);
    }

    /// <summary>
    /// Reads "s", the quoted "p" price and the numeric "E" event time; a missing or unparsable
    /// field yields empty or 0, which this check rejects.
    /// </summary>
    internal static bool TryParseAggTrade(string json, out BinanceAggTrade trade)
    {
        trade = default(BinanceAggTrade);
        var symbol = ExtractString(json, "s");
        var price = ExtractFloat(json, "p");
        var eventTime = ExtractLong(json, "E");
        if (string.IsNullOrEmpty(symbol) || price <= 0f || eventTime <= 0L)
            return false;

        trade = new BinanceAggTrade(NormalizeSymbol(symbol), price, eventTime);
        return true;
    }

    /// <summary>
    /// Finds the first occurrence of the quoted key, then returns the text between the first two
    /// quotes after the following colon, or empty if any step fails.
    /// </summary>
    private static string ExtractString(string json, string key)
    {
        if (string.IsNullOrEmpty(json))
            return string.Empty;

        var token = "\"" + key + "\"";
        var keyIndex = json.IndexOf(token, StringComparison.Ordinal);
        if (keyIndex < 0)
            return string.Empty;

        var colon = json.IndexOf(':', keyIndex + token.Length);
        var firstQuote = colon < 0 ? -1 : json.IndexOf('"', colon + 1);
        var secondQuote = firstQuote < 0 ? -1 : json.IndexOf('"', firstQuote + 1);
        if (firstQuote < 0 || secondQuote <= firstQuote)
            return string.Empty;

        return json.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
    }

    private static float ExtractFloat(string json, string key)
    {
        float value;
        // Returns 0 when parsing fails, which every caller treats as an invalid price.
        return float.TryParse(ExtractString(json, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            ? value
            : 0f;
    }

    /// <summary>
    /// Reads an unquoted run of digits after the colon and any whitespace; a sign, a missing value
    /// or an overflow returns 0.
    /// </summary>
    private static long ExtractLong(string json, string key)
    {
        if (string.IsNullOrEmpty(json))
            return 0L;

        var token = "\"" + key + "\"";
        var keyIndex = json.IndexOf(token, StringComparison.Ordinal);
        if (keyIndex < 0)
            return 0L;

        var colon = json.IndexOf(':', keyIndex + token.Length);
        if (colon < 0)
            return 0L;

        var start = colon + 1;
        while (start < json.Length && char.IsWhiteSpace(json[start]))
            start++;

        var end = start;
        while (end < json.Length && char.IsDigit(json[end]))
            end++;

        long value;
        return end > start && long.TryParse(json.Substring(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            ? value
            : 0L;
    }

    /// <summary>
    /// Maps "BTC-USDT" to the exchange form "BTCUSDT". The base must be only A-Z or 0-9 and
    /// non-empty, otherwise the normalized input is returned unchanged.
    /// </summary>
    internal static string ReferenceSymbol(string symbol)
    {
        var normalized = NormalizeSymbol(symbol);
        if (normalized.EndsWith("-USDT", StringComparison.Ordinal) && normalized.Length > 5)
        {
            var baseAsset = normalized.Substring(0, normalized.Length - 5);
            foreach (var character in baseAsset)
                if ((character < 'A' || character > 'Z') && (character < '0' || character > '9'))
                    return normalized;
            return baseAsset + "USDT";
        }
        return normalized;
    }
    private static string NormalizeSymbol(string symbol)
    {
        // Null becomes empty, so callers can compare without null checks.
        return (symbol ?? string.Empty).Trim().ToUpperInvariant();
    }
}

/// <summary>
/// VisualIndex is the position computed when the trade arrived; FillSnapshot returns copies
/// reprojected onto the current timebase.
/// </summary>
public readonly struct BinanceReferencePriceSample
{
    public readonly string Symbol;
    public readonly float Price;
    public readonly long EventTimeMs;
    public readonly float VisualIndex;
    public readonly long ReceivedAtMs;
    public readonly int ConnectionGeneration;

    public BinanceReferencePriceSample(string symbol, float price, long eventTimeMs, float visualIndex, long receivedAtMs, int connectionGeneration = 0)
    {
        Symbol = symbol;
        Price = price;
        EventTimeMs = eventTimeMs;
        VisualIndex = visualIndex;
        ReceivedAtMs = receivedAtMs;
        ConnectionGeneration = connectionGeneration;
    }
}

/// <summary>
/// Symbol is already normalized by both parsers.
/// </summary>
internal readonly struct BinanceAggTrade
{
    public readonly string Symbol;
    public readonly float Price;
    public readonly long EventTimeMs;

    public BinanceAggTrade(string symbol, float price, long eventTimeMs)
    {
        Symbol = symbol;
        Price = price;
        EventTimeMs = eventTimeMs;
    }
}
