/*
 * Holds per-symbol trading rules for USDT-quoted, USDT-settled linear perpetuals, filled in two
 * ways. Update drives a paged full-catalog fetch through MaintainCatalog, and EnsureRuleAsync runs
 * single-symbol fetches that concurrent callers share. Every network read holds a lease from
 * nativeReadAdmission and, once ConfigureNativePublicReadsAsync has installed it, draws from a
 * shared per-IP quota. An environment generation counter, bumped on a test/live switch or on
 * destroy, lets late async results be dropped; a switch also clears rules, verification times and
 * in-flight loads. The catalog is mirrored to a JSON file that seeds rules at start, and published
 * to a decimal rules cache that callers use alongside the float helpers for rounding, validation,
 * leverage and margin.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench
{
    public sealed class BybitInstrumentRules : MonoBehaviour
    {
        /// <summary>
        /// Shared client used unless TransportOverride is set; the Transport property picks between
        /// them.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private static string MainnetRestBaseUrl => Lynx.TradingAdapters.Bybit.BybitNativeHttp.VenueOrigin(false).GetLeftPart(UriPartial.Authority);
        private static string TestnetRestBaseUrl => Lynx.TradingAdapters.Bybit.BybitNativeHttp.VenueOrigin(true).GetLeftPart(UriPartial.Authority);
        /// <summary>
        /// Deadline in milliseconds applied separately to each catalog page and to each
        /// single-symbol request through RequestDeadline.
        /// </summary>
        private const int InstrumentMetadataRequestTimeoutMs = 30000;
        internal HttpClient TransportOverride;
        /// <summary>
        /// Generation of the catalog refresh now in flight, or -1 when none; MaintainCatalog starts
        /// no second refresh while this equals the current generation.
        /// </summary>
        private int catalogRunningGeneration = -1;
        /// <summary>
        /// Realtime seconds before which no refresh starts: 600 after success, 15 after failure,
        /// and 0 after an environment switch so the next frame refreshes at once.
        /// </summary>
        private double nextCatalogRefresh;
        internal string CatalogCachePathOverride;
        /// <summary>
        /// Each network read holds a lease from this; suspending it drains open leases, and their
        /// tokens cancel the reads that are still running.
        /// </summary>
        private readonly NativeReadAdmission nativeReadAdmission = new NativeReadAdmission();
        private NativeQuotaScheduler nativePublicLimiter;
        private Lynx.Trading.Contracts.IExecutionClock nativePublicClock;
        /// <summary>
        /// Called every frame from Update once a limiter exists. The environment is applied first
        /// so a switch resets nextCatalogRefresh to 0 before the gate is checked. The returned task
        /// is not awaited; RefreshCatalogAsync logs its own failures.
        /// </summary>
        public void MaintainCatalog(bool testnet)
        {
            SetEnvironment(testnet);
            if (catalogRunningGeneration == environmentGeneration ||
                Time.realtimeSinceStartupAsDouble < nextCatalogRefresh) return;
            RefreshCatalogAsync(testnet, environmentGeneration);
        }
        private async Task RefreshCatalogAsync(bool testnet, int generation)
        {
            var elapsed = Stopwatch.StartNew();
            // Taken before any request so the published 30-minute validity window starts at
            // request time, not at completion.
            long decimalStart = PublicInstrumentRulesCache.MonotonicMilliseconds;
            // Set before the first await so the next frame's MaintainCatalog sees a refresh
            // already running and does not start a duplicate.
            catalogRunningGeneration = generation;
            string cachePath = CatalogCachePathOverride ?? System.IO.Path.Combine(Application.persistentDataPath,
                "instrument-rules-" + (testnet ? "testnet" : "mainnet") + ".json");
            try
            {
                using (var readLease = nativeReadAdmission.Enter())
                {
                // The disk copy seeds only an empty table, so rules fetched earlier are never
                // replaced by the older file contents. The read runs on the thread pool, and IO or
                // permission errors leave saved null.
                if (rules.Count == 0)
                {
                    string saved = null;
                    try
                    {
                        saved = await Task.Run(
                            () => System.IO.File.Exists(cachePath) ? System.IO.File.ReadAllText(cachePath) : null);
                    }
                    catch (System.IO.IOException) { /* cache is advisory */ }
                    catch (UnauthorizedAccessException) { /* cache is advisory */ }
                    readLease.Token.ThrowIfCancellationRequested();
                    // An environment switch during the await means the data belongs to the old
                    // venue, so the whole refresh is abandoned; the same check follows every later
                    // await.
                    if (generation != environmentGeneration) return;
                    if (!string.IsNullOrEmpty(saved))
                    {
                        // Applied as unverified: it fills only missing symbols and records no
                        // verification time, so IsFresh stays false for them until the network
                        // confirms.
                        try { ApplyCatalog(JsonUtility.FromJson<CatalogReply>(saved), verified: false); }
                        catch (Exception) { /* stale cache is advisory */ }
                    }
                }
                var all = new List<CatalogItem>();
                string cursor = "";
                int pages = 0;
                do
                {
                    // Counter is bumped before each request, so the 21st page throws; the catch
                    // below then schedules a retry in 15 seconds.
                    if (++pages > 20) throw new System.IO.InvalidDataException("Instrument catalog pagination limit");
                    ChartTelemetry.Log("instrument_catalog_request", "", "stage=start page=" + pages + " timeoutMs=" + InstrumentMetadataRequestTimeoutMs);
                    // An empty cursor means the first page; later cursors are URL-escaped because
                    // they are opaque server strings.
                    string url = BaseUrl(testnet) + "/v5/market/instruments-info?category=linear&limit=1000" +
                        (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
                    string text = await RequestDeadline.RunAsync(async token =>
                    {
                        // The deadline token is linked with the lease token, so either the timeout
                        // or a suspend-and-drain cancels the GET.
                        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, readLease.Token))
                        using (var response = await GetNativePublicAsync(url, linked.Token))
                        {
                            response.EnsureSuccessStatusCode();
                            string body = await response.Content.ReadAsStringAsync();
                            token.ThrowIfCancellationRequested();
                            return body;
                        }
                    }, InstrumentMetadataRequestTimeoutMs);
                    readLease.Token.ThrowIfCancellationRequested();
                    if (generation != environmentGeneration) return;
                    var reply = JsonUtility.FromJson<CatalogReply>(text);
                    // A bad page fails the whole refresh before ApplyCatalog runs, so previously
                    // loaded rules stay in place.
                    if (reply == null || reply.retCode != 0 || reply.result?.list == null)
                        throw new System.IO.InvalidDataException("Invalid instrument catalog");
                    foreach (CatalogItem candidate in reply.result.list)
                    {
                        // One item without scope fields aborts the refresh instead of being
                        // skipped. Of the complete items, only USDT-quoted, USDT-settled linear
                        // perpetuals are collected.
                        if (candidate == null || string.IsNullOrEmpty(candidate.contractType) ||
                            string.IsNullOrEmpty(candidate.quoteCoin) || string.IsNullOrEmpty(candidate.settleCoin))
                            throw new System.IO.InvalidDataException("Missing instrument contract scope");
                        if (candidate.contractType == "LinearPerpetual" && candidate.quoteCoin == "USDT" &&
                            candidate.settleCoin == "USDT") all.Add(candidate);
                    }
                    // A null or empty cursor ends paging.
                    cursor = reply.result.nextPageCursor ?? "";
                } while (cursor.Length > 0);
                // Thrown so that a verified apply, which clears the table first, can never leave
                // it empty.
                if (all.Count == 0) throw new System.IO.InvalidDataException("Empty instrument catalog");
                var full = new CatalogReply { result = new CatalogResult { list = all.ToArray() } };
                readLease.Token.ThrowIfCancellationRequested();
                if (generation != environmentGeneration) return;
                // Published as a globally observed catalog for this venue and environment, valid
                // from decimalStart to 1,800,000 ms (30 minutes) later.
                publicDecimalRules.PublishBybit(JsonUtility.ToJson(full),
                    new VenueKey("BYBIT", testnet ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet),
                    decimalStart, decimalStart + 1800000L, true);
                ApplyCatalog(full, verified: true);
                // On success the next refresh is 600 seconds away.
                nextCatalogRefresh = Time.realtimeSinceStartupAsDouble + 600;
                string serialized = JsonUtility.ToJson(full);
                // Written to a ".next" file, then replaced or moved over the cache, so a later
                // read finds a whole file. If this throws, the catch resets the next refresh to 15
                // seconds even though the rules were already applied.
                await Task.Run(() =>
                {
                    string stage = cachePath + ".next";
                    System.IO.File.WriteAllText(stage, serialized);
                    if (System.IO.File.Exists(cachePath)) System.IO.File.Replace(stage, cachePath, null);
                    else System.IO.File.Move(stage, cachePath);
                });
                ChartTelemetry.Log("instrument_catalog", "",
                    "ready count=" + all.Count + " elapsedMs=" + elapsed.ElapsedMilliseconds);
                }
            }
            catch (Exception exception)
            {
                // Only the current environment's schedule is touched; after a switch,
                // SetEnvironment has already set it to 0.
                if (generation == environmentGeneration) nextCatalogRefresh = Time.realtimeSinceStartupAsDouble + 15;
                ChartTelemetry.Log("instrument_catalog", "", "failed=" + exception.GetType().Name +
                    " elapsedMs=" + elapsed.ElapsedMilliseconds);
            }
            finally
            {
                // Cleared only if still ours, because a refresh for a newer generation may have
                // taken the marker.
                if (catalogRunningGeneration == generation) catalogRunningGeneration = -1;
            }
        }
        /// <summary>
        /// A verified apply rebuilds rules and verifiedAt from scratch. An unverified apply only
        /// adds symbols that are absent. Items that are not Trading or that fail TryCatalogRule get
        /// no rule.
        /// </summary>
        private void ApplyCatalog(CatalogReply reply, bool verified)
        {
            if (reply == null || reply.retCode != 0 || reply.result?.list == null) return;
            // Only a freshly fetched complete catalog may remove symbols/timestamps.
            // Startup cache seeds quantities for immediate display, but can never truncate history.
            if (verified) { rules.Clear(); verifiedAt.Clear(); }
            foreach (CatalogItem item in reply.result.list)
            {
                if (item == null || string.IsNullOrEmpty(item.symbol)) continue;
                // Keys always go through NormalizeSymbol so lookups with lower case or spaces
                // still match.
                string symbol = NormalizeSymbol(item.symbol);
                if (item.status != "Trading")
                {
                    if (verified) { rules.Remove(symbol); verifiedAt.Remove(symbol); }
                    continue;
                }
                if (TryCatalogRule(item, out var rule))
                {
                    // A cache seed never overwrites a rule already present, and only verified
                    // entries get a timestamp.
                    if (verified || !rules.ContainsKey(symbol))
                    {
                        rules[symbol] = rule;
                        if (verified) verifiedAt[symbol] = Time.realtimeSinceStartupAsDouble;
                    }
                }
            }
        }
        /// <summary>
        /// All three filters are required. Required numbers default to NaN, so a missing or
        /// malformed field fails PositiveFinite. A missing minNotionalValue defaults to 0 and is
        /// accepted. Max leverage is floored, so "12.5" becomes 12.
        /// </summary>
        private static bool TryCatalogRule(CatalogItem item, out InstrumentRule rule)
        {
            rule = default(InstrumentRule);
            if (item == null || item.status != "Trading" || string.IsNullOrEmpty(item.symbol) ||
                item.priceFilter == null || item.lotSizeFilter == null || item.leverageFilter == null)
                return false;
            LotFilter lot = item.lotSizeFilter;
            float tick = ParseFloat(item.priceFilter.tickSize, float.NaN);
            float step = ParseFloat(lot.qtyStep, float.NaN);
            float min = ParseFloat(lot.minOrderQty, float.NaN);
            float maximum = ParseFloat(lot.maxOrderQty, float.NaN);
            float marketMaximum = ParseFloat(lot.maxMktOrderQty, float.NaN);
            float leverage = ParseFloat(item.leverageFilter.maxLeverage, float.NaN);
            float notionalMinimum = ParseFloat(lot.minNotionalValue, 0f);
            if (!PositiveFinite(tick) || !PositiveFinite(step) || !PositiveFinite(min) ||
                !PositiveFinite(maximum) || !PositiveFinite(marketMaximum) || !PositiveFinite(leverage) ||
                notionalMinimum < 0f || float.IsNaN(notionalMinimum) || float.IsInfinity(notionalMinimum)) return false;
            rule = new InstrumentRule(NormalizeSymbol(item.symbol), tick, step, min, notionalMinimum,
                maximum, marketMaximum, Mathf.FloorToInt(leverage));
            return true;
        }
        /// <summary>
        /// NaN fails because every comparison with it is false.
        /// </summary>
        private static bool PositiveFinite(float value) { return value > 0f && !float.IsInfinity(value); }
        internal Task SuspendNativeReadsAndDrainAsync(CancellationToken token)
        {
            return nativeReadAdmission.SuspendAndDrainAsync(token);
        }
        /// <summary>
        /// Drains in-flight reads before swapping the limiter and clock so no request straddles two
        /// schedulers, then resumes. Setting the limiter also turns on catalog maintenance in
        /// Update.
        /// </summary>
        internal async Task ConfigureNativePublicReadsAsync(
            NativeQuotaScheduler limiter,
            Lynx.Trading.Contracts.IExecutionClock clock,
            CancellationToken token)
        {
            if (limiter == null || clock == null)
                throw new ArgumentNullException("Shared public scheduler/clock required");
            await nativeReadAdmission.SuspendAndDrainAsync(token);
            nativePublicLimiter = limiter;
            nativePublicClock = clock;
            // The shared per-IP bucket allows 600 units per second; each GET below draws 10.
            limiter.Define("bybit:ip", 600, 1000L);
            nativeReadAdmission.Resume();
        }

        /// <summary>
        /// Does nothing until a limiter is configured, then keeps the catalog current for the
        /// active environment.
        /// </summary>
        private void Update()
        {
            if (nativePublicLimiter != null) MaintainCatalog(environmentTestnet);
        }
        /// <summary>
        /// Reopens admission without a limiter, so later reads are not throttled by any quota.
        /// </summary>
        internal void ResumeLegacyNativeReads() { nativeReadAdmission.Resume(); }
        /// <summary>
        /// Takes 10 units from the shared bucket, then sends the GET. A 403 suspends the whole
        /// bucket for 10 minutes on the shared clock, pausing every user of it. The response is
        /// still returned, and callers' EnsureSuccessStatusCode turns the 403 into an exception.
        /// </summary>
        private async Task<HttpResponseMessage> GetNativePublicAsync(string url, CancellationToken token)
        {
            if (nativePublicLimiter != null) await nativePublicLimiter.AcquireAsync(new[] { "bybit:ip" }, 10, token);
            token.ThrowIfCancellationRequested();
            var response = await Transport.GetAsync(url, token);
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden && nativePublicLimiter != null)
                nativePublicLimiter.Suspend("bybit:ip", nativePublicClock.MonotonicMilliseconds + 10 * 60 * 1000);
            return response;
        }
        private HttpClient Transport { get { return TransportOverride ?? Http; } }
        private bool decimalRulesDisposed;
        private readonly PublicInstrumentRulesCache publicDecimalRules =
            new PublicInstrumentRulesCache();
        /// <summary>
        /// Bumping the generation makes every pending refresh or load discard its result when it
        /// resumes.
        /// </summary>
        private void OnDestroy()
        {
            decimalRulesDisposed = true;
            ++environmentGeneration;
            publicDecimalRules.Clear();
        }
        /// <summary>
        /// Answers only for the exchange and environment now active, and only for the LINEAR
        /// market; for example, a Live key while environmentTestnet is true returns false.
        /// </summary>
        public bool TryGetPublicDecimalRule(Lynx.Trading.InstrumentKey instrument,
            out PublicDecimalInstrumentRules rule)
        {
            rule = null;
            // Never answer a request whose venue/product identity is unknown.
            if (decimalRulesDisposed || instrument.Venue.Exchange != "BYBIT" ||
                instrument.Venue.Environment !=
                    (environmentTestnet ? Lynx.Trading.ExchangeEnvironment.Testnet
                        : Lynx.Trading.ExchangeEnvironment.Mainnet) ||
                instrument.MarketType != "LINEAR")
                return false;
            return publicDecimalRules.TryGet(instrument, PublicInstrumentRulesCache.MonotonicMilliseconds, out rule);
        }
        public string Status { get; private set; } = "RULES IDLE";
        /// <summary>
        /// Counts unverified rules seeded from disk as well as verified ones.
        /// </summary>
        public int LoadedCount { get { return rules.Count; } }

        /// <summary>
        /// Keyed by normalized symbol. verifiedAt holds the realtime seconds of the last network
        /// confirmation per symbol, and loading holds the in-flight single-symbol task per symbol.
        /// </summary>
        private readonly Dictionary<string, InstrumentRule> rules =
            new Dictionary<string, InstrumentRule>(256);
        private readonly Dictionary<string, Task<bool>> loading = new Dictionary<string, Task<bool>>();
        private readonly Dictionary<string, double> verifiedAt = new Dictionary<string, double>();
        /// <summary>
        /// Starts as testnet, so a first SetEnvironment(true) is a no-op and the generation stays
        /// 0.
        /// </summary>
        private bool environmentTestnet = true;
        private int environmentGeneration;

        /// <summary>
        /// A real switch clears all per-environment state and bumps the generation so results still
        /// in flight for the old venue are dropped.
        /// </summary>
        public void SetEnvironment(bool testnet)
        {
            if (environmentTestnet == testnet) return;
            environmentTestnet = testnet;
            environmentGeneration++;
            rules.Clear();
            verifiedAt.Clear();
            loading.Clear();
            nextCatalogRefresh = 0;
            publicDecimalRules.Clear();
        }

        /// <summary>
        /// Fresh means a rule exists and was confirmed by the network less than 1800 seconds (30
        /// minutes) ago in the active environment; seeded rules never qualify.
        /// </summary>
        public bool IsFresh(string symbol, bool testnet)
        {
            return testnet == environmentTestnet && rules.ContainsKey(NormalizeSymbol(symbol)) &&
                verifiedAt.TryGetValue(NormalizeSymbol(symbol), out double verifiedTime) &&
                Time.realtimeSinceStartupAsDouble - verifiedTime < 1800.0;
        }

        public bool TryGetRule(string symbol, out InstrumentRule rule)
        {
            return rules.TryGetValue(NormalizeSymbol(symbol), out rule);
        }

        /// <summary>
        /// Returns true at once for a fresh rule and false for a blank symbol; otherwise callers
        /// for the same symbol share one task.
        /// </summary>
        public Task<bool> EnsureRuleAsync(string symbol, bool useTestnet)
        {
            SetEnvironment(useTestnet);
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized)) return Task.FromResult(false);
            if (IsFresh(normalized, useTestnet)) return Task.FromResult(true);
            if (loading.TryGetValue(normalized, out Task<bool> running)) return running;
            Task<bool> task = LoadRuleAsync(normalized, useTestnet, environmentGeneration);
            // A task that completed synchronously has already run its finally, which removes the
            // entry; storing it now would leave a finished task that later callers would reuse
            // forever.
            if (!task.IsCompleted) loading[normalized] = task;
            return task;
        }

        private async Task<bool> LoadRuleAsync(string normalized, bool useTestnet, int generation)
        {
            var elapsed = Stopwatch.StartNew();
            long decimalStart = PublicInstrumentRulesCache.MonotonicMilliseconds;
            try
            {
                string json;
                using (var readLease = nativeReadAdmission.Enter())
                {
                    string url = BaseUrl(useTestnet) + "/v5/market/instruments-info?category=linear&symbol=" +
                         Uri.EscapeDataString(normalized);
                    ChartTelemetry.Log("instrument_rules_request", normalized, "stage=start timeoutMs=" + InstrumentMetadataRequestTimeoutMs);
                    json = await RequestDeadline.RunAsync(async token =>
                    {
                        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, readLease.Token))
                        using (var response = await GetNativePublicAsync(url, linked.Token))
                        {
                            response.EnsureSuccessStatusCode();
                            string body = await response.Content.ReadAsStringAsync();
                            token.ThrowIfCancellationRequested();
                            return body;
                        }
                    }, InstrumentMetadataRequestTimeoutMs);
                    readLease.Token.ThrowIfCancellationRequested();
                    var reply = JsonUtility.FromJson<CatalogReply>(json);
                    // Exact, case-sensitive match against the normalized symbol; a failed reply
                    // leaves matching null, which TryCatalogRule rejects.
                    CatalogItem matching = reply == null || reply.retCode != 0 || reply.result?.list == null ? null : Array.Find(reply.result.list, candidate => candidate != null && candidate.symbol == normalized);
                    if (generation != environmentGeneration) return false;
                    var environment = useTestnet
                        ? Lynx.Trading.ExchangeEnvironment.Testnet : Lynx.Trading.ExchangeEnvironment.Mainnet;
                    var venueKey = new Lynx.Trading.VenueKey("BYBIT", environment);
                    // Published scoped to this one instrument, not as a whole catalog, with the
                    // same 30-minute window as a full refresh.
                    publicDecimalRules.PublishBybit(json, venueKey,
                        decimalStart,
                        decimalStart + 1800000L,
                        complete: false,
                        exact: new Lynx.Trading.InstrumentKey(venueKey, "LINEAR", normalized));
                    if (generation != environmentGeneration || !TryCatalogRule(matching, out InstrumentRule parsed))
                    {
                        Status = "RULES MISS " + normalized;
                        return false;
                    }
                    rules[normalized] = parsed;
                    verifiedAt[normalized] = Time.realtimeSinceStartupAsDouble;
                    ChartTelemetry.Log("instrument_rules_request", normalized, "stage=ready elapsedMs=" + elapsed.ElapsedMilliseconds);
                    Status = "RULES " + normalized;
                    return true;
                }
            }
            catch (Exception exception)
            {
                ChartTelemetry.Log("instrument_rules_request", normalized, "stage=failed error=" + exception.GetType().Name + " elapsedMs=" + elapsed.ElapsedMilliseconds);
                Status = "RULES ERROR " + exception.GetType().Name;
                return false;
            }
            finally
            {
                // After a switch SetEnvironment has already cleared loading, and a newer load for
                // the same symbol may now occupy it, so the entry is only removed in the same
                // generation.
                if (generation == environmentGeneration) loading.Remove(normalized);
            }
        }

        /// <summary>
        /// Rounds to the nearest tick but never below one tick; for example, with tick 0.5, 100.2
        /// becomes 100.0 and 0.1 becomes 0.5. Non-positive prices and unknown symbols pass through
        /// unchanged.
        /// </summary>
        public float NormalizePrice(string symbol, float price)
        {
            if (price <= 0f || !TryGetRule(symbol, out InstrumentRule rule)) return price;
            return Mathf.Max(rule.TickSize, Mathf.Round(price / rule.TickSize) * rule.TickSize);
        }

        /// <summary>
        /// Unknown symbols and non-positive quantities pass through unchanged.
        /// </summary>
        public float NormalizeQty(string symbol, float qty)
        {
            if (qty <= 0f || !TryGetRule(symbol, out InstrumentRule rule)) return qty;
            // Floor, never round, so normalization cannot exceed approved margin/size.
            float stepped = FloorQuantityToStep(qty, rule.QtyStep);
            return Mathf.Max(0f, stepped);
        }
        // Multiply decimal forms after Floor. Do not recover the tick count by
        // dividing two floating values, which can round up exactly at a boundary.
        internal static float FloorQuantityToStep(float qty, float step)
        {
            // Zero, negative, NaN or infinite inputs give 0.
            if (!(qty > 0f) || float.IsInfinity(qty) || !(step > 0f) || float.IsInfinity(step)) return 0f;
            // The float-to-decimal conversion keeps about 7 significant digits, so 0.3f and 0.1f
            // become 0.3 and 0.1, the quotient is exactly 3, and the result is 0.3 rather than
            // 0.2.
            return (float)(decimal.Floor((decimal)qty / (decimal)step) * (decimal)step);
        }

        /// <summary>
        /// Checks run in order (minimum quantity, minimum notional, maximum size) and the first
        /// failure sets reason. For example, with min notional 5, 0.001 at price 3000 gives 3 and
        /// fails.
        /// </summary>
        public bool ValidateOrder(string symbol, float qty, float referencePrice, bool marketOrder, out string reason)
        {
            reason = string.Empty;
            if (!TryGetRule(symbol, out InstrumentRule rule))
            {
                reason = "instrument rules not loaded";
                return false;
            }
            if (qty < rule.MinOrderQty)
            {
                reason = "qty below minOrderQty " + Format(rule.MinOrderQty);
                return false;
            }
            float notional = qty * referencePrice;
            // Skipped when no reference price is given or the rule has no notional floor.
            if (referencePrice > 0f && rule.MinNotionalValue > 0f && notional < rule.MinNotionalValue)
            {
                reason = "notional below minNotional " + Format(rule.MinNotionalValue);
                return false;
            }
            // Market orders use their own cap when the rule has one; otherwise the general maximum
            // applies.
            float maximum = marketOrder && rule.MaxMarketOrderQty > 0f ? rule.MaxMarketOrderQty : rule.MaxOrderQty;
            if (maximum > 0f && qty > maximum)
            {
                reason = "qty above max " + Format(maximum);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Minimum notional is the larger of minOrderQty times price and minNotionalValue, divided
        /// by leverage of at least 1. For example, 0.001 at 60000 gives 60, which beats 5; at 10x
        /// that is 6 USDT. Returns false when both terms are 0.
        /// </summary>
        public bool TryGetMinimumMarginUsd(string symbol, float referencePrice, int leverage,
            out float minimumMarginUsd, out string reason)
        {
            minimumMarginUsd = 0f;
            reason = string.Empty;
            if (!TryGetRule(symbol, out InstrumentRule rule))
            {
                reason = "rules loading";
                return false;
            }
            float quantityNotional = referencePrice > 0f ? rule.MinOrderQty * referencePrice : 0f;
            float minimumNotional = Mathf.Max(quantityNotional, rule.MinNotionalValue);
            int effectiveLeverage = Mathf.Max(1, leverage);
            minimumMarginUsd = minimumNotional / effectiveLeverage;
            reason = "min " + Format(minimumMarginUsd) + " USDT";
            return minimumNotional > 0f;
        }

        public int ClampLeverage(string symbol, int leverage)
        {
            // Without a loaded rule, leverage is held to 1 to 20.
            if (!TryGetRule(symbol, out InstrumentRule rule)) return Mathf.Clamp(leverage, 1, 20);
            return Mathf.Clamp(leverage, 1, Mathf.Max(1, rule.MaxLeverage));
        }

        /// <summary>
        /// Text-based parse of a raw reply. Only tick and step must be positive; missing limits
        /// default to 0 and a missing leverage filter to 20.
        /// </summary>
        private static bool TryParseRule(string symbol, string json, out InstrumentRule rule)
        {
            rule = default(InstrumentRule);
            string item = FindSymbolObject(json, symbol);
            if (string.IsNullOrEmpty(item)) return false;
            string priceFilter = ExtractObject(item, "priceFilter");
            string lotFilter = ExtractObject(item, "lotSizeFilter");
            string leverageFilter = ExtractObject(item, "leverageFilter");
            if (string.IsNullOrEmpty(priceFilter) || string.IsNullOrEmpty(lotFilter)) return false;
            float tick = ParseFloat(ExtractStringValue(priceFilter, "tickSize"), 0f);
            float step = ParseFloat(ExtractStringValue(lotFilter, "qtyStep"), 0f);
            float min = ParseFloat(ExtractStringValue(lotFilter, "minOrderQty"), 0f);
            float minNotional = ParseFloat(ExtractStringValue(lotFilter, "minNotionalValue"), 0f);
            float max = ParseFloat(ExtractStringValue(lotFilter, "maxOrderQty"), 0f);
            float maxMarket = ParseFloat(ExtractStringValue(lotFilter, "maxMktOrderQty"), 0f);
            int leverage = Mathf.RoundToInt(ParseFloat(ExtractStringValue(leverageFilter, "maxLeverage"), 20f));
            if (tick <= 0f || step <= 0f) return false;
            rule = new InstrumentRule(symbol, tick, step, min, minNotional, max, maxMarket, leverage);
            return true;
        }

        /// <summary>
        /// The regex matches brace objects with at most one level of nested objects, which fits one
        /// catalog item with its filters. The first object whose own symbol value equals symbol is
        /// returned, otherwise an empty string.
        /// </summary>
        private static string FindSymbolObject(string json, string symbol)
        {
            foreach (Match match in Regex.Matches(json,
                @"\{[^{}]*(?:\{[^{}]*\}[^{}]*)*\}", RegexOptions.Singleline))
            {
                string item = match.Value;
                if (ExtractStringValue(item, "symbol") == symbol) return item;
            }
            return string.Empty;
        }

        /// <summary>
        /// Finds the first quoted key, then the next opening brace, and returns that balanced
        /// object. Braces inside quoted strings are skipped by toggling on unescaped quotes.
        /// </summary>
        private static string ExtractObject(string json, string key)
        {
            int keyIndex = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (keyIndex < 0) return string.Empty;
            int start = json.IndexOf('{', keyIndex);
            if (start < 0) return string.Empty;
            int depth = 0;
            bool inString = false;
            for (int index = start; index < json.Length; index++)
            {
                char symbol = json[index];
                if (symbol == '"' && (index == 0 || json[index - 1] != '\\')) inString = !inString;
                if (inString) continue;
                if (symbol == '{') depth++;
                else if (symbol == '}')
                {
                    depth--;
                    if (depth == 0) return json.Substring(start, index - start + 1);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Matches only quoted values, so an unquoted number for the key yields an empty string.
        /// </summary>
        private static string ExtractStringValue(string json, string key)
        {
            Match match = Regex.Match(json ?? string.Empty,
                "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<v>[^\\\"]*)\\\"");
            return match.Success ? match.Groups["v"].Value : string.Empty;
        }

        /// <summary>
        /// Invariant culture keeps "0.01" parsing the same under any device locale; null or
        /// malformed text gives the fallback.
        /// </summary>
        private static float ParseFloat(string text, float fallback)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return fallback;
            return value;
        }
        /// <summary>
        /// Up to 8 decimals with no trailing zeros, so 0.001f prints as "0.001".
        /// </summary>
        private static string Format(float value) { return value.ToString("0.########", CultureInfo.InvariantCulture); }

        private static string BaseUrl(bool useTestnet)
        {
            return useTestnet ? TestnetRestBaseUrl : MainnetRestBaseUrl;
        }

        /// <summary>
        /// Null becomes empty, and " btcusdt " becomes "BTCUSDT".
        /// </summary>
        private static string NormalizeSymbol(string symbol)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// JsonUtility maps public fields by name, so these names must match the reply's JSON keys.
        /// Numeric values arrive as strings and are parsed later.
        /// </summary>
        [Serializable]
        private sealed class PriceFilter { public string tickSize; }

        [Serializable]
        private sealed class LotFilter
        {
            public string qtyStep;
            public string minOrderQty;
            public string minNotionalValue;
            public string maxOrderQty;
            public string maxMktOrderQty;
        }

        [Serializable]
        private sealed class LeverageFilter { public string maxLeverage; }

        [Serializable]
        private sealed class CatalogItem
        {
            public string symbol;
            public string status;
            // Exact scope fields from Bybit get-instruments-info.
            public string contractType;
            public string quoteCoin;
            public string settleCoin;
            public PriceFilter priceFilter;
            public LotFilter lotSizeFilter;
            public LeverageFilter leverageFilter;
        }

        [Serializable]
        private sealed class CatalogResult
        {
            public CatalogItem[] list;
            public string nextPageCursor;
        }

        [Serializable]
        private sealed class CatalogReply
        {
            public int retCode;
            public CatalogResult result;
        }

        /// <summary>
        /// The constructor clamps every value: tick and step are at least 1e-8, so price and
        /// quantity division never divide by zero; limits are non-negative; max leverage is 1 to
        /// 1000.
        /// </summary>
        public readonly struct InstrumentRule
        {
            public InstrumentRule(string symbol, float tickSize, float qtyStep, float minOrderQty, float minNotionalValue,
                float maxOrderQty, float maxMarketOrderQty, int maxLeverage)
            {
                Symbol = symbol;
                TickSize = Mathf.Max(0.00000001f, tickSize);
                QtyStep = Mathf.Max(0.00000001f, qtyStep);
                MinOrderQty = Mathf.Max(0f, minOrderQty);
                MinNotionalValue = Mathf.Max(0f, minNotionalValue);
                MaxOrderQty = Mathf.Max(0f, maxOrderQty);
                MaxMarketOrderQty = Mathf.Max(0f, maxMarketOrderQty);
                MaxLeverage = Mathf.Clamp(maxLeverage, 1, 1000);
            }

            public readonly string Symbol;
            public readonly float TickSize;
            public readonly float QtyStep;
            public readonly float MinOrderQty;
            public readonly float MinNotionalValue;
            public readonly float MaxOrderQty;
            public readonly float MaxMarketOrderQty;
            public readonly int MaxLeverage;
        }
    }
}
