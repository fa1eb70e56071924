/*
 * The common body of the native exchange adapters. The engine sees one transport, query and event
 * source; the venue subclass supplies only the wire pieces (how a command, protection or
 * configuration write is sent, how an order is read, and how a reply is parsed). Every write takes
 * its quota first, then checks the session, the deadline and the caller's authorization in the
 * last callback before the request leaves. A failure before that callback is a NotSent receipt; a
 * failure after it is Unknown, because the venue may have received the request. Identity helpers
 * map each command key to one deterministic native client id and to the native order id and
 * creation time the venue reported for it, so stream and query rows can be tied back to the
 * command that created them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace Lynx.TradingAdapters.Native
{
    /// <summary>Thrown by a venue subclass, or by the send callback, to refuse a write before any byte of it
    /// leaves; the base turns it into a NotSent receipt carrying the error.</summary>
    public sealed class BeforeSendException : Exception
    {
        public ExecutionError Error { get; }
        public BeforeSendException(ExecutionError error) : base("Native write refused before send: " + error)
        {
            Error = error;
        }
    }

    public abstract partial class NativeAdapterBase : IExecutionTransport, IExecutionEventSource, IExecutionQuery,
        IExecutionNativeClientIdentity, IExecutionOrderInventorySource, IExecutionOrdinaryLimitQuery,
        IExecutionFinalCancellationQuery, IExecutionEntryReplaceEvidence, IExecutionStrategyEvidenceSource,
        IExecutionStrategyQuery, IPositionProtectionTransport, IPositionProtectionQuery, IPositionProtectionEventSource,
        IPositionProtectionObservationSource, IPositionProtectionDiscoveryQuery, IAccountConfigurationTransport,
        IAccountConfigurationQuery, IAccountConfigurationEventSource, IAccountConfigurationOperationCapabilities
    {
        private readonly object gate = new object();
        private readonly IExecutionObserver observer;
        /// <summary>Native client id per command key and the reverse lookup (lower case, per symbol).</summary>
        private readonly Dictionary<OrderKey, string> clientIds = new Dictionary<OrderKey, string>();
        private readonly Dictionary<string, OrderKey> clientOwners = new Dictionary<string, OrderKey>(StringComparer.Ordinal);
        /// <summary>Native order id and creation token the venue reported for each command key.</summary>
        private readonly Dictionary<OrderKey, string> nativeIds = new Dictionary<OrderKey, string>();
        private readonly Dictionary<string, OrderKey> nativeOwners = new Dictionary<string, OrderKey>(StringComparer.Ordinal);
        private readonly Dictionary<OrderKey, string> creations = new Dictionary<OrderKey, string>();
        private readonly Dictionary<InstrumentKey, ExecutionCapabilities> rules = new Dictionary<InstrumentKey, ExecutionCapabilities>();
        private long privateRevision, configurationRevision, nativeConfigurationEpoch;
        private int recoveryRequired;

        protected NativeAdapterBase(TradingContext context, long generation, IExecutionClock clock,
            NativeQuotaScheduler scheduler, Func<bool> sessionReady, Func<long> serverTimestamp,
            Func<InstrumentKey, TradingPositionMode> positionMode, IExecutionObserver observer = null,
            string nativeQuotaIdentity = null)
        {
            if (!context.IsValid || context.Mode != TradingMode.Real || generation <= 0)
                throw new ArgumentException("Original native execution owner required");
            Context = context;
            Generation = generation;
            Clock = clock ?? throw new ArgumentNullException(nameof(clock));
            Scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
            SessionReady = sessionReady ?? throw new ArgumentNullException(nameof(sessionReady));
            ServerTimestamp = serverTimestamp ?? throw new ArgumentNullException(nameof(serverTimestamp));
            PositionMode = positionMode ?? throw new ArgumentNullException(nameof(positionMode));
            this.observer = observer;
            // The account quota names the venue account whose rate buckets this adapter shares.
            AccountQuota = string.IsNullOrWhiteSpace(nativeQuotaIdentity) ? context.Connection.ProfileId : nativeQuotaIdentity;
        }

        public TradingContext Context { get; }
        public long Generation { get; }
        protected IExecutionClock Clock { get; }
        protected NativeQuotaScheduler Scheduler { get; }
        protected Func<bool> SessionReady { get; }
        protected Func<long> ServerTimestamp { get; }
        protected Func<InstrumentKey, TradingPositionMode> PositionMode { get; }
        protected string AccountQuota { get; }
        /// <summary>Set by a private stream gap and never cleared within this generation: the owner rebuilds.</summary>
        public bool RecoveryRequired => Volatile.Read(ref recoveryRequired) != 0;
        private bool Bybit => Context.Connection.Venue.Exchange == "BYBIT";

        public event Action<ExecutionEvent> EventReceived;
        public event Action<ObservedOrderInventory> InventoryReceived;
        public event Action RecoveryNeeded;

        // ---- venue pieces -------------------------------------------------------------------------------

        protected abstract string[] Quotas(bool query, bool cancel);
        protected abstract void ValidateNativeTarget(OrderKey target);
        protected abstract Task<HttpResponseMessage> SendCommandAsync(ExecutionCommand command, string nativeTargetId,
            CancellationToken cancellation, Action sending);
        protected abstract Task<HttpResponseMessage> ReadOrderAsync(OrderKey target, CancellationToken cancellation);
        protected abstract DispatchReceipt ParseReceipt(ExecutionCommand command, string nativeTargetId, XElement root);
        protected abstract IReadOnlyList<ExecutionEvent> ParseQuery(OrderKey target, XElement root, long strategySourceEpoch);
        protected virtual string[] CommandQuotas(ExecutionCommand command) =>
            Quotas(false, command.Primitive == ExecutionPrimitive.Cancel);
        /// <summary>A 429 suspends the buckets the request drew from for one second.</summary>
        protected virtual void ObserveHeaders(HttpResponseMessage response, bool query, bool cancel)
        {
            if ((int)response.StatusCode != 429) return;
            foreach (string quota in Quotas(query, cancel)) Scheduler.Suspend(quota, Clock.MonotonicMilliseconds + 1000);
        }
        protected virtual void ObserveCommandHeaders(HttpResponseMessage response, ExecutionCommand command) =>
            ObserveHeaders(response, false, command.Primitive == ExecutionPrimitive.Cancel);
        protected virtual bool SupportsNativeReduction(TradingPositionMode mode) =>
            mode == TradingPositionMode.OneWay || mode == TradingPositionMode.Hedge;
        /// <summary>No native entry replacement unless the venue parses one.</summary>
        protected virtual EntryReplaceEligibility ParseNativeEntryReplaceOrder(OrderKey target, XElement root,
            long startedMilliseconds, DateTimeOffset observedAt) => null;
        /// <summary>A venue without an open-order read answers null; the order is then read by its own key.</summary>
        protected virtual Task<XElement> ReadOrdinaryInventoryAsync(InstrumentKey instrument, CancellationToken token) =>
            Task.FromResult<XElement>(null);
        /// <summary>Private stream message of this generation; the venue subclass maps it.</summary>
        public virtual void ReceivePrivateJson(string json, long generation) { }
        public void RoutePrivateEvent(string json) => ReceivePrivateJson(json, Generation);

        // ---- command transport ------------------------------------------------------------------------

        public ExecutionCapabilities GetCapabilities(InstrumentKey instrument)
        {
            lock (gate) return rules.TryGetValue(instrument, out var value) ? value : ExecutionCapabilities.ForCancelOnly(true);
        }
        protected void ObserveRules(InstrumentKey instrument, ExecutionCapabilities value)
        {
            if (!Context.Accepts(instrument) || value == null) throw new ArgumentException("Foreign native rules");
            lock (gate) rules[instrument] = value;
        }

        public async Task<DispatchReceipt> DispatchAsync(ExecutionCommand command, string nativeTargetId,
            Func<ExecutionError> authorizeWrite, CancellationToken cancellation)
        {
            if (command == null || authorizeWrite == null) throw new ArgumentNullException();
            Record(command.Id, ExecutionTraceStage.Dispatch);
            if (!command.Id.Context.Equals(Context) || command.Generation != Generation)
                return NotSent(command.Id, ExecutionError.SessionChanged);
            bool sent = false;
            try
            {
                ValidateNativeTarget(command.Target);
                if (command.IsReducing && !SupportsNativeReduction(PositionMode(command.Id.Instrument)))
                    return NotSent(command.Id, ExecutionError.Unsupported);
                if (command.IsOrder) Track(command.Id);
                if (command.IsEntry && command.Basis != null) RememberStrategyEntry(command);
                if (command.Amend?.ReplacementOrderId.IsValid == true) Track(command.Amend.ReplacementOrderId);
                await Scheduler.AcquireAsync(CommandQuotas(command), 20, cancellation).ConfigureAwait(false);
                using (var response = await SendCommandAsync(command, nativeTargetId, cancellation, () =>
                       {
                           CheckWrite(command.DeadlineMilliseconds, authorizeWrite);
                           sent = true;
                           Record(command.Id, ExecutionTraceStage.TransportSend);
                       }).ConfigureAwait(false))
                {
                    ObserveCommandHeaders(response, command);
                    var failed = HttpFailure(command.Id, response);
                    if (failed != null) return failed;
                    var receipt = ParseReceipt(command, nativeTargetId,
                        NativeJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
                    if (receipt.Status == ReceiptStatus.Accepted && !string.IsNullOrEmpty(receipt.NativeOrderId) && command.IsOrder)
                        ObserveNativeId(command.Id, receipt.NativeOrderId);
                    Record(command.Id, ExecutionTraceStage.Ack);
                    return receipt;
                }
            }
            catch (Exception error) { return Failure(command.Id, error, sent); }
        }
        /// <summary>The last check before a write leaves: session, recovery, deadline, then the caller.</summary>
        private void CheckWrite(long deadlineMilliseconds, Func<ExecutionError> authorizeWrite)
        {
            if (!SessionReady() || RecoveryRequired) throw new BeforeSendException(ExecutionError.NotReady);
            if (deadlineMilliseconds > 0 && Clock.MonotonicMilliseconds >= deadlineMilliseconds)
                throw new BeforeSendException(ExecutionError.Expired);
            var error = authorizeWrite();
            if (error != ExecutionError.None) throw new BeforeSendException(error);
        }
        private static DispatchReceipt NotSent(OrderKey id, ExecutionError error, string reason = null) =>
            new DispatchReceipt(id, ReceiptStatus.NotSent, error, reason);
        /// <summary>
        /// A refusal the venue gave in plain HTTP (4xx other than 408/429) is a rejection; a throttle,
        /// timeout or server error leaves the outcome unknown.
        /// </summary>
        private static DispatchReceipt HttpFailure(OrderKey id, HttpResponseMessage response)
        {
            int status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode) return null;
            return status >= 400 && status < 500 && status != 408 && status != 429
                ? new DispatchReceipt(id, ReceiptStatus.Rejected, ExecutionError.NativeRejected, "HTTP " + status)
                : new DispatchReceipt(id, ReceiptStatus.Unknown, ExecutionError.TransportAmbiguous, "HTTP " + status);
        }
        private static DispatchReceipt Failure(OrderKey id, Exception error, bool sent)
        {
            if (sent) return new DispatchReceipt(id, ReceiptStatus.Unknown, ExecutionError.TransportAmbiguous, error.Message);
            return NotSent(id, error is BeforeSendException refused ? refused.Error
                : error is OperationCanceledException ? ExecutionError.Expired
                : error is NotSupportedException ? ExecutionError.Unsupported
                : error is ArgumentException ? ExecutionError.InvalidPlan : ExecutionError.NotReady, error.Message);
        }
        private void Record(OrderKey id, ExecutionTraceStage stage)
        {
            try { observer?.Record(id, Generation, stage); } catch { }
        }

        // ---- order queries ----------------------------------------------------------------------------

        public async Task<IReadOnlyList<ExecutionEvent>> QueryOrderAsync(OrderKey target, long generation, CancellationToken cancellation)
        {
            if (generation != Generation || !target.Context.Equals(Context)) return Array.Empty<ExecutionEvent>();
            ValidateNativeTarget(target);
            long epoch = StrategySourceEpoch;
            var root = await ReadOrderRootAsync(target, cancellation).ConfigureAwait(false);
            return ParseQuery(target, root, epoch);
        }
        private async Task<XElement> ReadOrderRootAsync(OrderKey target, CancellationToken cancellation)
        {
            await Scheduler.AcquireAsync(Quotas(true, false), 10, cancellation).ConfigureAwait(false);
            if (!SessionReady()) throw new InvalidOperationException("Native session not ready");
            using (var response = await ReadOrderAsync(target, cancellation).ConfigureAwait(false))
            {
                ObserveHeaders(response, true, false);
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                if (!SessionReady()) throw new InvalidOperationException("Stale native order read");
                return NativeJson.Parse(body);
            }
        }
        public async Task<ExecutionEvent> QueryFinalCancellationAsync(OrderKey target, long generation, CancellationToken cancellation) =>
            (await QueryOrderAsync(target, generation, cancellation).ConfigureAwait(false))
                .LastOrDefault(fact => fact.Kind == ExecutionEventKind.Cancelled && fact.FinalCumulativeQuantity);

        /// <summary>
        /// Reads the venue's open orders (or the order itself) and returns the target's row as an
        /// observed adoption. The ordinary-limit proof is attached only when every behaviour field of
        /// the row is inert and the instrument's margin configuration is freshly observed.
        /// </summary>
        public async Task<ObservedOrderAdoption> QueryOrdinaryLimitOrderAsync(OrderKey target, long generation, CancellationToken cancellation)
        {
            if (generation != Generation || !target.Context.Equals(Context)) return null;
            ValidateNativeTarget(target);
            long start = Clock.MonotonicMilliseconds;
            var root = await ReadOrdinaryInventoryAsync(target.Instrument, cancellation).ConfigureAwait(false)
                ?? await ReadOrderRootAsync(target, cancellation).ConfigureAwait(false);
            var row = Rows(root).SingleOrDefault(item => MatchesNative(target, NativeOrderId(item),
                NativeJson.Text(item, Bybit ? "orderLinkId" : "clientOrderId"), NativeJson.Text(item, "symbol")));
            if (row == null) return null;
            var now = Clock.UtcNow;
            var adoption = Bybit
                ? NativeObservedOrderMapping.Bybit(Context, Generation, NextPrivateObservationRevision(), "native.rest.order.ordinary", now, row, target.Instrument.MarketType)
                : NativeObservedOrderMapping.BingX(Context, Generation, NextPrivateObservationRevision(), "native.rest.order.ordinary", now, row);
            var policy = NativeOrdinaryLimitMapping.BingXPostOnly(row) ? LimitExecutionPolicy.PostOnly : LimitExecutionPolicy.Gtc;
            bool ordinary = Bybit ? NativeOrdinaryLimitMapping.Bybit(row, out policy) : NativeOrdinaryLimitMapping.BingX(row);
            var limits = CurrentLimits(target.Instrument);
            if (!ordinary || limits == null) return adoption;
            string binding = Bybit ? "0" : "BOTH";
            var proof = new OrdinaryLimitOrderProof("native.rest.order.ordinary", adoption.Revision, now, now.AddMilliseconds(5000),
                start, start + 5000, limits.Metadata.PositionMode, binding, limits.Margin, binding, "native.configuration",
                limits.Metadata.Configuration.Revision, false, false, false, false, false, false);
            return NativeOrdinaryLimitMapping.WithProof(adoption, proof, policy);
        }
        /// <summary>Order rows of any reply shape both venues use: result.list, data.orders, data array, data.order or data.</summary>
        private static IEnumerable<XElement> Rows(XElement root)
        {
            var list = root?.Element("result")?.Element("list");
            if (list != null) return list.Elements("item");
            var data = root?.Element("data");
            if (data == null) return Enumerable.Empty<XElement>();
            if (data.Element("orders") != null) return data.Element("orders").Elements("item");
            if (data.Attribute("type")?.Value == "array") return data.Elements("item");
            return new[] { data.Element("order") ?? data };
        }
        private static string NativeOrderId(XElement row)
        {
            string id = NativeJson.Text(row, "orderId");
            return id.Length > 0 ? id : NativeJson.Text(row, "orderID");
        }

        // ---- identity ---------------------------------------------------------------------------------

        /// <summary>
        /// The native client id is a pure function of the key, so a restored journal record maps to the
        /// id its order was sent with: "lynx" and 32 hex digits of SHA-256 over the key, 36 characters in
        /// lower case, which both venues accept.
        /// </summary>
        protected string NativeClientId(OrderKey target)
        {
            if (!target.IsValid || !target.Context.Equals(Context)) throw new ArgumentException("Foreign native order identity");
            lock (gate)
            {
                if (clientIds.TryGetValue(target, out var known)) return known;
                string id;
                using (var sha = SHA256.Create())
                    id = "lynx" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n",
                        Context.Connection.Venue.Exchange, ((int)Context.Connection.Venue.Environment).ToString(),
                        Context.Connection.ProfileId, target.Instrument.MarketType, target.Instrument.Symbol, target.ClientOrderId))))
                        .Replace("-", "").ToLowerInvariant().Substring(0, 32);
                clientIds[target] = id;
                clientOwners[target.Instrument.Symbol + "\n" + id] = target;
                return id;
            }
        }
        /// <summary>Registers a terminal-created order so its stream and query rows resolve to it.</summary>
        public void Track(OrderKey target) => NativeClientId(target);
        public bool TryGetNativeClientOrderId(OrderKey intent, out string nativeClientOrderId)
        {
            lock (gate) return clientIds.TryGetValue(intent, out nativeClientOrderId);
        }
        public bool TryResolveNativeClient(string nativeClientOrderId, string symbol, out OrderKey target)
        {
            lock (gate)
                return clientOwners.TryGetValue(symbol + "\n" + (nativeClientOrderId ?? "").ToLowerInvariant(), out target);
        }
        protected string ObservedNativeId(OrderKey target)
        {
            lock (gate) return nativeIds.TryGetValue(target, out var id) ? id : null;
        }
        private void ObserveNativeId(OrderKey target, string nativeId)
        {
            lock (gate)
            {
                if (nativeIds.ContainsKey(target) || nativeOwners.ContainsKey(nativeId)) return;
                nativeIds[target] = nativeId;
                nativeOwners[nativeId] = target;
            }
        }
        /// <summary>
        /// A row belongs to the target when it is on the target's symbol, its client id (if any) is the
        /// target's own, and its native id (if any) agrees with the one already observed; at least one
        /// of the two ids must tie it to the target.
        /// </summary>
        protected bool MatchesNative(OrderKey target, string nativeId, string nativeClientId, string symbol)
        {
            if (symbol != target.Instrument.Symbol || !TryGetNativeClientOrderId(target, out var client)) return false;
            string observed = ObservedNativeId(target);
            bool byClient = !string.IsNullOrEmpty(nativeClientId) && string.Equals(nativeClientId, client, StringComparison.OrdinalIgnoreCase);
            bool byNative = !string.IsNullOrEmpty(nativeId) && nativeId == observed;
            if (!string.IsNullOrEmpty(nativeClientId) && !byClient) return false;
            if (observed != null && !string.IsNullOrEmpty(nativeId) && !byNative) return false;
            if (byClient && !string.IsNullOrEmpty(nativeId)) ObserveNativeId(target, nativeId);
            return byClient || byNative;
        }
        /// <summary>
        /// The first creation time seen for a target pins its lifetime; a row with another creation time is
        /// an earlier or later order that reused the client id.
        /// </summary>
        protected bool MatchesCreation(OrderKey target, XElement row, string field)
        {
            string creation = NativeJson.Text(row, field);
            if (creation.Length == 0 || !long.TryParse(creation, out long value) || value <= 0) return false;
            lock (gate)
            {
                if (creations.TryGetValue(target, out var known)) return known == creation;
                creations[target] = creation;
                return true;
            }
        }
        /// <summary>A stream row without a creation time matches only a target whose lifetime a query already pinned.</summary>
        protected bool MatchesPrivateCreation(OrderKey target, string creation)
        {
            if (string.IsNullOrEmpty(creation)) { lock (gate) return creations.ContainsKey(target) || nativeIds.ContainsKey(target); }
            return MatchesCreation(target, new XElement("item", new XElement("time", creation)), "time");
        }
        protected bool ResolveObserved(string nativeId, string nativeClientId, string symbol, out OrderKey target)
        {
            lock (gate)
            {
                if (!string.IsNullOrEmpty(nativeId) && nativeOwners.TryGetValue(nativeId, out target) && target.Instrument.Symbol == symbol)
                    return string.IsNullOrEmpty(nativeClientId) || string.Equals(clientIds[target], nativeClientId, StringComparison.OrdinalIgnoreCase);
            }
            if (!TryResolveNativeClient(nativeClientId, symbol, out target)) return false;
            string observed = ObservedNativeId(target);
            if (observed != null && !string.IsNullOrEmpty(nativeId) && observed != nativeId) return false;
            if (!string.IsNullOrEmpty(nativeId)) ObserveNativeId(target, nativeId);
            return true;
        }

        // ---- events -----------------------------------------------------------------------------------

        /// <summary>
        /// One order fact of this generation. A trade fact carries its signature as the native trade id;
        /// the source time is the venue's millisecond timestamp.
        /// </summary>
        protected ExecutionEvent Fact(OrderKey target, string nativeOrderId, string signature, string source,
            ExecutionEventKind kind, decimal cumulative, long sourceMilliseconds, long? sequence = null, bool finalCumulativeQuantity = false)
        {
            if (!string.IsNullOrEmpty(nativeOrderId)) ObserveNativeId(target, nativeOrderId);
            return new ExecutionEvent(target, Generation, signature, source, kind, cumulative,
                DateTimeOffset.FromUnixTimeMilliseconds(sourceMilliseconds), Clock.UtcNow, nativeOrderId, sequence,
                kind == ExecutionEventKind.Fill ? signature : null, finalCumulativeQuantity);
        }
        protected void Enqueue(ExecutionEvent fact) => Raise(EventReceived, fact);
        /// <summary>
        /// A lost or unreadable private message means facts may be missing: writes stop, every configuration
        /// authority is void, and the owner is told to rebuild.
        /// </summary>
        protected void MarkStreamGap()
        {
            if (Interlocked.Exchange(ref recoveryRequired, 1) != 0) return;
            InvalidateConfiguration(null);
            var handlers = RecoveryNeeded;
            if (handlers != null) foreach (Action handler in handlers.GetInvocationList()) try { handler(); } catch { }
        }
        public Task ConfirmGapDegradedAsync()
        {
            MarkStreamGap();
            return Task.CompletedTask;
        }
        protected long NextPrivateObservationRevision() => Interlocked.Increment(ref privateRevision);
        protected long NextConfigurationEvidenceRevision() => Interlocked.Increment(ref configurationRevision);
        protected void PublishPrivateObservation(ObservedOrderAdoption adoption)
        {
            if (adoption == null) return;
            Raise(InventoryReceived, new ObservedOrderInventory(Context, Generation, adoption.Revision, adoption.Source, new[] { adoption }));
        }
        /// <summary>Publishes the current terms of a target's order row (a REST-shaped reply) as an observation.</summary>
        protected void PublishQueryTerms(OrderKey target, XElement root, DateTimeOffset observedAt, long observedMilliseconds,
            OrderEvidenceAuthority authority)
        {
            var row = Rows(root).FirstOrDefault(item => MatchesNative(target, NativeOrderId(item),
                NativeJson.Text(item, Bybit ? "orderLinkId" : "clientOrderId"), NativeJson.Text(item, "symbol")));
            if (row == null) return;
            PublishPrivateObservation(Bybit
                ? NativeObservedOrderMapping.Bybit(Context, Generation, NextPrivateObservationRevision(), "native.order.terms", observedAt, row, target.Instrument.MarketType, authority)
                : NativeObservedOrderMapping.BingX(Context, Generation, NextPrivateObservationRevision(), "native.order.terms", observedAt, row));
        }
        /// <summary>
        /// Observed terms prove an amendment when they are the amended order's row with the requested
        /// quantity and price.
        /// </summary>
        public bool TryBindAmendEvidence(ExecutionCommand command, ObservedOrderAdoption adoption, ref ObservedOrderAdoption normalized)
        {
            if (command?.Amend == null || adoption == null || !adoption.Context.Equals(Context) || adoption.Generation != Generation
                || !adoption.Instrument.Equals(command.Target.Instrument) || adoption.NativeOrderId != command.Amend.NativeOrderId
                || adoption.Quantity != command.Quantity || adoption.Price != command.Price) return false;
            normalized = adoption;
            return true;
        }
        private static void Raise<T>(Action<T> handlers, T value)
        {
            if (handlers == null) return;
            foreach (Action<T> handler in handlers.GetInvocationList())
                try { handler(value); } catch { }
        }
    }
}
