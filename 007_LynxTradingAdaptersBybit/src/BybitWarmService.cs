/*
 * Builds trading-readiness facts for one linear instrument through a fixed chain of rate-limited
 * reads: clock, instrument rules, account info, unified wallet, positions and open orders. It
 * publishes those facts selectively and passes the rules, position rows and configuration replies
 * to the bound contract adapter.
 * Private stream topics mark only the facets they can change as dirty (order: orders; execution:
 * orders and positions; position: positions and configuration; wallet: balance), so the rest of
 * the facts stay usable until the next refresh. It also serves the passive clock, wallet and
 * position reads and the account-wide open-order inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.Bybit
{
    public sealed class BybitWarmService : NativeWarmService
    {
        private static readonly NativeReadinessDirty[] facets =
        {
            NativeReadinessDirty.Market, NativeReadinessDirty.Orders, NativeReadinessDirty.Positions,
            NativeReadinessDirty.Balance, NativeReadinessDirty.Configuration
        };
        private readonly BybitNativeHttp http;
        /// <summary>
        /// Bound once through BindAdapter, which also hands it this service's position observations;
        /// binding a different instance later throws.
        /// </summary>
        private BybitContractAdapter adapter;
        /// <summary>
        /// The venue must be Bybit and the transport must point at the REST origin of the
        /// context's environment. The adapter, if given, is bound last.
        /// </summary>
        public BybitWarmService(TradingContext context, long generation, BybitNativeHttp http,
            IExecutionClock clock, NativeQuotaScheduler limiter, string nativeUid, Func<bool> currentLease,
            Func<bool> entitled, Func<bool> recoveryReady, BybitContractAdapter adapter = null)
            : base(context, generation, clock, limiter, nativeUid, currentLease, entitled, recoveryReady)
        {
            if (context.Connection.Venue.Exchange != "BYBIT" || http == null ||
                !BybitNativeHttp.IsVenueOrigin(http.Origin, context.Connection.Venue.Environment == ExchangeEnvironment.Testnet))
                throw new ArgumentException("Scoped Bybit origin required");
            this.http = http;
            limiter.Define("bybit:ip", 600, 5000);
            EnableSelectiveReadiness();
            if (adapter != null) BindAdapter(adapter);
        }
        public void BindAdapter(BybitContractAdapter value)
        {
            if (value == null || !value.Context.Equals(Context) || value.Generation != Generation ||
                (adapter != null && !ReferenceEquals(adapter, value))) throw new ArgumentException("Foreign warm adapter");
            adapter = value; value.BindProtectionPositions(this);
        }
        /// <summary>
        /// Throws unless this service owns the context and generation and holds a fresh position
        /// observation for the instrument.
        /// </summary>
        public void RequireFreshPositionObservation(TradingContext context, long generation, InstrumentKey instrument)
        {
            if (!context.Equals(Context) || generation != Generation || !TryGetPositionObservation(instrument, out _, out _))
                throw new InvalidOperationException("Fresh native position observation required");
        }
        /// <summary>
        /// Marks the facets a private topic can change as dirty, per symbol named by its rows, or
        /// account-wide when no row names one. Messages from another generation, or without a
        /// current lease, are ignored.
        /// </summary>
        public void ObservePrivateJson(string json, long generation)
        {
            if (generation != Generation || !CurrentLease()) return;
            XElement message = NativeJson.Parse(json);
            string topic = NativeJson.Text(message, "topic").Split('.')[0];
            NativeReadinessDirty affected = topic == "order" ? NativeReadinessDirty.Orders
                : topic == "execution" ? NativeReadinessDirty.Orders | NativeReadinessDirty.Positions
                : topic == "position" ? NativeReadinessDirty.Positions | NativeReadinessDirty.Configuration
                : topic == "wallet" ? NativeReadinessDirty.Balance : NativeReadinessDirty.None;
            if (affected == NativeReadinessDirty.None) return;
            string[] symbols = (message.Element("data")?.Elements("item") ?? Enumerable.Empty<XElement>())
                .Select(row => NativeJson.Text(row, "symbol")).Where(symbol => symbol.Length > 0).Distinct().ToArray();
            if (symbols.Length == 0) DirtyReadiness(null, affected, "bybit.ws." + topic);
            foreach (string symbol in symbols)
                DirtyReadiness(new InstrumentKey(Context.Connection.Venue, "LINEAR", symbol), affected, "bybit.ws." + topic);
        }
        /// <summary>
        /// One read through the quota scheduler: the shared IP bucket plus a per-uid bucket for the
        /// path. The sending callback runs after admission, just before the request goes out. A
        /// 403 suspends the IP bucket, code 10006 the path bucket, and any non-zero code throws.
        /// </summary>
        private async Task<string> Read(string path, string query, bool publicRead, CancellationToken token, Action sending = null)
        {
            string key = "bybit:" + Uid + ":read:" + path;
            Limiter.Define(key, 10, 1000);
            await Limiter.AcquireAsync(new[] { "bybit:ip", key }, 10, token).ConfigureAwait(false); Check(token);
            sending?.Invoke();
            using (var response = publicRead ? await http.GetPublicAsync(path, query, token).ConfigureAwait(false)
                : await http.SendAsync(HttpMethod.Get, path, query, VerifiedClock.Timestamp, token).ConfigureAwait(false))
            {
                Check(token);
                if ((int)response.StatusCode == 403) Limiter.Suspend("bybit:ip", Clock.MonotonicMilliseconds + 600000L);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false); Check(token);
                long code = NativeJson.Integer(NativeJson.Parse(json), "retCode");
                if (code != 0)
                {
                    if (code == 10006) Limiter.Suspend(key, Clock.MonotonicMilliseconds + 1000L);
                    throw new InvalidOperationException("Bybit warm read rejected");
                }
                return json;
            }
        }
        protected override async Task ReadAccountClockAsync(CancellationToken token)
        {
            long start = 0;
            string json = await Read("/v5/market/time", "", true, token, () => start = Clock.MonotonicMilliseconds).ConfigureAwait(false);
            VerifiedClock.Observe(NativeJson.Integer(NativeJson.Parse(json), "time"), start, Clock.MonotonicMilliseconds);
        }
        protected override Task<string> ReadAccountWalletAsync(CancellationToken token, Action sending)
            => Read("/v5/account/wallet-balance", "accountType=UNIFIED&coin=USDT", false, token, sending);
        /// <summary>
        /// Bybit position rows carry their own mode (positionIdx), so no separate mode reply is
        /// read.
        /// </summary>
        protected override async Task<Tuple<string, string>> ReadAccountPositionsAsync(InstrumentKey instrument, CancellationToken token, Action sending)
            => Tuple.Create(await Read("/v5/position/list", "category=linear&symbol=" + Uri.EscapeDataString(instrument.Symbol), false, token, sending).ConfigureAwait(false), (string)null);
        /// <summary>
        /// Reads every open linear USDT order of the account (orderFilter Order: the untriggered
        /// TP/SL children are protection, not orders) across at most 20 cursor pages. A
        /// repeated cursor, a 20th page that still has a next cursor, or a repeated order makes the
        /// whole inventory fail.
        /// </summary>
        protected override async Task<ObservedOrderInventory> ReadInventoryAsync(CancellationToken token)
        {
            if (!VerifiedClock.Ready) throw new InvalidOperationException("Warm verified clock before inventory");
            long revision = NextRevision();
            var adoptions = new List<ObservedOrderAdoption>(); var seen = new HashSet<string>(StringComparer.Ordinal); var cursors = new HashSet<string>(); string cursor = "";
            for (int page = 1; ; page++)
            {
                XElement result = NativeJson.Parse(await Read("/v5/order/realtime", "category=linear&settleCoin=USDT&openOnly=0&orderFilter=Order&limit=50" + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), false, token).ConfigureAwait(false)).Element("result");
                if (result?.Element("list")?.Attribute("type")?.Value != "array") throw new FormatException("Unproven account-wide order array");
                foreach (XElement row in result.Element("list").Elements("item"))
                {
                    var adoption = NativeObservedOrderMapping.Bybit(Context, Generation, revision, "bybit.rest.order.realtime.account", Clock.UtcNow, row, "LINEAR");
                    if (!seen.Add(adoption.Instrument.Symbol + ":" + adoption.NativeOrderId)) throw new FormatException("Duplicate account inventory");
                    adoptions.Add(adoption);
                }
                cursor = NativeJson.Text(result, "nextPageCursor");
                if (cursor.Length == 0) break;
                if (!cursors.Add(cursor) || page == 20) throw new FormatException("Account inventory pagination bound");
            }
            return new ObservedOrderInventory(Context, Generation, revision, "bybit.rest.order.realtime.account", adoptions, true);
        }
        /// <summary>
        /// Collects one instrument's readiness facts in a fixed order, publishes them under the
        /// epoch and facet versions taken at the start, and passes the rules and configuration
        /// replies on to the adapter. Each facet's lifetime counts from its own send time: 10000 ms
        /// for the market, 15000 ms for configuration and 20000 ms for orders, positions and
        /// balance.
        /// </summary>
        protected override async Task<PreparationFacts> ReadWarmAsync(InstrumentKey instrument, CancellationToken token)
        {
            if (instrument.MarketType != "LINEAR") throw new ArgumentException("Only linear warm evidence supported");
            long epoch = ObservationEpoch;
            var versions = facets.ToDictionary(facet => facet, facet => ReadinessVersion(instrument, facet));
            if (!VerifiedClock.Ready) await ReadAccountClockAsync(token).ConfigureAwait(false);
            string query = "category=linear&symbol=" + Uri.EscapeDataString(instrument.Symbol);
            long marketAt = 0, balanceAt = 0, positionAt = 0, ordersAt = 0;
            DateTimeOffset balanceObserved = default(DateTimeOffset), configurationObserved = default(DateTimeOffset);
            string rulesJson = await Read("/v5/market/instruments-info", query, true, token, () => marketAt = Clock.MonotonicMilliseconds).ConfigureAwait(false);
            ExecutionCapabilities rules = BybitReadinessMapping.Rules(rulesJson, instrument, out _);
            string account = await Read("/v5/account/info", "", false, token).ConfigureAwait(false);
            string wallet = await ReadAccountWalletAsync(token, () => { balanceAt = Clock.MonotonicMilliseconds; balanceObserved = Clock.UtcNow; }).ConfigureAwait(false);
            ObserveAccountResponse(wallet, balanceObserved, balanceAt, epoch, token);
            string positions = await Read("/v5/position/list", query, false, token, () => { positionAt = Clock.MonotonicMilliseconds; configurationObserved = Clock.UtcNow; }).ConfigureAwait(false);
            // One leg per side from the non-empty rows: idx 1 and 2 are the hedge legs, idx 0
            // takes its side from the row. Two rows for one side fail rather than being summed.
            var legs = new Dictionary<PositionKey, decimal>();
            foreach (XElement row in NativeJson.Parse(positions).Element("result")?.Element("list")?.Elements("item") ?? throw new FormatException("Position inventory incomplete"))
            {
                if (NativeJson.Text(row, "symbol") != instrument.Symbol) throw new FormatException("Foreign position row");
                decimal size = NativeJson.Decimal(row, "size"); if (size == 0m) continue;
                long index = NativeJson.Integer(row, "positionIdx"); string side = NativeJson.Text(row, "side");
                var key = new PositionKey(Context, instrument, index == 1 || index == 0 && side == "Buy" ? PositionSide.Long : PositionSide.Short);
                if (size < 0m || legs.ContainsKey(key)) throw new FormatException("Duplicate or invalid position leg");
                legs.Add(key, size);
            }
            string orders = await Read("/v5/order/realtime", query + "&openOnly=0&limit=50", false, token, () => ordersAt = Clock.MonotonicMilliseconds).ConfigureAwait(false);
            if (NativeJson.Parse(orders).Element("result")?.Element("list")?.Attribute("type")?.Value != "array") throw new FormatException("Order inventory incomplete");
            long revision = NextRevision();
            var facts = BybitReadinessMapping.Facts(Context, instrument, Generation, revision, VerifiedClock.Ready, Entitled(), RecoveryReady(),
                Facet(marketAt, 10000, revision), Facet(ordersAt, 20000, revision), Facet(positionAt, 20000, revision),
                Facet(balanceAt, 20000, revision), Facet(positionAt, 15000, revision), BybitReadinessMapping.AvailableMargin(wallet), positions);
            Check(token);
            adapter?.ObserveNativeRules(instrument, rulesJson);
            PreparationFacts published = PublishSelective(facts, rules, legs, token, epoch, versions);
            adapter?.ObserveProtectionPositions(published, NativeJson.Parse(positions).Element("result").Element("list").Elements("item"));
            adapter?.ObserveNativeAccountConfiguration(published, rulesJson, positions, account, positionAt, configurationObserved);
            return published;
        }
    }
}
