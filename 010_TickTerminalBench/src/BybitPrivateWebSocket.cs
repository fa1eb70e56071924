/*
 * Keeps one authenticated private WebSocket session to the Bybit V5 API and applies its events on
 * the Unity main thread. ConnectAsync opens the socket, sends the auth and subscribe requests, and
 * then starts background receive and ping loops. Those loops only publish raw text or errors into
 * the inbox, tagged with the session generation. Update drains the inbox each frame. It parses
 * messages into order, execution and position updates on orderState or forwards strategy events,
 * and it turns any error into a delayed reconnect. Generation checks stop a superseded connection
 * attempt from changing status or flags.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class BybitPrivateWebSocket : MonoBehaviour
    {
        private const string MainnetEndpoint = "wss://stream.bybit.com/v5/private?max_active_time=1m";
        private const string TestnetEndpoint = "wss://stream-testnet.bybit.com/v5/private?max_active_time=1m";

        public string Status { get; private set; } = "PRIVATE WS OFF";
        public RealOrderStateManager orderState;

        private readonly PrivateEventInbox inbox = new PrivateEventInbox();
        private string apiKey = string.Empty;
        private string apiSecret = string.Empty;
        private bool useTestnet = true;
        /// <summary>
        /// Set only from the main subscribe acknowledgement in ParseMessage and cleared on every
        /// teardown. The strategy subscription never affects it.
        /// </summary>
        private bool subscribed;
        private ClientWebSocket socket;
        private CancellationTokenSource cts;
        private bool reconnectRequested;
        /// <summary>
        /// Measured in Time.unscaledTime seconds, so the delay still runs when the time scale is
        /// zero.
        /// </summary>
        private float reconnectAtTime;
        public bool IsConnected => socket != null && socket.State == WebSocketState.Open;
        public bool IsConnecting { get; private set; }
        /// <summary>
        /// Orders count as executable only when the socket is open, the main subscription has been
        /// acknowledged and the inbox has no backlog. Reconciliation also needs nothing pending.
        /// </summary>
        public bool IsExecutionReady => IsConnected && subscribed && !inbox.HasBacklog;
        internal int SessionGeneration => inbox.Generation;
        internal bool IsAccountReconciliationReady => IsExecutionReady && !inbox.HasPending;

        private void Update()
        {
            // At most 512 messages are applied per frame, so a burst cannot stall one frame. The
            // rest wait for following frames.
            for (var i = 0; i < 512 && inbox.TryRead(out var message); i++)
            {
                // An error ends this frame's draining, because RequestReconnect tears the session
                // down and resets the inbox.
                if (message.Error != null) { Status = message.Error; RequestReconnect(); break; }
                // delayMs is the time from receipt on the background thread to application here,
                // both read from the monotonic clock.
                ChartTelemetry.Log("private_ws_apply", "", "delayMs=" + (ExchangeClock.MonotonicMs - message.ReceivedAt));
                ParseMessage(message.Json);
            }
            // Fires only after the 3 second delay, once nothing is open or connecting, and uses
            // the credentials stored by the last ConnectAsync call. The task is not awaited, so
            // failures come back through RequestReconnect.
            if (reconnectRequested && !IsConnected && !IsConnecting && Time.unscaledTime >= reconnectAtTime && HasCredentials())
            {
                reconnectRequested = false;
                ConnectAsync(apiKey, apiSecret, useTestnet);
            }
        }

        private void OnDisable() => Disconnect();

        public async Task ConnectAsync(string key, string secret, bool testnet)
        {
            // Credentials are stored before the early return, so later reconnects from Update
            // reuse them even when this call does nothing.
            apiKey = (key ?? string.Empty).Trim();
            apiSecret = (secret ?? string.Empty).Trim();
            useTestnet = testnet;

            if (!HasCredentials() || IsConnected || IsConnecting) return;

            // Falls back to a RealOrderStateManager on the same GameObject, adding one if none
            // exists, so parsed updates always have a target.
            if (orderState == null)
            {
                orderState = GetComponent<RealOrderStateManager>();
                if (orderState == null) orderState = gameObject.AddComponent<RealOrderStateManager>();
            }

            // Any previous session is torn down first, including the inbox reset, and only then is
            // this attempt's generation captured.
            DisconnectSocketOnly();
            IsConnecting = true;
            Status = "PRIVATE WS CONNECTING";
            cts = new CancellationTokenSource();
            socket = new ClientWebSocket();
            // Local copies pin this attempt's socket, token, generation and credentials, because a
            // teardown can replace the fields while the awaits below are running.
            var connection = socket;
            var token = cts.Token;
            var generation = inbox.Generation;
            var requestKey = apiKey;
            var requestSecret = apiSecret;

            try
            {
                // LYNX_BYBIT_WS_URL, the setting 007's private session reads, points the stream at
                // another address, e.g. a stand-in on this machine.
                string configured = Environment.GetEnvironmentVariable("LYNX_BYBIT_WS_URL");
                await connection.ConnectAsync(new Uri(!string.IsNullOrWhiteSpace(configured) ? configured
                    : useTestnet ? TestnetEndpoint : MainnetEndpoint), token);
                token.ThrowIfCancellationRequested();
                await AuthenticateAsync(connection, requestKey, requestSecret, token);
                await SubscribeAsync(connection, token);
                token.ThrowIfCancellationRequested();

                // A teardown during the awaits changed the generation, so this attempt quits
                // without starting loops or touching status.
                if (generation != inbox.Generation) return;

                // LIVE only means the requests were sent. The auth and subscribe replies arrive
                // later through Update and overwrite this status.
                Status = "PRIVATE WS LIVE";
                ChartTelemetry.Log("private_ws_transport", "", "background_receive_started");
                // Both loops run on the thread pool and reach the main thread only through the
                // inbox.
                _ = Task.Run(() => ReceiveLoopAsync(connection, token, generation));
                _ = Task.Run(() => PingLoopAsync(connection, token, generation));
            }
            catch (Exception ex)
            {
                // A failure from a superseded attempt is ignored, so it cannot schedule a
                // reconnect over the current session.
                if (generation == inbox.Generation)
                {
                    Status = "PRIVATE WS ERROR " + ex.GetType().Name;
                    RequestReconnect();
                }
            }
            finally
            {
                // When the generation changed, DisconnectSocketOnly already cleared IsConnecting,
                // and a newer attempt may have set it again.
                if (generation == inbox.Generation) IsConnecting = false;
            }
        }

        /// <summary>
        /// Clearing reconnectRequested keeps Update from reconnecting after a deliberate
        /// disconnect. OnDisable also goes through here.
        /// </summary>
        public void Disconnect()
        {
            reconnectRequested = false;
            DisconnectSocketOnly();
            Status = "PRIVATE WS OFF";
        }

        private static async Task AuthenticateAsync(ClientWebSocket connection, string key, string secret, CancellationToken token)
        {
            // The signature covers "GET/realtime" plus an expiry 10 seconds past the exchange
            // clock in milliseconds. The auth args are the key, that expiry and the hex signature.
            var expires = ExchangeClock.UtcNowMs + 10000;
            var signature = Sign("GET/realtime" + expires.ToString(CultureInfo.InvariantCulture), secret);
            var payload = "{\"op\":\"auth\",\"args\":[\"" + JsonEscape(key) + "\"," + expires.ToString(CultureInfo.InvariantCulture) + ",\"" + signature + "\"]}";
            await SendAsync(connection, payload, token);
        }

        private static async Task SubscribeAsync(ClientWebSocket connection, CancellationToken token)
        {
            // The account topics' acknowledgement sets subscribed. The strategy request carries
            // req_id lynx-strategy so its acknowledgement can be told apart.
            await SendAsync(connection, "{\"op\":\"subscribe\",\"args\":[\"order\",\"execution\",\"position\",\"wallet\"]}", token);
            await SendAsync(connection, "{\"req_id\":\"lynx-strategy\",\"op\":\"subscribe\",\"args\":[\"strategy\"]}", token);
        }

        private async Task ReceiveLoopAsync(ClientWebSocket connection, CancellationToken token, int generation)
        {
            // Frames are read into a 64 KiB buffer and appended to the stream until EndOfMessage,
            // so a message split across frames is published once as a whole.
            var buffer = new byte[65536];
            using (var message = new MemoryStream())
            {
                try
                {
                    while (!token.IsCancellationRequested && connection.State == WebSocketState.Open)
                    {
                        var result = await connection.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close) { inbox.Publish(generation, null, "PRIVATE WS CLOSED"); return; }
                        message.Write(buffer, 0, result.Count);
                        // Caps an assembled message at 2 MiB. The exception is caught below and
                        // published as an error, which leads to a reconnect.
                        if (message.Length > 2 * 1024 * 1024) throw new InvalidDataException("Private event too large");
                        if (!result.EndOfMessage) continue;
                        // GetBuffer returns the backing array, which can be longer than the data,
                        // so only Length bytes are decoded. The stream is then rewound for reuse.
                        inbox.Publish(generation, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length), null);
                        message.SetLength(0);
                        message.Position = 0;
                    }
                    // A socket that left Open without cancellation is reported as closed. After
                    // cancellation nothing is published, because that teardown was deliberate.
                    if (!token.IsCancellationRequested) inbox.Publish(generation, null, "PRIVATE WS CLOSED");
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { inbox.Publish(generation, null, "PRIVATE WS ERROR " + ex.GetType().Name); }
            }
        }

        private async Task PingLoopAsync(ClientWebSocket connection, CancellationToken token, int generation)
        {
            try
            {
                while (!token.IsCancellationRequested && connection.State == WebSocketState.Open)
                {
                    // Pings every 20 seconds. Task.Delay honours the token, so a teardown ends the
                    // wait at once.
                    await Task.Delay(20000, token).ConfigureAwait(false);
                    await SendAsync(connection, "{\"op\":\"ping\"}", token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { inbox.Publish(generation, null, "PRIVATE WS ERROR " + ex.GetType().Name); }
        }

        /// <summary>
        /// Runs the same parser on the calling thread and bypasses the inbox and its generation
        /// tagging.
        /// </summary>
        internal void ReplayPrivateMessage(string json) => ParseMessage(json);

        private void ParseMessage(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            // Only quoted values are read, so topic messages without an op string fall through to
            // the topic check.
            var op = ExtractStringValue(json, "op");
            if (op == "auth")
            {
                // Success is detected by the exact text "success":true with no whitespace. This
                // status does not gate readiness.
                Status = json.Contains("\"success\":true") ? "PRIVATE WS AUTH OK" : "PRIVATE WS AUTH FAIL";
                return;
            }
            if (op == "subscribe")
            {
                // The strategy acknowledgement only logs whether that stream is available and
                // leaves subscribed untouched.
                if (ExtractStringValue(json, "req_id") == "lynx-strategy")
                {
                    ChartTelemetry.Log(
                        "chase_subscription",
                        "",
                        Regex.IsMatch(json, "\"success\"\\s*:\\s*true")
                            ? "strategy stream ready"
                            : "strategy stream unavailable; REST reconciliation active");
                    return;
                }
                // Allows optional whitespace around the colon before true.
                subscribed = Regex.IsMatch(json, "\"success\"\\s*:\\s*true");
                Status = subscribed ? "PRIVATE WS SUBSCRIBED" : "PRIVATE WS SUB FAIL";
                return;
            }

            var topic = ExtractStringValue(json, "topic");
            if (string.IsNullOrEmpty(topic)) return;

            if (topic == "strategy")
            {
                // Strategy events go to a BybitPrivateClient on the same GameObject and are
                // dropped if there is none. They are never appended to orderState.
                GetComponent<BybitPrivateClient>()?.ApplyChaseStream(json);
                return;
            }
            // Every other topic, including wallet and unrecognised ones, is appended to the order
            // state's event log before any parsing.
            orderState?.AppendWsEvent(topic, json);

            // Prefix matching lets suffixed topic names reach the same parser.
            if (topic.StartsWith("order", StringComparison.Ordinal))
            {
                ParseOrderTopic(json);
            }
            else if (topic.StartsWith("execution", StringComparison.Ordinal))
            {
                ParseExecutionTopic(json);
            }
            else if (topic.StartsWith("position", StringComparison.Ordinal))
            {
                ParsePositionTopic(json);
            }
            else if (topic.StartsWith("wallet", StringComparison.Ordinal))
            {
                // Wallet messages only change the status text; no balances are read here.
                Status = "PRIVATE WS WALLET";
            }
        }

        private void ParseOrderTopic(string json)
        {
            // A null envelope or a missing data array becomes an empty array, so the loop does
            // nothing.
            var data = UnityEngine.JsonUtility.FromJson<PrivateEventEnvelope>(json)?.data ?? Array.Empty<PrivateTradeEvent>();
            foreach (var row in data)
            {
                // Rows are skipped unless Linear is true and both orderId and symbol are present.
                // Protection flags follow the main update for the same order.
                if (!row.Linear || string.IsNullOrEmpty(row.orderId) || string.IsNullOrEmpty(row.symbol)) continue;
                orderState?.ApplyOrderUpdate(
                    row.orderLinkId,
                    row.orderId,
                    row.symbol,
                    row.side,
                    row.orderType,
                    PrivateTradeEvent.Number(row.qty),
                    PrivateTradeEvent.Number(row.price),
                    row.orderStatus,
                    row.rejectReason);
                orderState?.SetOrderProtection(
                    row.orderLinkId,
                    row.orderId,
                    row.reduceOnly,
                    row.closeOnTrigger,
                    row.stopOrderType);
            }
            Status = "PRIVATE WS ORDER";
        }

        private void ParseExecutionTopic(string json)
        {
            var data = UnityEngine.JsonUtility.FromJson<PrivateEventEnvelope>(json)?.data ?? Array.Empty<PrivateTradeEvent>();
            foreach (var row in data)
            {
                // Logs a rejection when ApplyExecution returns false. Nothing is applied or logged
                // while orderState is null.
                if (orderState != null && !row.ApplyExecution(orderState, "WS_APPLIED")) ChartTelemetry.Log("private_event_rejected", row.symbol, "topic=execution invalid_or_wrong_category");
            }
            Status = "PRIVATE WS EXECUTION";
        }

        private void ParsePositionTopic(string json)
        {
            var data = UnityEngine.JsonUtility.FromJson<PrivateEventEnvelope>(json)?.data ?? Array.Empty<PrivateTradeEvent>();
            foreach (var row in data)
            {
                // Rejects a row unless it is Linear, has a symbol and has a parseable non-negative
                // size. Buy or Sell is required only when size is above zero, so a size-0 row with
                // any side passes.
                if (!row.Linear || string.IsNullOrEmpty(row.symbol) || !PrivateTradeEvent.TryNumber(row.size, out var size) || size < 0 || (size > 0 && row.side != "Buy" && row.side != "Sell")) { ChartTelemetry.Log("private_position_rejected", row.symbol, "invalid_size_or_side"); continue; }
                // Each TryNumber flag tells the receiver whether the preceding PnL field parsed.
                // Leverage is truncated toward zero, so 12.5 becomes 12.
                orderState?.ApplyPositionUpdate(
                    row.symbol,
                    row.side,
                    PrivateTradeEvent.Number(row.size),
                    PrivateTradeEvent.Number(row.entryPrice),
                    PrivateTradeEvent.Number(row.markPrice),
                    PrivateTradeEvent.Number(row.positionValue),
                    PrivateTradeEvent.Number(row.takeProfit),
                    PrivateTradeEvent.Number(row.stopLoss),
                    (int)PrivateTradeEvent.Number(row.leverage),
                    PrivateTradeEvent.Number(row.unrealisedPnl),
                    PrivateTradeEvent.TryNumber(row.unrealisedPnl, out var _),
                    PrivateTradeEvent.Number(row.curRealisedPnl),
                    PrivateTradeEvent.TryNumber(row.curRealisedPnl, out var _),
                    PrivateTradeEvent.Number(row.cumRealisedPnl),
                    PrivateTradeEvent.TryNumber(row.cumRealisedPnl, out var _),
                    PrivateTradeEvent.Time(row.updatedTime),
                    row.seq);
            }
            Status = "PRIVATE WS POSITION";
        }

        private static async Task SendAsync(ClientWebSocket connection, string payload, CancellationToken token)
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            await connection.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Tears the session down now and schedules a retry 3 seconds later, but only when
        /// credentials are stored.
        /// </summary>
        private void RequestReconnect()
        {
            DisconnectSocketOnly();
            reconnectAtTime = Time.unscaledTime + 3f;
            reconnectRequested = HasCredentials();
        }

        private void DisconnectSocketOnly()
        {
            inbox.Reset();
            subscribed = false;
            // Cancel comes before Dispose so the loops see cancellation. Exceptions from either
            // are swallowed, so the fields below are always cleared.
            try
            {
                cts?.Cancel();
                socket?.Dispose();
            }
            catch (Exception)
            {
            }
            cts = null;
            socket = null;
            IsConnecting = false;
        }

        private bool HasCredentials()
        {
            return !string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(apiSecret);
        }

        private static string ExtractArray(string json, string key)
        {
            var keyIndex = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return string.Empty;
            }

            var start = json.IndexOf('[', keyIndex);
            if (start < 0)
            {
                return string.Empty;
            }

            var depth = 0;
            var inString = false;
            for (var i = start; i < json.Length; i++)
            {
                var ch = json[i];
                if (ch == '"' && (i == 0 || json[i - 1] != '\\'))
                {
                    inString = !inString;
                }
                if (inString)
                {
                    continue;
                }
                if (ch == '[')
                {
                    depth++;
                }
                else if (ch == ']')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return json.Substring(start, i - start + 1);
                    }
                }
            }

            return string.Empty;
        }

        private static string ExtractStringValue(string json, string key)
        {
            // Returns the first "key":"value" value, which cannot contain a quote. For
            // {"op":"auth"} with key op it returns auth, and an unquoted value such as true gives
            // an empty string.
            var match = Regex.Match(json ?? string.Empty, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<v>[^\\\"]*)\\\"");
            return match.Success ? match.Groups["v"].Value : string.Empty;
        }

        private static float ParseFloat(string text)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0f;
        }

        private static int ParseInt(string text)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        private static string Sign(string payload, string secret)
        {
            // Keyed with the UTF-8 secret. The 32-byte hash becomes 64 lowercase hex characters.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        private static string JsonEscape(string value)
        {
            // Backslashes are doubled first, so the backslashes added before quotes are not
            // doubled again.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
