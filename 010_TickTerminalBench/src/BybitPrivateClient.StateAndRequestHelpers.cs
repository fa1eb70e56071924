/*
 * Connects the terminal to the exchange's private account API: it keeps API settings in the data
 * store, aligns a local clock with exchange time before requests are signed, builds
 * linear-contract order JSON with optional take-profit and stop-loss, and reads fields out of raw
 * JSON replies by plain text search. Credentials are restored from the data store and written back
 * by SaveCredentials as one JSON setting. SignedTimestampMs only succeeds after
 * EnsureServerTimeAsync has left the clock ready within 500 ms uncertainty. IsFlatForUpdateAsync
 * combines local exposure flags with paged, signed position and order queries, and answers "not
 * flat" whenever anything is uncertain.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;
using Lynx.Trading;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.Native;
using UnityEngine;
using UnityEngine.Networking;

namespace TickTerminalBench
{
    public sealed partial class BybitPrivateClient : MonoBehaviour
    {
        /// <summary>
        /// Result of an amend request. Every construction writes a trace note with the accept and
        /// reject flags, link id and message, so building one has that side effect even when it is
        /// thrown away.
        /// </summary>
        public readonly struct AmendReceipt
        {
            public readonly bool Accepted, Rejected;
            public readonly string Message;
            public readonly string Id, Symbol;
            public readonly float Price, Qty;
            public readonly int Version, Generation;
            public AmendReceipt(bool accepted, bool rejected, string message, string id = "", string symbol = "", float price = 0f, int version = 0, int generation = 0, float qty = 0f)
            {
                Accepted = accepted; Rejected = rejected; Message = message;
                Id = id; Symbol = symbol; Price = price; Qty = qty; Version = version; Generation = generation;
                OrderCommandTrace.Note("amend_receipt", "accepted=" + accepted + " rejected=" + rejected + " link=" + id + " message=" + message);
            }
        }

        /// <summary>
        /// Three static clients are shared by every instance of the component, so connections are
        /// pooled across instances rather than per object.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private static readonly HttpClient OrderHttp = new HttpClient();
        private static readonly HttpClient UrgentHttp = new HttpClient();
        public string ApiKey { get; private set; } = string.Empty;
        /// <summary>
        /// The account's profile id in trading contexts and accounting records: derived from the
        /// environment and API key as the cancel and chase accounts are, so it names the account
        /// without revealing the key; null without a key.
        /// </summary>
        public string AccountingAccountId => string.IsNullOrWhiteSpace(ApiKey) ? null : Sign((UseTestnet ? "test:" : "main:") + ApiKey, "lynx-accounting-account");
        public string ApiSecret { get; private set; } = string.Empty;
        public bool UseTestnet { get; private set; } = true;
        internal bool PersonalConnectionTestBusy => connectionTestBusy;
        internal bool PersonalRefreshReady => AccountStreamReady && !accountReconciliationBusy;
        /// <summary>
        /// True while any mutation is in flight, a routed entry is busy or queued, order state is
        /// not yet created, or any tracked order has unknown confirmation or is still New or
        /// CancelRequested.
        /// </summary>
        internal bool PersonalCheckPending => pendingMutationRequests > 0 || routedEntryBusy || HasPendingRoutedEntry || orderState == null || orderState.Orders.Any(o => o.ConfirmationUnknown || o.Status == RealOrderStateManager.RealOrderStatus.Accepted || o.Status == RealOrderStateManager.RealOrderStatus.CancelRequested);
        public string AccountReconciliationStatus { get; private set; } = "Awaiting full account reconciliation";
        readonly Dictionary<string, int> amendVersions = new Dictionary<string, int>();
        readonly Dictionary<string, CancellationTokenSource> amendPermits = new Dictionary<string, CancellationTokenSource>();
        CancelJournal cancelJournal = new CancelJournal();
        List<ChaseEntry> chaseEntries = new List<ChaseEntry>();
        int lastSessionClientGeneration = -1;
        int lastSessionStreamGeneration = int.MinValue;
        internal TimeSpan ExecutionRecoveryTimeout = TimeSpan.FromSeconds(15);
        readonly List<OrderRecovery> orderRecoveries = new List<OrderRecovery>();
        readonly Dictionary<string, (string symbol,CancellationTokenSource permit)> entryPermits = new Dictionary<string, (string,CancellationTokenSource)>();
        readonly HashSet<string> preparingInstruments = new HashSet<string>();
        readonly Dictionary<string, double> nextPreparation = new Dictionary<string, double>();
        public AccountWalletState Wallet { get; } = new AccountWalletState();
        int walletRequestGeneration = -1;
        /// <summary>
        /// Read once when the component is created. While it is true, restored settings never turn
        /// trading on.
        /// </summary>
        readonly bool contractExecutionAtCreation = TerminalExchangeSessions.ContractExecutionOptIn;
        CancellationTokenSource accountRequests = new CancellationTokenSource();
        string statusValue = "API not configured";
        public string LastResponse { get; private set; } = string.Empty;
        readonly Dictionary<string, (int Leverage, int Generation, double At)> confirmedLeverage = new Dictionary<string, (int Leverage, int Generation, double At)>();
        [Serializable] sealed class A02UidEnvelope { public int retCode; public A02UidResult result; }
        [Serializable] sealed class A02UidResult { public long userID; }
        /// <summary>
        /// Next and Attempts are marked NonSerialized, so JsonUtility leaves them out of the saved
        /// journal and they come back as 0 after a reload.
        /// </summary>
        [Serializable] internal sealed class CancelIntent { public string Symbol; public string Id; public bool ExchangeId; [NonSerialized] public long Next; [NonSerialized] public int Attempts; }
        [Serializable] sealed class CancelJournal { public List<CancelIntent> Entries = new List<CancelIntent>(); }
        [Serializable] sealed class CancelOrder { public string orderLinkId, orderId, symbol, side, orderType, qty, price, orderStatus, rejectReason; }
        [Serializable] sealed class CancelOrders { public CancelOrder[] list; }
        [Serializable] sealed class CancelReply { public int retCode; public CancelOrders result; }
        [Serializable] sealed class ChaseJournal { public List<ChaseEntry> Entries = new List<ChaseEntry>(); }
        [Serializable] sealed class StrategyRow { public string strategyId, symbol, category, strategyType, side, size, status, createdTimeE3, updatedTimeE3, chaseOrderPrice, executedSize, maxChasePrice, terminateRemark, chasePercentE4; public bool reduceOnly; }
        [Serializable] sealed class StrategyPage { public StrategyRow[] list; public string nextCursor, strategyId; }
        [Serializable] sealed class StrategyReply { public int retCode; public string retMsg; public StrategyPage result; }
        [Serializable] sealed class StrategyStream { public StrategyRow[] data; }
        [Serializable] sealed class StrategyOrderRow { public string orderId, symbol, side, size, price, status; }
        [Serializable] sealed class StrategyOrderPage { public StrategyOrderRow[] list; public string nextCursor; }
        [Serializable] sealed class StrategyOrdersReply { public int retCode; public StrategyOrderPage result; }
        [Serializable] sealed class ChasePositionRow { public string symbol, side, size, avgPrice, stopLoss, takeProfit; }
        [Serializable] sealed class ChasePositionPage { public ChasePositionRow[] list; }
        [Serializable] sealed class ChasePositionsReply { public int retCode; public ChasePositionPage result; }
        [Serializable] sealed class EntryOrderRow { public string symbol, orderId, orderLinkId, side, orderType, qty, price, orderStatus, stopOrderType; public bool reduceOnly, closeOnTrigger; }
        [Serializable] sealed class EntryOrderPage { public EntryOrderRow[] list; public string nextPageCursor; }
        [Serializable] sealed class EntryOrdersReply { public int retCode; public EntryOrderPage result; }
        sealed class OrderRecovery { public string Id; public int Generation; public bool ExchangeId, Force; public long Next; }
        [Serializable] sealed class SizingTicker { public string symbol, ask1Price; }
        [Serializable] sealed class SizingTickers { public string category; public SizingTicker[] list; }
        [Serializable] sealed class SizingTickerReply { public int retCode; public long time; public SizingTickers result; }
        [Serializable] sealed class CredentialsStore { public string ApiKey, ApiSecret; public bool TradingEnabled, UseTestnet = true; }
        [Serializable] sealed class SizingCoin { public string coin, equity, usdValue, walletBalance, totalPositionIM, totalOrderIM, locked, bonus, spotBorrow; }
        [Serializable] sealed class SizingAccount { public string totalEquity, totalAvailableBalance; public SizingCoin[] coin; }
        [Serializable] sealed class SizingWalletResult { public SizingAccount[] list; }
        [Serializable] sealed class SizingWalletReply { public int retCode; public long time; public SizingWalletResult result; }
        [Serializable] sealed class UpdateFlatItem { public string size, orderId; }
        [Serializable] sealed class UpdateFlatResult { public UpdateFlatItem[] list; public string nextPageCursor; }
        [Serializable] sealed class UpdateFlatReply { public UpdateFlatResult result; }

        /// <summary>
        /// Fails closed: a timeout, a non-zero retCode, an unparsable reply, a non-zero position
        /// size or more than 100 pages all return false. Only full success over both endpoints
        /// returns true. Without credentials there is nothing to query, so it returns true at once.
        /// </summary>
        public async Task<bool> IsFlatForUpdateAsync()
        {
            if (!HasCredentials) return true;
            // Local exposure is checked first, so no request is sent when chase orders or
            // unsettled accounting already rule out an update.
            if (HasChaseExposure() || HasPendingAccounting) return false;
            foreach (var endpoint in new[] { "/v5/position/list", "/v5/order/realtime" })
            {
                var cursor = string.Empty;
                for (int pages = 0; ;)
                {
                    if (++pages > 100) return false;
                    // The cursor is URL-escaped because it is sent back exactly as the exchange
                    // returned it. Only the order endpoint gets openOnly=0.
                    var query = "category=linear&settleCoin=USDT&limit=50" + (endpoint.EndsWith("realtime") ? "&openOnly=0" : "") + (cursor.Length > 0 ? "&cursor=" + Uri.EscapeDataString(cursor) : "");
                    var request = SendSignedAsync(HttpMethod.Get, endpoint, query, string.Empty);
                    // A request slower than 15 s counts as not flat. The request is abandoned, not
                    // cancelled, and may still finish in the background.
                    if (await Task.WhenAny(request, Task.Delay(15000)) != request) return false;
                    var raw = await request;
                    if (!IsBybitOk(raw)) return false;
                    var reply = JsonUtility.FromJson<UpdateFlatReply>(raw);
                    if (reply?.result?.list == null) return false;
                    foreach (var item in reply.result.list)
                    {
                        // Any row from the order endpoint, on any page, means an open order
                        // exists.
                        if (endpoint.EndsWith("realtime")) return false;
                        // Position rows are listed even when empty, so each size must parse and
                        // equal exactly 0. A size of "0.001" or an unparsable size returns false.
                        if (!decimal.TryParse(item.size, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) || size != 0m) return false;
                    }
                    cursor = reply.result.nextPageCursor ?? string.Empty;
                    if (cursor.Length == 0) break;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns at once when the clock already meets the same 500 ms bound that
        /// SignedTimestampMs demands.
        /// </summary>
        async Task EnsureServerTimeAsync(CancellationToken token)
        {
            if (ExchangeClock.IsReady && ExchangeClock.UncertaintyMs <= 500.0) return;
            // The generation and start time are captured before the request, so the observation
            // brackets the full round trip and can be dropped if the account changed while it was
            // in flight.
            var generation = connectionGeneration;
            var startMono = ExchangeClock.MonotonicMs;
            try
            {
                using var response = await Transport.GetAsync(BaseUrl() + "/v5/market/time", token);
                var raw = await response.Content.ReadAsStringAsync();
                token.ThrowIfCancellationRequested();
                // This exception is raised inside the try, so it is caught below and only recorded
                // as a warning; the clock is left unobserved.
                if (generation != connectionGeneration) throw new InvalidOperationException("Account changed during clock preparation");
                long local = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                long exchange = ExtractTimeMs(raw);
                // A reply with no usable time field (0) leaves the clock unchanged.
                if (exchange > 0) ExchangeClock.Observe(exchange, startMono, ExchangeClock.MonotonicMs, local);
            }
            catch (Exception clockProblem) { token.ThrowIfCancellationRequested(); LastResponse = "Time sync warning: " + clockProblem.Message; }
        }

        /// <summary>
        /// Throws rather than signing with a doubtful time. The returned value is 250 ms behind the
        /// estimated exchange time.
        /// </summary>
        long SignedTimestampMs()
        {
            if (!ExchangeClock.IsReady || ExchangeClock.UncertaintyMs > 500.0)
                throw new InvalidOperationException("Exchange clock not ready");
            return ExchangeClock.UtcNowMs - 250;
        }

        string BaseUrl() => UseTestnet ? TestnetRestBaseUrl : MainnetRestBaseUrl;

        void LoadCredentials()
        {
            var json = dataStore.GetSetting("bybit_private_json", string.Empty);
            RestoreCredentials(json);
        }

        /// <summary>
        /// Missing key or secret become empty strings. A parse failure reports only the exception
        /// type name in Status, so the settings text never appears in the status line.
        /// </summary>
        void RestoreCredentials(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                var store = JsonUtility.FromJson<CredentialsStore>(json);
                if (store == null) return;
                ApiKey = store.ApiKey ?? string.Empty;
                ApiSecret = store.ApiSecret ?? string.Empty;
                UseTestnet = store.UseTestnet;
                TradingEnabled = !contractExecutionAtCreation && store.TradingEnabled;
                Status = HasCredentials ? "API settings loaded" : "API not configured";
            }
            catch (Exception problem) { Status = "API settings load error: " + problem.GetType().Name; }
        }

        /// <summary>
        /// Writes the key and secret under the same setting LoadCredentials reads, so a save
        /// followed by a load round-trips every field.
        /// </summary>
        void SaveCredentials() => dataStore.SetSetting("bybit_private_json", SerializeCredentials());

        string SerializeCredentials()
        {
            return JsonUtility.ToJson(new CredentialsStore { ApiKey = ApiKey, ApiSecret = ApiSecret, UseTestnet = UseTestnet, TradingEnabled = TradingEnabled });
        }

        /// <summary>
        /// Fetches nothing. It only reports whether cached rules for the symbol are fresh on the
        /// current network, and returns an already completed task. When the rules are stale it sets
        /// Status to a not-sent message.
        /// </summary>
        Task<bool> EnsureInstrumentRulesAsync(string symbol)
        {
            using var stage = OrderCommandTrace.MeasureStage("S02");
            var ready = instrumentRules != null && instrumentRules.IsFresh(symbol, UseTestnet);
            if (!ready) { Status = "ORDER NOT SENT | instrument rules loading"; LastResponse = Status; }
            return Task.FromResult(ready);
        }

        /// <summary>
        /// The JSON is built by hand. Only symbol and orderLinkId pass through JsonEscape.
        /// </summary>
        string BuildOrderJson(string symbol, string side, string orderType, float qty, float price, float referencePrice, bool isLong, float takeProfitPercent, float stopLossPercent, string orderLinkId, float manualTakeProfit = 0f)
        {
            using var stage = OrderCommandTrace.MeasureStage("S05");
            var fields = new List<string>
            {
                "\"category\":\"linear\"",
                "\"symbol\":\"" + JsonEscape(symbol) + "\"",
                "\"side\":\"" + side + "\"",
                "\"orderType\":\"" + orderType + "\"",
                "\"qty\":\"" + FormatQty(qty) + "\"",
                "\"timeInForce\":\"" + (orderType == "Limit" ? "GTC" : "IOC") + "\"",
                "\"positionIdx\":0",
                "\"orderLinkId\":\"" + JsonEscape(orderLinkId) + "\""
            };
            // The limit price is rounded by the instrument rules when they are loaded; otherwise
            // the raw price is sent.
            if (orderType == "Limit")
            {
                var boundedPrice = instrumentRules != null ? instrumentRules.NormalizePrice(symbol, price) : price;
                fields.Add("\"price\":\"" + FormatPrice(boundedPrice) + "\"");
            }
            // Take-profit and stop-loss are attached only when a positive reference price is
            // given.
            if (referencePrice > 0f)
            {
                // Percent inputs are clamped to 0.01..100. Example: long, reference 100,
                // take-profit 2, stop-loss 1 gives target 0.02 and risk 0.01, so take-profit is
                // 102 and stop-loss is 99. A short with the same inputs gives 98 and 101.
                var target = Mathf.Clamp(takeProfitPercent, 0.01f, 100f) * 0.01f;
                var risk = Mathf.Clamp(stopLossPercent, 0.01f, 100f) * 0.01f;
                // For shorts the factor is floored at 0.0001, so a 100% target yields reference ×
                // 0.0001 instead of zero or a negative price.
                var computedTakeProfit = isLong ? referencePrice * (1f + target) : referencePrice * Mathf.Max(0.0001f, 1f - target);
                var takeProfit = TradeStateSimulator.ValidManualTakeProfit(manualTakeProfit, referencePrice, isLong);
                // A positive value from ValidManualTakeProfit replaces the percent-based
                // take-profit. It is still rounded by the instrument rules below.
                if (takeProfit > 0f) computedTakeProfit = takeProfit;
                var computedStopLoss = isLong ? referencePrice * Mathf.Max(0.0001f, 1f - risk) : referencePrice * (1f + risk);
                if (instrumentRules != null)
                {
                    computedTakeProfit = instrumentRules.NormalizePrice(symbol, computedTakeProfit);
                    computedStopLoss = instrumentRules.NormalizePrice(symbol, computedStopLoss);
                }
                fields.Add("\"takeProfit\":\"" + FormatPrice(computedTakeProfit) + "\"");
                fields.Add("\"stopLoss\":\"" + FormatPrice(computedStopLoss) + "\"");
                fields.Add("\"tpTriggerBy\":\"LastPrice\"");
                fields.Add("\"slTriggerBy\":\"LastPrice\"");
            }
            return "{" + string.Join(",", fields) + "}";
        }

        /// <summary>
        /// The sequence wraps from 9999 to 0. Ids are unique only while fewer than 10000 are made
        /// within the same millisecond. Example: prefix "E" gives "TTB-E-&lt;millis&gt;-0001" on
        /// the first call.
        /// </summary>
        string NextOrderLinkId(string prefix)
        {
            orderSequence = (orderSequence + 1) % 10000;
            var millis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            return "TTB-" + prefix + "-" + millis + "-" + orderSequence.ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Hex-encoded HMAC-SHA256 of the payload, 64 lowercase characters. A null secret or
        /// payload is treated as empty.
        /// </summary>
        static string Sign(string payload, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A plain text match: the reply must contain "retCode":0 with no space after the colon.
        /// </summary>
        static bool IsBybitOk(string response) => response != null && response.Contains("\"retCode\":0");

        /// <summary>
        /// Returns the text between the first pair of quotes after the first "retMsg" key. If the
        /// key or the quotes are missing, it falls back to the trimmed raw reply.
        /// </summary>
        static string ExtractRetMsg(string response)
        {
            if (string.IsNullOrEmpty(response)) return "empty response";
            var key = "\"retMsg\"";
            var keyIndex = response.IndexOf(key, StringComparison.Ordinal);
            if (keyIndex < 0) return TrimResponse(response);
            var colonIndex = response.IndexOf(':', keyIndex + key.Length);
            var firstQuote = colonIndex >= 0 ? response.IndexOf('"', colonIndex + 1) : -1;
            var secondQuote = firstQuote >= 0 ? response.IndexOf('"', firstQuote + 1) : -1;
            if (firstQuote < 0 || secondQuote <= firstQuote) return TrimResponse(response);
            return response.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
        }

        static string TrimResponse(string response)
        {
            if (string.IsNullOrEmpty(response)) return string.Empty;
            // Replies over 240 characters keep the first 240 and gain "...".
            return response.Length <= 240 ? response : response.Substring(0, 240) + "...";
        }

        /// <summary>
        /// Tries a numeric "time" in milliseconds, then a quoted "timeNano" divided by 1,000,000,
        /// then a quoted "timeSecond" times 1000. Example: timeSecond "12" gives 12000. Returns 0
        /// when none parses to a positive number.
        /// </summary>
        static long ExtractTimeMs(string response)
        {
            long rawMs = ExtractLongValue(response, "time");
            if (rawMs > 0) return rawMs;
            if (long.TryParse(ExtractStringValue(response, "timeNano"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nano) && nano > 0) return nano / 1000000;
            if (long.TryParse(ExtractStringValue(response, "timeSecond"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var second) && second > 0) return second * 1000;
            return 0;
        }

        static long ExtractLongValue(string response, string key)
        {
            if (string.IsNullOrEmpty(response)) return 0;
            // The closing quote in the search key stops "time" from matching inside "timeNano" or
            // "timeSecond".
            var quotedKey = "\"" + key + "\"";
            var keyIndex = response.IndexOf(quotedKey, StringComparison.Ordinal);
            if (keyIndex < 0) return 0;
            var colonIndex = response.IndexOf(':', keyIndex + quotedKey.Length);
            if (colonIndex < 0) return 0;
            var start = colonIndex + 1;
            while (start < response.Length && char.IsWhiteSpace(response[start])) start++;
            var end = start;
            while (end < response.Length && char.IsDigit(response[end])) end++;
            return end > start && long.TryParse(response.Substring(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        /// <summary>
        /// Returns the first quoted value after the first occurrence of the key anywhere in the
        /// text, nested objects included. Returns an empty string when the key or quotes are
        /// missing.
        /// </summary>
        static string ExtractStringValue(string response, string key)
        {
            if (string.IsNullOrEmpty(response)) return string.Empty;
            var quotedKey = "\"" + key + "\"";
            var keyIndex = response.IndexOf(quotedKey, StringComparison.Ordinal);
            if (keyIndex < 0) return string.Empty;
            var colonIndex = response.IndexOf(':', keyIndex + quotedKey.Length);
            var firstQuote = colonIndex >= 0 ? response.IndexOf('"', colonIndex + 1) : -1;
            var secondQuote = firstQuote >= 0 ? response.IndexOf('"', firstQuote + 1) : -1;
            if (firstQuote < 0 || secondQuote <= firstQuote) return string.Empty;
            return response.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
        }

        /// <summary>
        /// Both formatters use invariant culture and at most 8 decimals. Quantity is floored at
        /// 0.000001 and price at 0.00000001, so a zero quantity is sent as "0.000001".
        /// </summary>
        static string FormatQty(float value) => Mathf.Max(0.000001f, value).ToString("0.########", CultureInfo.InvariantCulture);
        static string FormatPrice(float value) => Mathf.Max(0.00000001f, value).ToString("0.########", CultureInfo.InvariantCulture);
        /// <summary>
        /// Escapes only backslashes and double quotes; other control characters pass through
        /// unchanged.
        /// </summary>
        static string JsonEscape(string value) => (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        /// <summary>
        /// Null becomes empty. Example: " btcusdt " becomes "BTCUSDT".
        /// </summary>
        static string NormalizeSymbol(string symbol) => (symbol ?? string.Empty).Trim().ToUpperInvariant();
    }
}
