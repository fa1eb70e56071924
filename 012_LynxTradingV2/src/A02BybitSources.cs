/*
 * Reads the facts and order observations A02 needs from the exchange's v5 REST API for one set of
 * credentials, and signs create requests for them. ReadAsync samples the server clock, then reads
 * the instrument, account mode, USDT wallet, positions and open orders of the scope's symbol into
 * one A02Facts bundle. QueryAsync reads the order by its orderLinkId, the position and its partial
 * TP/SL orders into an A02Observation. Private reads are signed GETs; SignRequest signs the exact
 * prepared body. Every read is a fresh request, so nothing here caches a decision.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Lynx.TradingV2
{
    public sealed class A02BybitSources : IA02Sources, IDisposable
    {
        readonly string apiKey, apiSecret, environment, feePolicy;
        readonly decimal feeRate;
        readonly Func<double> now;
        readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Server minus local wall clock in ms, taken from the last server-time read; signed reads
        /// stamp their requests with it.
        /// </summary>
        long offsetMs;
        long epoch, revision;

        public A02BybitSources(string apiKey, string apiSecret, string environment, decimal feeRate, string feePolicy, Func<double> now)
        {
            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(apiSecret) || (environment != "mainnet" && environment != "testnet") || now == null) throw new ArgumentException("Bybit credentials/environment required");
            this.apiKey = apiKey; this.apiSecret = apiSecret; this.environment = environment; this.feeRate = feeRate; this.feePolicy = feePolicy; this.now = now;
        }

        public bool MatchesProfile(string key, string secret, string env) => key == apiKey && secret == apiSecret && env == environment;

        /// <summary>
        /// The UID of the key's account; a reply without a positive userID throws.
        /// </summary>
        public async Task<string> AccountUidAsync(CancellationToken cancellation)
        {
            await ServerTimeAsync(cancellation).ConfigureAwait(false);
            var reply = Ok(JsonUtility.FromJson<ApiReply>(await GetAsync("/v5/user/query-api", "", true, cancellation).ConfigureAwait(false)));
            if (reply.result == null || reply.result.userID <= 0) throw new InvalidOperationException("Bybit UID unavailable");
            return reply.result.userID.ToString(CultureInfo.InvariantCulture);
        }

        public async Task<A02Facts> ReadAsync(A02Scope original, CancellationToken cancellation)
        {
            if (original.Environment != environment) throw new InvalidOperationException("Source environment mismatch");
            long bundle = Interlocked.Increment(ref epoch);
            // The server time lies between the request and the reply, so at SampleAt it is at least
            // the reported time and at most that plus the round trip.
            double sent = now(); long server = await ServerTimeAsync(cancellation).ConfigureAwait(false); double sample = now();
            string symbol = "category=linear&symbol=" + original.Symbol;
            string instrumentText = await GetAsync("/v5/market/instruments-info", symbol, false, cancellation).ConfigureAwait(false);
            string accountText = await GetAsync("/v5/account/info", "", true, cancellation).ConfigureAwait(false);
            string walletText = await GetAsync("/v5/account/wallet-balance", "accountType=UNIFIED&coin=USDT", true, cancellation).ConfigureAwait(false);
            string positionText = await GetAsync("/v5/position/list", symbol, true, cancellation).ConfigureAwait(false);
            string orderText = await GetAsync("/v5/order/realtime", symbol, true, cancellation).ConfigureAwait(false);
            var instrument = First(Ok(JsonUtility.FromJson<ApiReply>(instrumentText)).result?.list);
            var account = Ok(JsonUtility.FromJson<ApiReply>(accountText)).result;
            var wallet = First(Ok(JsonUtility.FromJson<ApiReply>(walletText)).result?.list);
            var positions = Ok(JsonUtility.FromJson<ApiReply>(positionText)).result?.list ?? new Item[0];
            var orders = Ok(JsonUtility.FromJson<ApiReply>(orderText)).result?.list;
            if (instrument == null || instrument.priceFilter == null || instrument.lotSizeFilter == null || account == null || wallet == null || orders == null)
                return Incomplete(original, bundle, sample, server, "Instrument/account facts unavailable");
            var rules = new A02Rules(Dec(instrument.priceFilter.tickSize), Dec(instrument.lotSizeFilter.qtyStep), Dec(instrument.lotSizeFilter.minOrderQty), Dec(instrument.lotSizeFilter.maxOrderQty), Dec(instrument.lotSizeFilter.minNotionalValue), Dec(instrument.priceFilter.minPrice), Dec(instrument.priceFilter.maxPrice));
            // One-way mode has a single positionIdx 0 leg; complete hedge mode has legs 1 and 2 and
            // a long goes to leg 1. Anything else is unsupported (-1).
            bool oneWay = false, buyLeg = false, sellLeg = false, flat = true;
            foreach (var p in positions) { oneWay |= p.positionIdx == 0; buyLeg |= p.positionIdx == 1; sellLeg |= p.positionIdx == 2; flat &= Dec(p.size) == 0m; }
            int positionIdx = oneWay && !buyLeg && !sellLeg ? 0 : !oneWay && buyLeg && sellLeg ? 1 : -1;
            // UTA 2.0 (status 5 or 6) with cross or isolated margin on a trading USDT perpetual.
            bool supported = (account.unifiedMarginStatus == 5 || account.unifiedMarginStatus == 6) && (account.marginMode == "REGULAR_MARGIN" || account.marginMode == "ISOLATED_MARGIN")
                && instrument.status == "Trading" && instrument.settleCoin == "USDT" && instrument.contractType == "LinearPerpetual";
            var usdt = First(wallet.coin);
            decimal available = Dec(wallet.totalAvailableBalance);
            if (usdt != null) available = Math.Min(available, Dec(usdt.walletBalance) - Dec(usdt.totalPositionIM) - Dec(usdt.totalOrderIM) - Dec(usdt.locked));
            string bundleId = A02Hash.Fields("a02-bundle-v1", instrumentText, accountText, walletText, positionText, orderText);
            return new A02Facts(original, rules, bundleId, bundle, true, supported, flat, orders.Length == 0, true, available, feeRate, positionIdx, feePolicy, sample, server, server + Math.Max(0d, (sample - sent) * 1000d));
        }

        A02Facts Incomplete(A02Scope original, long bundle, double sample, long server, string error) => new A02Facts(original, null, "", bundle, false, false, false, false, false, 0m, feeRate, -1, feePolicy, sample, server, server, error);

        public async Task<A02Observation> QueryAsync(PreparedTerms original, string nativeOrderId, CancellationToken cancellation)
        {
            var scope = original.Capture.Scope; string symbol = "category=linear&symbol=" + scope.Symbol;
            await ServerTimeAsync(cancellation).ConfigureAwait(false);
            // An order leaves realtime some time after it closes, so history is read when realtime
            // no longer has it.
            Item order = null; string orderText = "";
            foreach (var path in new[] { "/v5/order/realtime", "/v5/order/history" })
            {
                orderText = await GetAsync(path, symbol + "&orderLinkId=" + original.NativeClientId, true, cancellation).ConfigureAwait(false);
                order = Array.Find(Ok(JsonUtility.FromJson<ApiReply>(orderText)).result?.list ?? new Item[0], o => o.orderLinkId == original.NativeClientId);
                if (order != null) break;
            }
            if (order == null) return null;
            string positionText = await GetAsync("/v5/position/list", symbol, true, cancellation).ConfigureAwait(false);
            string protectionText = await GetAsync("/v5/order/realtime", symbol + "&orderFilter=tpslOrder", true, cancellation).ConfigureAwait(false);
            string walletText = await GetAsync("/v5/account/wallet-balance", "accountType=UNIFIED&coin=USDT", true, cancellation).ConfigureAwait(false);
            var position = Array.Find(Ok(JsonUtility.FromJson<ApiReply>(positionText)).result?.list ?? new Item[0], p => p.positionIdx == original.PositionIdx);
            bool walletRead = First(Ok(JsonUtility.FromJson<ApiReply>(walletText)).result?.list) != null;
            decimal tp = 0m, sl = 0m;
            foreach (var o in Ok(JsonUtility.FromJson<ApiReply>(protectionText)).result?.list ?? new Item[0])
            {
                if (o.positionIdx != original.PositionIdx || o.side != "Sell") continue;
                if (o.stopOrderType == "PartialTakeProfit" || o.stopOrderType == "TakeProfit") tp += Dec(o.qty);
                else if (o.stopOrderType == "PartialStopLoss" || o.stopOrderType == "StopLoss") sl += Dec(o.qty);
            }
            decimal size = position == null ? 0m : Dec(position.size);
            A02State state = order.orderStatus == "New" || order.orderStatus == "Untriggered" ? A02State.Working : order.orderStatus == "PartiallyFilled" ? A02State.PartiallyFilled
                : order.orderStatus == "Filled" ? A02State.Filled : order.orderStatus == "Rejected" ? A02State.Rejected
                : order.orderStatus == "Cancelled" || order.orderStatus == "PartiallyFilledCanceled" || order.orderStatus == "Deactivated" ? A02State.Cancelled : A02State.Unknown;
            string bundleId = A02Hash.Fields("a02-observation-v1", orderText, positionText, protectionText, walletText);
            return new A02Observation(scope, order.orderLinkId, order.orderId, bundleId, Interlocked.Increment(ref revision), state, Dec(order.price), Dec(order.qty), Dec(order.cumExecQty), Dec(order.avgPrice), size, tp, sl, true,
                reconciled: position != null, flat: size == 0m, freshCapacity: walletRead, positionAverage: position == null ? 0m : Dec(position.avgPrice), positionVerified: position != null);
        }

        public A02CreateRequest SignRequest(PreparedTerms original, long verifiedTimestampMs)
        {
            if (original.Capture.Scope.Environment != environment) throw new InvalidOperationException("Signer environment mismatch");
            return new A02CreateRequest(original, verifiedTimestampMs, apiKey, Sign(verifiedTimestampMs, original.Payload));
        }

        /// <summary>
        /// Lowercase hex HMAC-SHA256, keyed by the secret, of timestamp, key, receive window and
        /// the query string or body, joined with no separators.
        /// </summary>
        string Sign(long timestampMs, string payload)
        {
            string text = timestampMs.ToString(CultureInfo.InvariantCulture) + apiKey + A02CreateRequest.ReceiveWindowMs.ToString(CultureInfo.InvariantCulture) + payload;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(apiSecret))) return A02Hash.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        async Task<long> ServerTimeAsync(CancellationToken cancellation)
        {
            var reply = Ok(JsonUtility.FromJson<ApiReply>(await GetAsync("/v5/market/time", "", false, cancellation).ConfigureAwait(false)));
            if (reply.time <= 0) throw new InvalidOperationException("Bybit server time unavailable");
            Interlocked.Exchange(ref offsetMs, reply.time - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return reply.time;
        }

        async Task<string> GetAsync(string path, string query, bool signed, CancellationToken cancellation)
        {
            using (var message = new HttpRequestMessage(HttpMethod.Get, A02CreateRequest.BaseUrl(environment) + path + (query.Length > 0 ? "?" + query : "")))
            {
                if (signed)
                {
                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Interlocked.Read(ref offsetMs);
                    message.Headers.TryAddWithoutValidation("X-BAPI-API-KEY", apiKey);
                    message.Headers.TryAddWithoutValidation("X-BAPI-TIMESTAMP", timestamp.ToString(CultureInfo.InvariantCulture));
                    message.Headers.TryAddWithoutValidation("X-BAPI-RECV-WINDOW", A02CreateRequest.ReceiveWindowMs.ToString(CultureInfo.InvariantCulture));
                    message.Headers.TryAddWithoutValidation("X-BAPI-SIGN", Sign(timestamp, query));
                }
                using (var response = await http.SendAsync(message, cancellation).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Bybit " + path + " HTTP " + (int)response.StatusCode);
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }

        static ApiReply Ok(ApiReply reply)
        {
            if (reply == null || reply.retCode != 0) throw new InvalidOperationException("Bybit retCode " + (reply?.retCode.ToString(CultureInfo.InvariantCulture) ?? "missing") + " " + reply?.retMsg);
            return reply;
        }

        static T First<T>(T[] items) where T : class => items != null && items.Length > 0 ? items[0] : null;

        /// <summary>
        /// Bybit sends numbers as strings; an empty or missing one reads as zero.
        /// </summary>
        static decimal Dec(string text) => string.IsNullOrEmpty(text) ? 0m : decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        public void Dispose() => http.Dispose();

        [Serializable] sealed class ApiReply { public int retCode; public string retMsg; public Result result; public long time; }
        [Serializable] sealed class Result { public long userID; public int unifiedMarginStatus; public string marginMode; public Item[] list; }
        [Serializable] sealed class PriceFilter { public string tickSize, minPrice, maxPrice; }
        [Serializable] sealed class LotSizeFilter { public string qtyStep, minOrderQty, maxOrderQty, minNotionalValue; }
        [Serializable] sealed class Coin { public string walletBalance, totalPositionIM, totalOrderIM, locked; }
        /// <summary>
        /// One entry of a result list: an instrument, a wallet account, a position or an order,
        /// each reply filling the fields it has.
        /// </summary>
        [Serializable] sealed class Item
        {
            public string status, settleCoin, contractType, totalAvailableBalance, size, avgPrice, orderId, orderLinkId, orderStatus, price, qty, cumExecQty, side, stopOrderType;
            public int positionIdx;
            public PriceFilter priceFilter; public LotSizeFilter lotSizeFilter; public Coin[] coin;
        }
    }
}
