/*
 * Reads one trade cycle's fills, position snapshot and closed profit-and-loss rows from the
 * exchange's REST API and hands them to BybitDealEvidenceSource mapping to build deal evidence. A
 * complete, fully flat result is cached as a "flat witness" keyed by target and cycle key. Later
 * reads of a compatible capture then re-read only the closed-pnl rows and reuse the cached
 * evidence. Every request goes through the quota scheduler and a shared paging budget. A witness
 * epoch, bumped whenever the cache is cleared, makes any read that started before a clear end as
 * pending with ScopeChanged instead of publishing stale evidence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;
using static Lynx.TradingAdapters.Native.NativeJson;

namespace Lynx.TradingAdapters.Bybit
{
    public sealed class BybitDealEvidenceSource : NativeDealEvidenceSource, INativeDealEvidenceSource, IDisposable
    {
        private readonly BybitContractAdapter adapter;
        private readonly NativeWarmService warm;
        private readonly BybitNativeHttp http;
        private readonly NativeQuotaScheduler quota;
        private readonly string uid;
        private readonly Func<InstrumentKey, string> currency;
        private readonly Func<bool> ownerCurrent;
        /// <summary>
        /// Incremented under witnessGate on every clear; reads snapshot it at start and CheckScope
        /// rejects them once it moves.
        /// </summary>
        private long witnessEpoch;
        /// <summary>
        /// Set to 1 exactly once by DisposeOwned through Interlocked.Exchange; after that no
        /// witness is published and every scope check fails.
        /// </summary>
        private int witnessDisposed;
        /// <summary>
        /// Lifetime of a cached witness on the monotonic clock: Expires = now + 1800000.
        /// </summary>
        private const long RetentionMilliseconds = 1800000;
        private readonly object witnessGate = new object();
        /// <summary>
        /// Keyed by (capture.Target, capture.CycleKey); insertion stops at 64 entries, and expired
        /// entries are pruned before each lookup or insert.
        /// </summary>
        private readonly Dictionary<Tuple<PositionKey, string>, FlatWitness> witnesses =
            new Dictionary<Tuple<PositionKey, string>, FlatWitness>();
        internal BybitDealEvidenceSource(BybitContractAdapter adapter, NativeWarmService warm,
            BybitNativeHttp http, IExecutionClock clock, NativeQuotaScheduler quota,
            string uid, Func<bool> currentLease, Func<NativeDealCapture, bool> currentCapture,
            Func<InstrumentKey, string> currency)
            : base(adapter.Context, adapter.Generation, clock, currentLease, currentCapture)
        {
            this.adapter = adapter;
            this.warm = warm;
            this.http = http;
            this.quota = quota;
            this.uid = uid;
            this.currency = currency;
            ownerCurrent = currentLease;
            // Subscribing here means hard fact invalidation from the warm service drops every
            // cached witness; DisposeOwned removes the subscription.
            warm.FactsInvalidated += HardInvalidated;
        }
        private void HardInvalidated(TradingContext context, long generation)
        {
            // Events for other contexts or generations are ignored, so a shared warm service only
            // clears the witnesses of this source's own account and generation.
            if (context.Equals(Context) && generation == Generation) ClearWitnesses();
        }
        private void ClearWitnesses()
        {
            lock (witnessGate)
            {
                // The epoch bump comes before the clear, under the same lock, so a reader holding
                // the old epoch can never add a witness after this clear.
                ++witnessEpoch;
                witnesses.Clear();
            }
        }
        private void DisposeOwned()
        {
            // Only the first call unsubscribes and clears; base.Dispose still runs on every call,
            // whether through IDisposable or StopAndDrainAsync.
            if (Interlocked.Exchange(ref witnessDisposed, 1) == 0)
            {
                warm.FactsInvalidated -= HardInvalidated;
                ClearWitnesses();
            }
            base.Dispose();
        }
        void IDisposable.Dispose() { DisposeOwned(); }
        async Task INativeDealEvidenceSource.StopAndDrainAsync()
        {
            DisposeOwned();
            // Disposal comes first so no witness can be published while the base drains in-flight
            // reads.
            await base.StopAndDrainAsync().ConfigureAwait(false);
        }
        async Task<NativeDealEvidence> INativeDealEvidenceSource.ReadCycleInBackgroundAsync(
            NativeDealCapture capture, CancellationToken cancellation)
        {
            long epoch;
            // The epoch is snapshotted before the read, so a clear during the await is detected by
            // the later scope checks.
            lock (witnessGate) epoch = witnessEpoch;
            NativeDealEvidence value = await base.ReadCycleInBackgroundAsync(capture, cancellation).ConfigureAwait(false);
            FlatWitness published = null;
            try
            {
                // A minimum source time of 0 imposes no freshness bound here; this check only
                // covers capture validity, cancellation, epoch and disposal.
                CheckScope(new ReadScope(capture, epoch, 0), cancellation);
                // Evidence that carries a source time but arrived at or after its own deadline is
                // turned into a Expired pending result by the catch below.
                if (value.SourceTime != null &&
                    Clock.MonotonicMilliseconds >= value.DeadlineMilliseconds)
                    throw new PendingRead(NativeDealPendingReason.Expired);
                // A changed identity or a lost lease makes every cached witness suspect, so the
                // whole cache is cleared rather than one key.
                if (value.PendingReason == NativeDealPendingReason.ScopeChanged ||
                    !ownerCurrent()) ClearWitnesses();
                else if (value.SourceTime != null && value.CoverageComplete &&
                    BuildWitness(value) is FlatWitness witness)
                {
                    // Checked again just before taking the lock, because BuildWitness ran after
                    // the previous check.
                    CheckScope(new ReadScope(capture, epoch, 0), cancellation);
                    lock (witnessGate)
                    {
                        // The epoch and disposal are rechecked inside the lock, because a clear
                        // may have happened between the scope check and this point.
                        if (epoch == witnessEpoch && witnessDisposed == 0)
                        {
                            PruneWitnesses();
                            var key = Tuple.Create(capture.Target, capture.CycleKey);
                            // An existing witness for the key is never replaced, and a full cache
                            // simply skips caching; the evidence is still returned.
                            if (!witnesses.ContainsKey(key) && witnesses.Count < 64)
                            {
                                witnesses.Add(key, witness);
                                published = witness;
                            }
                        }
                    }
                }
                // A final check after publishing; if it throws, the catch withdraws the witness
                // that was just published.
                CheckScope(new ReadScope(capture, epoch, 0), cancellation);
                return value;
            }
            catch (PendingRead unavailable)
            {
                // ScopeChanged clears everything; any other pending reason removes only this
                // read's own witness, and only if the stored entry is still that same object.
                if (unavailable.Reason == NativeDealPendingReason.ScopeChanged) ClearWitnesses();
                else if (published != null) lock (witnessGate)
                    {
                        var key = Tuple.Create(capture.Target, capture.CycleKey);
                        if (witnesses.TryGetValue(key, out var current) && ReferenceEquals(current, published))
                            witnesses.Remove(key);
                    }
                return NativeDealEvidence.Pending(capture, unavailable.Reason);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the witness published by this read is removed and the
                // cancellation is rethrown instead of becoming a pending result.
                if (published != null) RemoveWitness(capture);
                throw;
            }
        }
        private void CheckScope(ReadScope scope, CancellationToken token)
        {
            // CheckCapture comes from the base class; the epoch and disposal test then turns any
            // cache clear or disposal into ScopeChanged.
            CheckCapture(scope.Capture, token);
            lock (witnessGate)
                if (scope.Epoch != witnessEpoch || witnessDisposed != 0)
                    throw new PendingRead(NativeDealPendingReason.ScopeChanged);
        }
        private sealed class ReadScope
        {
            internal readonly NativeDealCapture Capture;
            internal readonly long Epoch;
            /// <summary>
            /// Response envelopes whose "time" is below this value are rejected as
            /// SourceBehindWindow in Read.
            /// </summary>
            internal readonly long MinimumSourceTime;
            internal ReadScope(NativeDealCapture capture, long epoch, long minimumSourceTime)
            {
                Capture = capture; Epoch = epoch; MinimumSourceTime = minimumSourceTime;
            }
        }
        private void RemoveWitness(NativeDealCapture capture)
        {
            lock (witnessGate) witnesses.Remove(Tuple.Create(capture.Target, capture.CycleKey));
        }
        private void PruneWitnesses()
        {
            long now = Clock.MonotonicMilliseconds;
            foreach (var key in witnesses.Where(pair => now >= pair.Value.Expires)
                .Select(pair => pair.Key).ToArray()) witnesses.Remove(key);
        }
        private sealed class SealedOrder
        {
            internal readonly NativeDealOrder Original;
            internal readonly string NativeId;
            internal readonly string Client;
            internal readonly decimal Quantity;
            internal SealedOrder(NativeDealOrder original, string nativeId, string client, decimal quantity)
            {
                Original = original; NativeId = nativeId; Client = client; Quantity = quantity;
            }
        }
        /// <summary>
        /// Ties each captured order to its execution rows and fixes its native order id, client id
        /// and executed quantity; a null result means the cycle cannot be cached.
        /// </summary>
        private SealedOrder[] SealOrders(NativeDealEvidence value, IReadOnlyList<NativeDealOrder> orders,
            bool entry)
        {
            var result = new List<SealedOrder>();
            foreach (var order in orders)
            {
                // A row belongs to the order when the entry flag and logical id match, and the
                // native and client ids also match wherever the order specifies them.
                NativeDealExecution[] rows = value.Executions.Where(execution =>
                    execution.IsEntry == entry && Nullable.Equals(execution.LogicalId, order.LogicalId) &&
                    (order.NativeOrderId == null || order.NativeOrderId == execution.NativeOrderId) &&
                    (order.NativeClientOrderId == null ||
                     order.NativeClientOrderId == execution.NativeClientOrderId)).ToArray();
                // Rows spread over more than one native order id make the binding ambiguous, so
                // the whole sealing fails.
                if (rows.Select(execution => execution.NativeOrderId).Distinct().Count() > 1)
                    return null;
                string nativeId = rows.FirstOrDefault()?.NativeOrderId ?? order.NativeOrderId;
                string client = rows.FirstOrDefault()?.NativeClientOrderId ?? order.NativeClientOrderId;
                // With no rows and no native id on the order, nativeId stays blank and sealing
                // fails.
                if (string.IsNullOrWhiteSpace(nativeId)) return null;
                if (order.LogicalId.HasValue)
                {
                    // A logical order must map to an adapter client id, and any client id seen on
                    // the rows must equal it; the expected id then replaces whatever was observed.
                    if (!adapter.TryGetNativeClientOrderId(order.LogicalId.Value, out string expectedClient) ||
                        (client != null && expectedClient != client)) return null;
                    client = expectedClient;
                }
                // Entries sum Quantity and closes sum ClosedQuantity, with null counted as 0; for
                // example, close rows with closed 3 and null give 3.
                decimal quantity = rows.Sum(execution => entry ? execution.Quantity : execution.ClosedQuantity ?? 0)
                    ;
                // An expected quantity of 0 skips this check; any other value must equal the
                // summed fills exactly.
                if (order.ExpectedExecutedQuantity != 0 && order.ExpectedExecutedQuantity != quantity) return null;
                result.Add(new SealedOrder(order, nativeId, client, quantity));
            }
            return result.ToArray();
        }
        private sealed class FlatWitness
        {
            internal readonly NativeDealEvidence Evidence;
            internal readonly SealedOrder[] Entries;
            internal readonly SealedOrder[] Closes;
            internal readonly long Expires;
            internal FlatWitness(NativeDealEvidence evidence, SealedOrder[] entries,
                SealedOrder[] closes, long expires)
            {
                Evidence = evidence; Entries = entries; Closes = closes; Expires = expires;
            }
        }
        /// <summary>
        /// Only a flat result whose opened and closed quantities are equal and non-zero, whose
        /// closing fills each closed their full quantity, and whose closed result has a currency,
        /// qualifies as a witness.
        /// </summary>
        private FlatWitness BuildWitness(NativeDealEvidence value)
        {
            if (value.Source != "bybit.rest.execution.list+position.list+closed-pnl" ||
                value.Position?.Source != "bybit.rest.position.list.exactBinding" ||
                !value.Position.FlatWitness || value.OpenedQuantity <= 0 ||
                value.ClosedQuantity != value.OpenedQuantity ||
                value.Executions.Any(execution => !execution.IsEntry &&
                 execution.ClosedQuantity != execution.Quantity) ||
                value.ClosedResult == null || string.IsNullOrWhiteSpace(value.ClosedResult.Currency) ||
                (value.ClosedResult.PendingReason != NativeDealPendingReason.None &&
                 value.ClosedResult.PendingReason != NativeDealPendingReason.MissingClosedResult) ||
                (value.PendingReason != NativeDealPendingReason.None &&
                 value.PendingReason != NativeDealPendingReason.MissingClosedResult &&
                 value.PendingReason != NativeDealPendingReason.NotReady)) return null;
            var entries = SealOrders(value, value.Capture.EntryOrders, true);
            var closes = SealOrders(value, value.Capture.CloseOrders, false);
            // The expiry is stamped at build time, so retention counts from when the witness was
            // made, not from when it was stored.
            return entries == null || closes == null ? null : new FlatWitness(value, entries, closes,
                Clock.MonotonicMilliseconds + RetentionMilliseconds);
        }
        /// <summary>
        /// A later capture reuses a witness only when every one of its orders matches exactly one
        /// sealed order and the counts are equal.
        /// </summary>
        private static bool SameOrders(IReadOnlyList<NativeDealOrder> orders, SealedOrder[] originals)
        {
            if (orders.Count != originals.Length) return false;
            foreach (var order in orders)
            {
                SealedOrder[] matches = originals.Where(original =>
                    Nullable.Equals(original.Original.LogicalId, order.LogicalId) &&
                    (order.NativeOrderId == original.NativeId ||
                     (order.NativeOrderId == null && order.LogicalId != null)) &&
                    (order.NativeClientOrderId == null || order.NativeClientOrderId == original.Client))
                    .ToArray();
                // Quantities must agree unless both the new order and the sealed original expected
                // 0; for example, new expected 0 against a sealed order expecting 5 with 5 filled
                // fails.
                if (matches.Length != 1 || (order.ExpectedExecutedQuantity != matches[0].Quantity &&
                    !(order.ExpectedExecutedQuantity == 0 &&
                      matches[0].Original.ExpectedExecutedQuantity == 0))) return false;
            }
            return true;
        }
        private FlatWitness FindWitness(NativeDealCapture capture)
        {
            lock (witnessGate)
            {
                PruneWitnesses();
                var key = Tuple.Create(capture.Target, capture.CycleKey);
                if (!witnesses.TryGetValue(key, out var value)) return null;
                var old = value.Evidence.Capture;
                // The new capture may have a later revision and a later window end, but the
                // generation, position mode, binding and window start must be unchanged.
                if (capture.Generation == old.Generation && capture.Revision >= old.Revision &&
                    capture.PositionMode == old.PositionMode &&
                    capture.NativePositionBinding == old.NativePositionBinding &&
                    capture.WindowStart == old.WindowStart && capture.WindowEnd >= old.WindowEnd &&
                    SameOrders(capture.EntryOrders, value.Entries) &&
                    SameOrders(capture.CloseOrders, value.Closes)) return value;
                // An incompatible witness is removed at once, so the next full read can cache a
                // fresh one for this key.
                witnesses.Remove(key);
                return null;
            }
        }
        private async Task<XElement> Read(ReadScope scope, string path, string query, CancellationToken token)
        {
            // Each account and path gets its own limiter key, and it is always acquired together
            // with the shared "bybit:ip" key.
            string key = "bybit:" + uid + ":read:" + path;
            quota.Define(key, 10, 1000);
            await quota.AcquireAsync(new[] { "bybit:ip", key }, 10, token).ConfigureAwait(false);
            // Waiting for quota can take a while, so the scope and then the verified clock are
            // checked before sending.
            CheckScope(scope, token);
            if (!warm.VerifiedClock.Ready) throw new PendingRead(NativeDealPendingReason.NotReady);
            using (var response = await http.SendAsync(HttpMethod.Get, path, query,
                warm.VerifiedClock.Timestamp, token).ConfigureAwait(false))
            {
                CheckScope(scope, token);
                // A 403 suspends the shared IP key for 600000 ms, and both 401 and 403 invalidate
                // the warm facts, which through HardInvalidated also clears witnesses.
                if ((int)response.StatusCode == 403) quota.Suspend("bybit:ip", Clock.MonotonicMilliseconds + 600000L);
                if ((int)response.StatusCode == 401 || (int)response.StatusCode == 403)
                    warm.Invalidate(true);
                if ((int)response.StatusCode == 429) quota.Suspend(key, Clock.MonotonicMilliseconds + 1000L);
                // When the limit-status header reads "0", the path key is suspended until the
                // reset timestamp; for example, a reset 2500 ms past the verified timestamp gives
                // 2500, and a past reset falls back to 1000.
                if (response.Headers.TryGetValues("X-Bapi-Limit-Status", out var remaining) &&
                    remaining.FirstOrDefault() == "0")
                {
                    long delay = 1000;
                    if (response.Headers.TryGetValues("X-Bapi-Limit-Reset-Timestamp", out var reset) &&
                        long.TryParse(reset.FirstOrDefault(), out long resetTimestamp))
                        delay = Math.Max(delay, resetTimestamp - warm.VerifiedClock.Timestamp);
                    quota.Suspend(key, Clock.MonotonicMilliseconds + delay);
                }
                // Throttling is recorded before this line so that it still applies when a
                // non-success status throws here.
                response.EnsureSuccessStatusCode();
                var value = Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                CheckScope(scope, token);
                // The parsed envelope must be a JSON object with no repeated field names.
                if (value.Attribute("type")?.Value != "object" ||
                    value.Elements().GroupBy(field => field.Name).Any(group => group.Count() != 1))
                    throw new FormatException("Invalid actual response envelope");
                long code = Integer(value, "retCode");
                // Any non-zero retCode becomes EvidenceUnavailable; code 10006 also suspends the
                // path key for 1000 ms.
                if (code != 0)
                {
                    if (code == 10006) quota.Suspend(key, Clock.MonotonicMilliseconds + 1000L);
                    throw new PendingRead(NativeDealPendingReason.ReadFailed);
                }
                long time = Integer(value, "time");
                if (time <= 0 || time > 253402300799999) throw new FormatException("Invalid actual response timestamp");
                // A response stamped before the scope's minimum source time cannot cover the
                // requested window.
                if (time < scope.MinimumSourceTime) throw new PendingRead(NativeDealPendingReason.NotReady);
                return value;
            }
        }
        /// <summary>
        /// One budget can be shared by several Pages calls, so page and row caps apply across all
        /// of them.
        /// </summary>
        private sealed class PageBudget
        {
            internal int Pages;
            internal int Rows;
        }
        private sealed class PageSet
        {
            internal readonly List<XElement> Rows = new List<XElement>();
            /// <summary>
            /// Starts at MaxValue and keeps the oldest envelope time seen across pages.
            /// </summary>
            internal DateTimeOffset SourceTime = DateTimeOffset.MaxValue;
        }
        private async Task<PageSet> Pages(ReadScope scope, string path, string query, CancellationToken token,
            PageBudget budget = null)
        {
            budget = budget ?? new PageBudget();
            var result = new PageSet();
            string cursor = "";
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (true)
            {
                // Pages is incremented after the comparison, so the 21st request on a shared
                // budget fails as Truncated before it is sent.
                if (budget.Pages++ >= 20) throw new PendingRead(NativeDealPendingReason.Truncated);
                string suffix = cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor);
                XElement envelope = await Read(scope, path, query + suffix, token).ConfigureAwait(false);
                XElement data = envelope.Element("result");
                if (data?.Attribute("type")?.Value != "object" ||
                    data.Elements().GroupBy(field => field.Name).Any(group => group.Count() != 1) ||
                    Text(data, "category") != "linear" ||
                    data.Element("list")?.Attribute("type")?.Value != "array")
                    throw new FormatException("Incomplete linear result window");
                // A missing or non-string cursor means the end of the data cannot be proven, so
                // the read is incomplete rather than malformed.
                if (data.Element("nextPageCursor") == null ||
                    data.Element("nextPageCursor").Attribute("type")?.Value != "string")
                    throw new PendingRead(NativeDealPendingReason.Truncated);
                if (data.Element("list").Elements().Any(row => row.Name != "item"))
                    throw new FormatException("Invalid actual result array");
                result.Rows.AddRange(data.Element("list").Elements("item"));
                // Rows are appended before the cap check, so the row that takes the total past
                // 2000 causes a pending result, not a truncated one.
                budget.Rows += data.Element("list").Elements("item").Count();
                if (budget.Rows > 2000) throw new PendingRead(NativeDealPendingReason.Truncated);
                DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds(Integer(envelope, "time"));
                if (time < result.SourceTime) result.SourceTime = time;
                cursor = Text(data, "nextPageCursor");
                // An empty cursor ends paging; a cursor seen before would loop forever, so it is
                // treated as incomplete coverage.
                if (cursor.Length == 0) return result;
                if (!seen.Add(cursor)) throw new PendingRead(NativeDealPendingReason.Truncated);
            }
        }
        protected override async Task<NativeDealEvidence> ReadCycleAsync(NativeDealCapture capture,
            CancellationToken token)
        {
            InstrumentKey instrument = capture.Instrument;
            if (instrument.MarketType != "LINEAR" || !warm.VerifiedClock.Ready)
                throw new PendingRead(NativeDealPendingReason.NotReady);
            // Hedge mode binds long to "1" and short to "2"; one-way mode binds "0", and the
            // capture must already carry that same binding.
            string side = capture.PositionMode != TradingPositionMode.OneWay
                ? (capture.Target.Side == PositionSide.Long ? "1" : "2") : "0";
            if (capture.NativePositionBinding != side)
                throw new PendingRead(NativeDealPendingReason.ScopeChanged);
            // Every order needs either a native order id or a logical id that resolves to a client
            // id agreeing with any client id it carries.
            if (capture.EntryOrders.Concat(capture.CloseOrders).Any(order =>
                    order.NativeOrderId == null && (order.LogicalId == null ||
                     !adapter.TryGetNativeClientOrderId(order.LogicalId.Value,
                     out string expectedClient) || (order.NativeClientOrderId != null &&
                     order.NativeClientOrderId != expectedClient))))
                throw new PendingRead(NativeDealPendingReason.MissingOrderIdentity);
            long started = Clock.MonotonicMilliseconds;
            long sourceEpoch;
            lock (witnessGate) sourceEpoch = witnessEpoch;
            // Full reads require every response to be stamped at or after the window end.
            var scope = new ReadScope(capture, sourceEpoch, capture.WindowEnd.ToUnixTimeMilliseconds());
            string symbol = "category=linear&symbol=" + Uri.EscapeDataString(instrument.Symbol);
            FlatWitness witness = FindWitness(capture);
            if (witness != null)
            {
                // The witness path requires responses to be no older than the later of the window
                // end and the verified exchange timestamp.
                long postCheckRenewal = Math.Max(capture.WindowEnd.ToUnixTimeMilliseconds(),
                    warm.VerifiedClock.Timestamp);
                var witnessScope = new ReadScope(capture, sourceEpoch, postCheckRenewal);
                var pnl = new PageSet();
                var budget = new PageBudget();
                long pnlStart = witness.Evidence.Capture.WindowStart.ToUnixTimeMilliseconds();
                // Closed-pnl rows are fetched from the witness's window start in chunks of at most
                // 604800000 ms; for example, start 0 and renewal 1000000000 give chunks
                // 0..604800000 and 604800001..1000000000, and a third chunk would be
                // Truncated.
                for (int page = 0; pnlStart <= postCheckRenewal; ++page)
                {
                    if (page >= 2) throw new PendingRead(NativeDealPendingReason.Truncated);
                    long pnlEnd = Math.Min(postCheckRenewal, pnlStart + 604800000L);
                    var part = await Pages(witnessScope, "/v5/position/closed-pnl",
                        symbol + "&startTime=" + pnlStart.ToString(CultureInfo.InvariantCulture) +
                        "&endTime=" + pnlEnd.ToString(CultureInfo.InvariantCulture) + "&limit=100", token, budget)
                        .ConfigureAwait(false);
                    pnl.Rows.AddRange(part.Rows);
                    if (part.SourceTime < pnl.SourceTime) pnl.SourceTime = part.SourceTime;
                    pnlStart = pnlEnd + 1;
                }
                CheckScope(witnessScope, token);
                // The witness may expire while the pages are read, so its expiry is checked after
                // the reads finish.
                if (Clock.MonotonicMilliseconds >= witness.Expires)
                    throw new PendingRead(NativeDealPendingReason.Expired);
                // The evidence deadline is the earliest of the witness expiry, the capture
                // deadline and 15000 ms after this read started.
                return BybitDealEvidenceMapping.Accounting(capture, witness.Evidence, pnl.Rows,
                    pnl.SourceTime, DateTimeOffset.FromUnixTimeMilliseconds(postCheckRenewal),
                    Math.Min(witness.Expires, Math.Min(capture.DeadlineMilliseconds, started + 15000)));
            }
            string range = symbol + "&startTime=" +
                capture.WindowStart.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) +
                "&endTime=" +
                capture.WindowEnd.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + "&limit=100";
            var orders = await Pages(scope, "/v5/execution/list", range, token).ConfigureAwait(false);
            // The position list is read without a time window, so it reflects current state rather
            // than the cycle window.
            var snapshot = await Pages(scope, "/v5/position/list", symbol + "&limit=100", token).ConfigureAwait(false);
            PageSet pnl2 = null;
            // Closed-pnl rows are fetched only when the capture has close orders; otherwise an
            // empty list is mapped.
            if (capture.CloseOrders.Count != 0) pnl2 = await Pages(scope, "/v5/position/closed-pnl", range, token)
                .ConfigureAwait(false);
            CheckScope(scope, token);
            // The evidence is stamped with the oldest source time among the responses, so it is no
            // newer than its stalest input.
            var oldest = orders.SourceTime < snapshot.SourceTime ? orders.SourceTime : snapshot.SourceTime;
            if (pnl2 != null && pnl2.SourceTime < oldest) oldest = pnl2.SourceTime;
            return BybitDealEvidenceMapping.Map(capture, orders.Rows, snapshot.Rows, pnl2?.Rows ?? new List<XElement>(),
                adapter, currency(capture.Instrument), oldest,
                Math.Min(capture.DeadlineMilliseconds, started + 15000));
        }
    }
}
