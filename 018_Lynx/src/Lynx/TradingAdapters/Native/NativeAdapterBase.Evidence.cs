/*
 * The evidence half of the native adapter base: strategy entry fills and positions, position
 * protection (dispatch, query, discovery and passive observation), account configuration
 * (capabilities from observed limits, the guarded write, read-back) and the records a restarted
 * terminal hands back from its journal. A configuration write runs under an epoch: every
 * invalidation advances it, and an authority read before the advance can no longer be published.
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

namespace Lynx.TradingAdapters.Native
{
    public abstract partial class NativeAdapterBase
    {
        /// <summary>
        /// Locks the strategy entry, fill, position, protection-id and replacement dictionaries
        /// below; the limits dictionary is read and written under gate instead, the lock the
        /// configuration epoch is also advanced under.
        /// </summary>
        private readonly object evidenceGate = new object();
        /// <summary>
        /// Entry commands by order id. ObserveStrategyEntryRow turns an order row into fill
        /// evidence only when its target is in here, so an entry must be remembered (at dispatch or
        /// on journal restore) before its rows count.
        /// </summary>
        private readonly Dictionary<OrderKey, ExecutionCommand> strategyEntries = new Dictionary<OrderKey, ExecutionCommand>();
        /// <summary>
        /// Latest cumulative fill per entry order; a stored fill is replaced only by a row whose
        /// cumulative quantity is at least as large.
        /// </summary>
        private readonly Dictionary<OrderKey, StrategyEntryFillEvidence> entryFills = new Dictionary<OrderKey, StrategyEntryFillEvidence>();
        /// <summary>
        /// Last observed open leg per position key. A leg that goes flat produces no new evidence,
        /// so its old entry simply ages past its deadline and the getter stops returning it.
        /// </summary>
        private readonly Dictionary<PositionKey, StrategyPositionEvidence> strategyPositions = new Dictionary<PositionKey, StrategyPositionEvidence>();
        /// <summary>
        /// Native id of each protection intent, taken from an accepted dispatch receipt or a
        /// restored journal record; queries fall back to the intent's PreviousNativeId when no id
        /// is stored.
        /// </summary>
        private readonly Dictionary<OrderKey, string> protectionIds = new Dictionary<OrderKey, string>();
        /// <summary>
        /// Replace eligibility keyed by order id; both the original order and its replacement are
        /// stored here, each under its own key.
        /// </summary>
        private readonly Dictionary<OrderKey, EntryReplaceEligibility> entryReplacements = new Dictionary<OrderKey, EntryReplaceEligibility>();
        /// <summary>
        /// Leverage limits per instrument, valid only while their metadata's configuration is fresh
        /// (see CurrentLimits).
        /// </summary>
        private readonly Dictionary<InstrumentKey, ConfigurationLimits> limits = new Dictionary<InstrumentKey, ConfigurationLimits>();
        /// <summary>
        /// strategySourceEpoch counts private strategy rows so older query rows can be recognised;
        /// strategyRevision gives each fill evidence a strictly increasing revision. Both are only
        /// touched through Interlocked.
        /// </summary>
        private long strategySourceEpoch, strategyRevision;

        /// <summary>
        /// Each event below is raised after the matching cache is updated and outside evidenceGate,
        /// so a handler may call the Get methods of this class.
        /// </summary>
        public event Action<StrategyPositionEvidence> StrategyPositionReceived;
        public event Action<StrategyEntryFillEvidence> StrategyEntryFillReceived;
        public event Action<PositionProtectionEvidence> ProtectionReceived;
        public event Action<ProtectionObservationInventory> ProtectionInventoryReceived;
        public event Action<AccountConfigurationEvidence> AccountConfigurationReceived;

        /// <summary>
        /// Venue transport hooks. The sending callback passed to the two Send hooks holds the
        /// dispatch methods' last checks before the request; if it throws, the local sent flag
        /// stays false and Failure is told the request did not leave.
        /// </summary>
        protected abstract Task<HttpResponseMessage> SendNativeProtectionAsync(PositionProtectionIntent intent, CancellationToken cancellation, Action sending);
        protected abstract Task<XElement> ReadNativeProtectionAsync(PositionProtectionIntent intent, string nativeId, CancellationToken token);
        protected abstract Task<XElement> ReadProtectionDiscoveryAsync(PositionProtectionDiscoveryScope scope, CancellationToken token);
        protected abstract Task<HttpResponseMessage> SendNativeConfigurationAsync(AccountConfigurationIntent intent, CancellationToken token, Action sending);
        protected abstract Task<AccountConfigurationEvidence> ReadNativeConfigurationAsync(AccountConfigurationIntent intent, CancellationToken token);
        protected abstract Task<AccountConfigurationMutationReadiness> RefreshConfigurationMutationReadinessAsync(AccountConfigurationIntent intent, CancellationToken token);
        /// <summary>
        /// Called after each configuration epoch advance, with a null extent for an account-wide
        /// write and with the new epoch value; it runs outside gate.
        /// </summary>
        protected abstract void NativeConfigurationInvalidated(InstrumentKey? extent, long epoch);

        // ---- strategy evidence ------------------------------------------------------------------------

        /// <summary>Advanced by each private strategy row; a query row read under an older epoch is stale.</summary>
        private long StrategySourceEpoch => Interlocked.Read(ref strategySourceEpoch);
        /// <summary>
        /// Overwrites any earlier command with the same id.
        /// </summary>
        private void RememberStrategyEntry(ExecutionCommand command)
        {
            lock (evidenceGate) strategyEntries[command.Id] = command;
        }
        /// <summary>
        /// Rebuilds entry tracking after a restart: non-entry commands and other contexts are
        /// ignored, the order is tracked, its native id is bound when the receipt has one, and the
        /// command is remembered so later rows become fill evidence again.
        /// </summary>
        public void RestoreStrategyEntryRecord(JournalRecord record)
        {
            if (record?.Command == null || !record.Command.IsEntry || !record.Command.Id.Context.Equals(Context)) return;
            Track(record.Command.Id);
            if (!string.IsNullOrEmpty(record.Receipt?.NativeOrderId)) ObserveNativeId(record.Command.Id, record.Receipt.NativeOrderId);
            RememberStrategyEntry(record.Command);
        }
        /// <summary>
        /// Turns an order row of a strategy entry into its cumulative fill evidence. The three row shapes
        /// are the REST rows of either venue and the compact private row (i, z, ap, X, ps). A query row
        /// read before a newer private row arrived is dropped.
        /// </summary>
        protected void ObserveStrategyEntryRow(OrderKey target, XElement row, bool compact, string source,
            OrderEvidenceAuthority authority, long sourceMilliseconds, long? strategySourceEpoch)
        {
            // A caller passing an epoch is a query read; if a private row advanced the epoch
            // meanwhile (read under 4, now 5), the query row is older than what the stream already
            // said and is dropped.
            if (strategySourceEpoch.HasValue && strategySourceEpoch.Value != StrategySourceEpoch) return;
            ExecutionCommand command;
            // Rows of orders that are not remembered strategy entries produce no evidence.
            lock (evidenceGate) if (!strategyEntries.TryGetValue(target, out command)) return;
            // Only a Bybit REST row has cumExecQty; a compact row is read by its own short keys
            // whatever this flag says.
            bool bybit = row.Element("cumExecQty") != null;
            string nativeId = compact ? NativeJson.Text(row, "i") : NativeOrderId(row);
            string status = NativeJson.Text(row, compact ? "X" : bybit ? "orderStatus" : "status");
            string binding = NativeJson.Text(row, compact ? "ps" : bybit ? "positionIdx" : "positionSide");
            decimal filled = NativeJson.Decimal(row, compact ? "z" : bybit ? "cumExecQty" : "executedQty");
            string averageText = NativeJson.Text(row, compact ? "ap" : "avgPrice");
            // An empty average price becomes null instead of being parsed.
            decimal? average = averageText.Length == 0 ? (decimal?)null : NativeJson.Decimal(row, compact ? "ap" : "avgPrice");
            // When the caller gives no source time, the row's own update time is used, under the
            // venue's field name.
            if (sourceMilliseconds <= 0) sourceMilliseconds = NativeJson.Integer(row, bybit ? "updatedTime" : "updateTime");
            // Terminal statuses in both venues' spellings; a partially filled order that is still
            // working is not final.
            bool final = status is "Filled" or "FILLED" or "Cancelled" or "CANCELED" or "CANCELLED" or "PartiallyFilledCanceled" or "Deactivated" or "Rejected" or "REJECTED" or "EXPIRED";
            // Only a private row (no epoch passed) advances the epoch, which voids any query row
            // read before it.
            if (!strategySourceEpoch.HasValue) Interlocked.Increment(ref this.strategySourceEpoch);
            StrategyEntryFillEvidence evidence;
            // The evidence constructor may reject its arguments with ArgumentException; such a row
            // is dropped without caching or raising anything.
            try
            {
                // The evidence expires 15 seconds after now on the monotonic clock; an empty
                // binding is stored as "0", and the average is kept only once something has
                // filled.
                evidence = new StrategyEntryFillEvidence(target, new PositionKey(Context, target.Instrument, command.Side),
                    PositionMode(target.Instrument), Generation, Interlocked.Increment(ref strategyRevision), Clock.MonotonicMilliseconds + 15000,
                    nativeId, binding.Length == 0 ? "0" : binding, filled, filled > 0 ? average : null, final, source, authority,
                    DateTimeOffset.FromUnixTimeMilliseconds(sourceMilliseconds), Clock.UtcNow);
            }
            catch (ArgumentException) { return; }
            lock (evidenceGate)
            {
                // A cumulative fill never goes back: an older, smaller row keeps the stored one.
                if (entryFills.TryGetValue(target, out var known) && known.CumulativeFilled > evidence.CumulativeFilled) return;
                // Equal quantities replace the stored fill, so a later row with the same fill but
                // a final status is still stored.
                entryFills[target] = evidence;
            }
            Raise(StrategyEntryFillReceived, evidence);
        }
        /// <summary>
        /// Returns null when the generation changed, nothing is cached, the cached fill belongs to
        /// another position key, or its deadline has passed.
        /// </summary>
        public StrategyEntryFillEvidence GetCachedStrategyEntryFill(OrderKey target, PositionKey position, long generation)
        {
            lock (evidenceGate)
                return generation == Generation && entryFills.TryGetValue(target, out var fill) && fill.Target.Equals(position)
                    && Clock.MonotonicMilliseconds < fill.DeadlineMilliseconds ? fill : null;
        }
        /// <summary>
        /// The order query is awaited only for its side effect of delivering rows to
        /// ObserveStrategyEntryRow; the answer is whatever the cache holds afterwards, possibly
        /// null.
        /// </summary>
        public async Task<StrategyEntryFillEvidence> QueryStrategyEntryFillAsync(OrderKey target, PositionKey position, long generation, CancellationToken cancellation)
        {
            await QueryOrderAsync(target, generation, cancellation).ConfigureAwait(false);
            return GetCachedStrategyEntryFill(target, position, generation);
        }
        /// <summary>
        /// Returns null for another generation, an unknown leg, or evidence past its deadline.
        /// </summary>
        public StrategyPositionEvidence GetCachedStrategyPosition(PositionKey target, long generation)
        {
            lock (evidenceGate)
                return generation == Generation && strategyPositions.TryGetValue(target, out var position)
                    && Clock.MonotonicMilliseconds < position.DeadlineMilliseconds ? position : null;
        }
        /// <summary>
        /// The warm refresh for the instrument runs only when the generation is current and a warm
        /// service is bound; its position rows reach ObserveProtectionPositions, and the answer is
        /// then read from the cache.
        /// </summary>
        public async Task<StrategyPositionEvidence> QueryStrategyPositionAsync(PositionKey target, long generation, CancellationToken cancellation)
        {
            if (generation == Generation && ConfigurationWarm != null)
                await ConfigurationWarm.RefreshAsync(target.Instrument, cancellation, true).ConfigureAwait(false);
            return GetCachedStrategyPosition(target, generation);
        }

        // ---- positions and protection observation ------------------------------------------------------

        /// <summary>The warm service whose position observations anchor configuration and protection.</summary>
        protected NativeWarmService ConfigurationWarm { get; private set; }
        /// <summary>
        /// Rejects a warm service of another context or generation, so only this session's
        /// observations anchor configuration and protection.
        /// </summary>
        public void BindProtectionPositions(NativeWarmService warm)
        {
            if (warm == null || !warm.Context.Equals(Context) || warm.Generation != Generation) throw new ArgumentException("Foreign warm owner");
            ConfigurationWarm = warm;
        }
        /// <summary>
        /// Position rows published with the warm facts become strategy position evidence (open legs) and,
        /// for a venue with position-slot protection, observations of the slot's stop and take-profit.
        /// </summary>
        public void ObserveProtectionPositions(PreparationFacts metadata, IEnumerable<XElement> rows)
        {
            // Metadata of another context or generation, or no rows, is ignored without an error.
            if (metadata == null || !metadata.Context.Equals(Context) || metadata.Generation != Generation || rows == null) return;
            var observations = new List<ProtectionObservation>();
            foreach (var row in rows)
            {
                // Rows of other symbols in the same reply are skipped.
                if (NativeJson.Text(row, "symbol") != metadata.Instrument.Symbol) continue;
                // Unparsable rows and flat legs yield no evidence and no slot observation.
                if (!PositionRow(row, out var side, out var quantity, out var binding) || quantity == 0) continue;
                var target = new PositionKey(Context, metadata.Instrument, side);
                string averageText = NativeJson.Text(row, "avgPrice");
                // Revision and deadline come from the metadata's position facts, so every leg of
                // one read shares them.
                var position = new StrategyPositionEvidence(target, metadata.PositionMode, Generation, metadata.Revision,
                    metadata.Positions.DeadlineMilliseconds, binding, quantity, averageText.Length == 0 ? (decimal?)null : NativeJson.Decimal(row, "avgPrice"),
                    "native.rest.positions", Clock.UtcNow);
                lock (evidenceGate) strategyPositions[target] = position;
                Raise(StrategyPositionReceived, position);
                // Only Bybit keeps stop and take-profit on the position itself; BingX protection
                // is observed from its conditional orders instead.
                if (!Bybit) continue;
                foreach (var role in new[] { PositionProtectionRole.StopLoss, PositionProtectionRole.TakeProfit })
                {
                    string field = role == PositionProtectionRole.StopLoss ? "stopLoss" : "takeProfit";
                    // A missing or zero trigger means the slot is empty, and no observation is
                    // made for it.
                    decimal trigger = NativeJson.Text(row, field).Length == 0 ? 0 : NativeJson.Decimal(row, field);
                    if (trigger <= 0) continue;
                    // The slot covers the whole leg at its current size and closes on the opposite
                    // side: a Long leg's stop is a Short close.
                    observations.Add(new ProtectionObservation(new NativeProtectionIdentity(target, role, metadata.PositionMode,
                            PositionProtectionCoverage.NativeWholePosition, binding), ProtectionNativeKind.NativeManagedMarket,
                        ProtectionObservationOrigin.NativeObserved, Generation, NextPrivateObservationRevision(), metadata.Revision,
                        metadata.Positions.DeadlineMilliseconds, "native.rest.positions.slot", null, Clock.UtcNow,
                        OrderEvidenceAuthority.AuthoritativeQuery, quantity, 0m, trigger, Basis(NativeJson.Text(row, field == "stopLoss" ? "slTriggerBy" : "tpTriggerBy")),
                        ReductionGuarantee.NativeLegClose, side == PositionSide.Long ? PositionSide.Short : PositionSide.Long, true, true));
                }
            }
            // Raised only when some slot holds a trigger, unlike ObserveProtectionInventory, which
            // also raises an empty inventory.
            if (observations.Count > 0) Raise(ProtectionInventoryReceived, new ProtectionObservationInventory(Context, Generation, observations));
        }
        /// <summary>
        /// Side, size and binding of a position row: Bybit rows carry side and size with positionIdx,
        /// BingX rows positionSide (LONG, SHORT, or BOTH with a signed amount) and positionAmt.
        /// </summary>
        private static bool PositionRow(XElement row, out PositionSide side, out decimal quantity, out string binding)
        {
            // Defaults make the method return false for a row of neither shape.
            side = PositionSide.Unknown; quantity = 0; binding = null;
            // Bybit shape: side Buy or Sell and an unsigned size.
            if (row.Element("size") != null)
            {
                quantity = NativeJson.Decimal(row, "size");
                string text = NativeJson.Text(row, "side");
                side = text == "Buy" ? PositionSide.Long : text == "Sell" ? PositionSide.Short : PositionSide.Unknown;
                binding = NativeJson.Text(row, "positionIdx");
            }
            else if (row.Element("positionAmt") != null)
            {
                // BingX shape: LONG or SHORT decides the side directly; BOTH falls back to the
                // sign of positionAmt, so BOTH with -3 is Short with quantity 3, and BOTH with 0
                // is Unknown.
                decimal amount = NativeJson.Decimal(row, "positionAmt");
                binding = NativeJson.Text(row, "positionSide");
                side = binding == "LONG" ? PositionSide.Long : binding == "SHORT" ? PositionSide.Short
                    : amount > 0 ? PositionSide.Long : amount < 0 ? PositionSide.Short : PositionSide.Unknown;
                quantity = Math.Abs(amount);
            }
            // A row counts only with a known side and a non-empty binding.
            return side != PositionSide.Unknown && !string.IsNullOrEmpty(binding) && quantity >= 0;
        }
        /// <summary>
        /// Both venues' spellings of mark and index are recognised; any other text, including
        /// empty, is treated as last price.
        /// </summary>
        private static ProtectionTriggerBasis Basis(string text) =>
            text is "MarkPrice" or "MARK_PRICE" ? ProtectionTriggerBasis.Mark : text is "IndexPrice" or "INDEX_PRICE" ? ProtectionTriggerBasis.Index : ProtectionTriggerBasis.Last;
        /// <summary>
        /// A conditional close order row (reduce-only stop or take-profit) seen on the private stream or in
        /// an open-order read, as a protection observation of the position it closes.
        /// </summary>
        private ProtectionObservation ProtectionOrder(XElement row, long positionRevision, long deadline, string source, OrderEvidenceAuthority authority)
        {
            // Bybit marks a conditional order in stopOrderType, BingX in type.
            string type = NativeJson.Text(row, Bybit ? "stopOrderType" : "type");
            PositionProtectionRole role;
            // Any other order type, such as a plain limit order, is not protection and yields
            // null.
            if (type is "StopLoss" or "PartialStopLoss" or "STOP_MARKET") role = PositionProtectionRole.StopLoss;
            else if (type is "TakeProfit" or "PartialTakeProfit" or "TAKE_PROFIT_MARKET") role = PositionProtectionRole.TakeProfit;
            else return null;
            string id = NativeOrderId(row), symbol = NativeJson.Text(row, "symbol");
            // Without an order id or symbol the observation could not be matched, so none is made.
            if (id.Length == 0 || symbol.Length == 0) return null;
            // The order sells to close a long and buys to close a short.
            var closing = NativeObservedOrderMapping.Side(row);
            // A row whose side cannot be mapped cannot name a position and is skipped.
            if (closing == PositionSide.Unknown) return null;
            // The instrument is always built in the LINEAR category of this connection's venue.
            var instrument = new InstrumentKey(Context.Connection.Venue, "LINEAR", symbol);
            var mode = PositionMode(instrument);
            // Without a known position mode the target leg cannot be named, so the row is skipped.
            if (mode == TradingPositionMode.Unknown) return null;
            // Example: a close mapped to Long (a buy) protects the Short leg.
            var target = new PositionKey(Context, instrument, closing == PositionSide.Long ? PositionSide.Short : PositionSide.Long);
            string status = NativeJson.Text(row, Bybit ? "orderStatus" : "status");
            // Triggered counts as removed here, since a triggered conditional order no longer
            // protects anything.
            bool removed = status is "Cancelled" or "Deactivated" or "Filled" or "Triggered" or "CANCELED" or "CANCELLED" or "FILLED" or "EXPIRED";
            string creation = NativeJson.Text(row, Bybit ? "createdTime" : "time");
            // A removed order is reported with quantity 0 and no trigger price.
            decimal quantity = NativeJson.Decimal(row, Bybit ? "qty" : "origQty");
            string triggerField = Bybit ? "triggerPrice" : "stopPrice";
            return new ProtectionObservation(new NativeProtectionIdentity(target, role, mode, PositionProtectionCoverage.FixedQuantity,
                    Bybit ? NativeJson.Text(row, "positionIdx") : NativeJson.Text(row, "positionSide"), id, creation, true),
                ProtectionNativeKind.ConditionalMarket, ProtectionObservationOrigin.NativeObserved, Generation, NextPrivateObservationRevision(),
                positionRevision, deadline, source, null, Clock.UtcNow, authority, removed ? 0m : quantity, 0m,
                removed ? (decimal?)null : NativeJson.Decimal(row, triggerField), Basis(NativeJson.Text(row, Bybit ? "triggerBy" : "workingType")),
                ReductionGuarantee.NativeReduceOnly, closing, true, false, removed);
        }
        /// <summary>
        /// A private-stream protection order: it takes a fresh private revision as its position
        /// revision and expires 20 seconds from now.
        /// </summary>
        protected void ReceiveProtectionOrder(XElement row)
        {
            var observation = ProtectionOrder(row, NextPrivateObservationRevision(), Clock.MonotonicMilliseconds + 20000, "native.ws.order.protection",
                OrderEvidenceAuthority.AuthoritativePrivateEvent);
            // Rows that are not protection orders are ignored.
            if (observation != null) Raise(ProtectionInventoryReceived, new ProtectionObservationInventory(Context, Generation, new[] { observation }));
        }
        /// <summary>Open-order rows read with the warm order inventory, as the protection inventory of this generation.</summary>
        public void ObserveProtectionInventory(IEnumerable<XElement> rows, long deadlineMilliseconds, ObservedOrderInventory inventory)
        {
            // An inventory of another context or generation is ignored.
            if (rows == null || inventory == null || !inventory.Context.Equals(Context) || inventory.Generation != Generation) return;
            // All rows share the inventory's revision and the given deadline; the inventory is
            // raised even when empty, unlike the slot inventory.
            var observations = rows.Select(row => ProtectionOrder(row, inventory.Revision, deadlineMilliseconds, "native.rest.openOrders.protection",
                OrderEvidenceAuthority.AuthoritativeQuery)).Where(item => item != null).ToList();
            Raise(ProtectionInventoryReceived, new ProtectionObservationInventory(Context, Generation, observations));
        }

        // ---- protection transport ----------------------------------------------------------------------

        public PositionProtectionCapabilities GetProtectionCapabilities(InstrumentKey instrument, PositionProtectionRole role, TradingPositionMode mode)
        {
            // GetCapabilities throws before any protection capability is offered when entry rules
            // have not been observed.
            var known = GetCapabilities(instrument);
            // The BingX branch below keeps only one-way mode; any other mode becomes Unknown.
            if (!known.HasEntryRules) throw new NotSupportedException("Native protection rules not observed");
            // Bybit keeps one stop and one take-profit per position leg; BingX places reduce-only
            // conditional orders in one-way mode and cancels them by id, so a change cancels and
            // places again once the cancel's final quantity is read.
            return Bybit
                ? new PositionProtectionCapabilities(mode, ReductionGuarantee.NativeLegClose, PositionProtectionCoverage.NativeWholePosition, known.PriceTick,
                    known.QuantityStep, new[] { ProtectionTriggerBasis.Last, ProtectionTriggerBasis.Mark, ProtectionTriggerBasis.Index },
                    PositionProtectionRoute.NativePositionSlot, PositionProtectionRoute.NativePositionSlot, PositionProtectionRoute.NativePositionSlot)
                : new PositionProtectionCapabilities(mode == TradingPositionMode.OneWay ? mode : TradingPositionMode.Unknown, ReductionGuarantee.NativeReduceOnly,
                    PositionProtectionCoverage.FixedQuantity, known.PriceTick, known.QuantityStep, new[] { ProtectionTriggerBasis.Last, ProtectionTriggerBasis.Mark },
                    PositionProtectionRoute.NativeConditionalCreate, PositionProtectionRoute.CancelReplace, PositionProtectionRoute.NativeConditionalCancel, true);
        }
        public async Task<DispatchReceipt> DispatchProtectionAsync(PositionProtectionIntent intent, Func<ExecutionError> authorizeWrite, CancellationToken cancellation)
        {
            // Both an intent and an authorisation callback are required.
            if (intent == null || authorizeWrite == null) throw new ArgumentNullException();
            // The dispatch is traced before the session check, so a refused intent still leaves a
            // trace.
            Record(intent.Id, ExecutionTraceStage.Dispatch);
            // An intent of another context or generation is answered as not sent without touching
            // the venue.
            if (!intent.Id.Context.Equals(Context) || intent.Generation != Generation) return NotSent(intent.Id, ExecutionError.SessionChanged);
            bool sent = false;
            try
            {
                // A remove draws from different write quotas than a place or change; the wait
                // honours cancellation.
                await Scheduler.AcquireAsync(Quotas(false, intent.Action == PositionProtectionAction.Remove), 20, cancellation).ConfigureAwait(false);
                using (var response = await SendNativeProtectionAsync(intent, cancellation, () =>
                       {
                           // CheckWrite runs in the last callback before the request, so the
                           // deadline and authorisation are judged as late as possible; if it
                           // throws, sent stays false.
                           CheckWrite(intent.DeadlineMilliseconds, authorizeWrite);
                           sent = true;
                           Record(intent.Id, ExecutionTraceStage.TransportSend);
                       }).ConfigureAwait(false))
                {
                    // Headers are observed before the failure check, so a failed response still
                    // updates them.
                    ObserveHeaders(response, false, intent.Action == PositionProtectionAction.Remove);
                    var failed = HttpFailure(intent.Id, response);
                    if (failed != null) return failed;
                    // An HTTP success can still carry a venue rejection; VenueReceipt reads the
                    // body's code.
                    var receipt = VenueReceipt(intent.Id, NativeJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
                    // Only an accepted receipt with an id is stored, so later queries can find the
                    // order.
                    if (receipt.Status == ReceiptStatus.Accepted && !string.IsNullOrEmpty(receipt.NativeOrderId))
                        lock (evidenceGate) protectionIds[intent.Id] = receipt.NativeOrderId;
                    return receipt;
                }
            }
            catch (Exception error) { return Failure(intent.Id, error, sent); }
        }
        /// <summary>
        /// The venue's answer to a protection or configuration write: retCode (Bybit) or code (BingX) zero
        /// is accepted, with the order id when one was created; any other code is a rejection.
        /// </summary>
        private static DispatchReceipt VenueReceipt(OrderKey id, XElement root)
        {
            // Example: a body with retCode 0 is accepted; a body with code 10001 is rejected with
            // the message "Native code 10001".
            long code = NativeJson.Integer(root, root.Element("retCode") != null ? "retCode" : "code");
            if (code != 0) return new DispatchReceipt(id, ReceiptStatus.Rejected, ExecutionError.NativeRejected, "Native code " + code);
            // The id is looked for under result (Bybit), then data.order, then data itself; no row
            // or an empty id gives a receipt without an id.
            var row = root.Element("result") ?? root.Element("data")?.Element("order") ?? root.Element("data");
            string nativeId = row == null ? "" : NativeOrderId(row);
            return new DispatchReceipt(id, ReceiptStatus.Accepted, ExecutionError.None, null, nativeId.Length == 0 ? null : nativeId);
        }
        public async Task<PositionProtectionEvidence> QueryProtectionAsync(PositionProtectionIntent intent, long generation, CancellationToken cancellation)
        {
            // Another generation or context gives null without a read.
            if (intent == null || generation != Generation || !intent.Id.Context.Equals(Context)) return null;
            string nativeId;
            // The id from this intent's own dispatch wins; otherwise the intent's previous native
            // id is read.
            lock (evidenceGate) if (!protectionIds.TryGetValue(intent.Id, out nativeId)) nativeId = intent.PreviousNativeId;
            var snapshot = await ReadNativeProtectionAsync(intent, nativeId, cancellation).ConfigureAwait(false);
            var evidence = ProtectionEvidence(intent, snapshot, nativeId);
            // Evidence is raised only when the snapshot matched something.
            if (evidence != null) Raise(ProtectionReceived, evidence);
            return evidence;
        }
        /// <summary>
        /// Reads a protection snapshot (positions and orders) against the intent: a position slot is
        /// cleared when its price is zero; an order is removed when the venue reports it finished.
        /// </summary>
        private PositionProtectionEvidence ProtectionEvidence(PositionProtectionIntent intent, XElement snapshot, string nativeId)
        {
            // Snapshots without orders are treated as having none.
            var orders = snapshot?.Element("orders")?.Elements("item") ?? Enumerable.Empty<XElement>();
            var now = Clock.UtcNow;
            // The snapshot is read against the warm service's current position observation, whose revision it carries.
            long revision = ConfigurationWarm != null && ConfigurationWarm.TryGetPositionObservation(intent.Target.Instrument, out var positions, out _)
                ? positions.Positions.Revision : intent.PositionRevision;
            // Slot route: the evidence comes from the position row itself, with the child order
            // used only to name it.
            if (intent.Route == PositionProtectionRoute.NativePositionSlot)
            {
                // Bybit position index: 0 in one-way mode, 1 for the Long leg and 2 for the Short
                // leg in hedge mode.
                string index = intent.PositionMode == TradingPositionMode.OneWay ? "0" : intent.Target.Side == PositionSide.Long ? "1" : "2";
                var row = snapshot?.Element("positions")?.Elements("item").SingleOrDefault(item =>
                    NativeJson.Text(item, "symbol") == intent.Target.Instrument.Symbol && NativeJson.Text(item, "positionIdx") == index);
                // No position row for this leg gives no evidence.
                if (row == null) return null;
                string field = intent.Role == PositionProtectionRole.StopLoss ? "stopLoss" : "takeProfit";
                decimal trigger = NativeJson.Text(row, field).Length == 0 ? 0 : NativeJson.Decimal(row, field);
                // A zero or missing trigger is reported as an explicitly cleared slot with
                // quantity 0 and no order id.
                if (trigger <= 0)
                    return new PositionProtectionEvidence(intent.Id, intent.Target, Generation, revision, intent.Role, intent.PositionMode, null, 0m,
                        null, intent.Basis, intent.Guarantee, true, OrderEvidenceAuthority.AuthoritativeQuery, null, now, intent.Coverage,
                        nativeLegManaged: true, explicitSlotCleared: true, nativePositionBinding: index);
                string stopType = intent.Role == PositionProtectionRole.StopLoss ? "StopLoss" : "TakeProfit";
                // The child conditional order of the same role and index names the protection;
                // when the snapshot has none, the known native id is used.
                string child = orders.Where(item => NativeJson.Text(item, "stopOrderType") == stopType && NativeJson.Text(item, "positionIdx") == index)
                    .Select(NativeOrderId).FirstOrDefault() ?? nativeId;
                decimal size = NativeJson.Decimal(row, "size");
                // Without a child id or with a flat leg, no evidence is made.
                if (string.IsNullOrEmpty(child) || size <= 0) return null;
                return new PositionProtectionEvidence(intent.Id, intent.Target, Generation, revision, intent.Role, intent.PositionMode, child, size,
                    trigger, intent.Basis, intent.Guarantee, false, OrderEvidenceAuthority.AuthoritativeQuery, null, now, intent.Coverage, nativeLegManaged: true, nativePositionBinding: index);
            }
            // Order route: the order is found only by its known native id; without one nothing
            // matches.
            var order = orders.FirstOrDefault(item => !string.IsNullOrEmpty(nativeId) && NativeOrderId(item) == nativeId);
            if (order == null) return null;
            string status = NativeJson.Text(order, Bybit ? "orderStatus" : "status");
            // An empty filled field reads as 0.
            decimal filled = NativeJson.Text(order, Bybit ? "cumExecQty" : "executedQty").Length == 0 ? 0 : NativeJson.Decimal(order, Bybit ? "cumExecQty" : "executedQty");
            // Unlike ProtectionOrder, Triggered is not treated as removed here.
            bool removed = status is "Cancelled" or "Deactivated" or "Filled" or "CANCELED" or "CANCELLED" or "FILLED" or "EXPIRED";
            // The order's own side, reduce-only flag and position binding are what the policy checks.
            string binding = NativeJson.Text(order, Bybit ? "positionIdx" : "positionSide");
            var side = NativeObservedOrderMapping.Side(order);
            // The reduce-only flag counts only as the exact text "true".
            bool reduceOnly = NativeJson.Text(order, "reduceOnly") == "true";
            // Removed evidence carries the filled quantity as final, with quantity 0 and no
            // trigger; a live order carries its own quantity and trigger price.
            return removed
                ? new PositionProtectionEvidence(intent.Id, intent.Target, Generation, revision, intent.Role, intent.PositionMode, nativeId, 0m, null,
                    intent.Basis, intent.Guarantee, true, OrderEvidenceAuthority.AuthoritativeQuery, null, now, intent.Coverage, side, reduceOnly, filled: filled,
                    finalCumulativeQuantity: true, nativePositionBinding: binding)
                : new PositionProtectionEvidence(intent.Id, intent.Target, Generation, revision, intent.Role, intent.PositionMode, nativeId,
                    NativeJson.Decimal(order, Bybit ? "qty" : "origQty"), NativeJson.Decimal(order, Bybit ? "triggerPrice" : "stopPrice"), intent.Basis,
                    intent.Guarantee, false, OrderEvidenceAuthority.AuthoritativeQuery, null, now, intent.Coverage, side, reduceOnly, filled: filled, nativePositionBinding: binding);
        }
        public async Task<ProtectionObservationInventory> QueryProtectionInventoryAsync(PositionProtectionDiscoveryScope scope, CancellationToken cancellation)
        {
            // A scope of another context or generation gives null without a read.
            if (scope == null || !scope.Target.Context.Equals(Context) || scope.Generation != Generation) return null;
            var snapshot = await ReadProtectionDiscoveryAsync(scope, cancellation).ConfigureAwait(false);
            // The revision is at least 1 and the deadline at least 1 ms ahead: a scope deadline of
            // 0 at clock 5000 becomes 5001.
            long revision = Math.Max(1, scope.PositionRevision), deadline = Math.Max(Clock.MonotonicMilliseconds + 1, scope.PositionDeadlineMilliseconds);
            var observations = (snapshot?.Element("orders")?.Elements("item") ?? Enumerable.Empty<XElement>())
                .Select(row => ProtectionOrder(row, revision, deadline, "native.rest.protection.discovery", OrderEvidenceAuthority.AuthoritativeQuery))
                .Where(item => item != null && item.Identity.Target.Equals(scope.Target)).ToList();
            var inventory = new ProtectionObservationInventory(Context, Generation, observations);
            Raise(ProtectionInventoryReceived, inventory);
            return inventory;
        }
        /// <summary>Protection reads draw from the query buckets.</summary>
        protected Task AdmitProtectionRead(string path, CancellationToken token)
        {
            // A read without a path is refused before it takes quota.
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("Native protection path required");
            // Protection reads wait on the query quotas.
            return Scheduler.AcquireAsync(Quotas(true, false), 10, token);
        }
        /// <summary>
        /// Rebinds a protection intent to its native id after a restart, so QueryProtectionAsync
        /// can find the order.
        /// </summary>
        public void RestoreProtectionRecord(PositionProtectionRecord record)
        {
            if (record?.Intent == null || !record.Intent.Id.Context.Equals(Context)) return;
            // The id from evidence is preferred over the one from the receipt.
            string nativeId = record.Evidence?.NativeId ?? record.Receipt?.NativeOrderId;
            if (!string.IsNullOrEmpty(nativeId)) lock (evidenceGate) protectionIds[record.Intent.Id] = nativeId;
        }

        // ---- account configuration ---------------------------------------------------------------------

        private sealed class ConfigurationLimits
        {
            /// <summary>
            /// Its configuration facts decide freshness and give the revision that capabilities and
            /// writes are checked against.
            /// </summary>
            public PreparationFacts Metadata;
            public decimal Minimum, Maximum, Step;
            public TradingMarginMode Margin;
        }
        protected long NativeConfigurationEpoch => Interlocked.Read(ref nativeConfigurationEpoch);
        /// <summary>
        /// Records the leverage limits of an instrument; each call replaces the previous limits of
        /// that instrument.
        /// </summary>
        protected void ObserveAccountConfigurationLimits(PreparationFacts metadata, decimal minimumLeverage, decimal maximumLeverage,
            decimal leverageStep, TradingMarginMode margin, long? observedMilliseconds = null, DateTimeOffset? observedTime = null)
        {
            // Metadata of another context or generation throws instead of being ignored.
            if (metadata == null || !metadata.Context.Equals(Context) || metadata.Generation != Generation) throw new ArgumentException("Foreign configuration metadata");
            // Example: minimum 1, maximum 100, step 0.01 is accepted; a maximum of 0.5 with a
            // minimum of 1, or a step of 0, throws.
            if (minimumLeverage <= 0 || maximumLeverage < minimumLeverage || leverageStep <= 0) throw new FormatException("Invalid native leverage limits");
            lock (gate) limits[metadata.Instrument] = new ConfigurationLimits { Metadata = metadata, Minimum = minimumLeverage, Maximum = maximumLeverage, Step = leverageStep, Margin = margin };
        }
        protected void ForgetAccountConfigurationLimits(InstrumentKey instrument)
        {
            lock (gate) limits.Remove(instrument);
        }
        /// <summary>
        /// Returns null when no limits are known or their configuration facts are no longer fresh
        /// on the monotonic clock.
        /// </summary>
        private ConfigurationLimits CurrentLimits(InstrumentKey instrument)
        {
            lock (gate)
                return limits.TryGetValue(instrument, out var value) && value.Metadata.Configuration.Fresh(Clock.MonotonicMilliseconds) ? value : null;
        }
        /// <summary>Leverage capabilities from the freshly observed limits of the instrument in its current mode.</summary>
        public AccountConfigurationCapabilities GetAccountConfigurationCapabilities(PositionKey target, TradingPositionMode currentMode)
        {
            // A target of another context, stale limits, a mode other than the one the limits were
            // read in, or a session that is not ready all throw instead of offering capabilities.
            var value = target.Context.Equals(Context) ? CurrentLimits(target.Instrument) : null;
            if (value == null || value.Metadata.PositionMode != currentMode || !SessionReady())
                throw new NotSupportedException("Current native leverage limits unavailable");
            bool oneWay = currentMode == TradingPositionMode.OneWay;
            // Bybit binds by position index (0, or 1 and 2 for both legs); BingX by positionSide
            // (BOTH, or LONG and SHORT).
            string binding = Bybit ? (oneWay ? "0" : "1+2") : (oneWay ? "BOTH" : "LONG+SHORT");
            // In one-way mode the leverage is shared by the instrument; in hedge mode it is set
            // for both legs at once.
            return new AccountConfigurationCapabilities(target, currentMode,
                oneWay ? AccountConfigurationScope.InstrumentShared : AccountConfigurationScope.InstrumentBothLegs, binding, Generation,
                value.Metadata.Configuration.Revision, value.Metadata.Configuration.DeadlineMilliseconds, "native.configuration.limits", true,
                value.Minimum, value.Maximum, value.Step, currentMarginMode: value.Margin);
        }
        public virtual AccountConfigurationCapabilities GetAccountConfigurationCapabilities(PositionKey target, TradingPositionMode currentMode,
            AccountConfigurationOperation operation)
        {
            // Only leverage writes have capabilities here; any other operation throws unless an
            // override handles it.
            if (operation != AccountConfigurationOperation.SetLeverage) throw new NotSupportedException("Native configuration operation unsupported");
            return GetAccountConfigurationCapabilities(target, currentMode);
        }
        protected virtual string[] ConfigurationWriteQuotas(AccountConfigurationOperation operation = AccountConfigurationOperation.SetLeverage) =>
            Quotas(false, false);
        /// <summary>The revision of the limits a leverage write was built from, or 0 when they are gone.</summary>
        protected virtual long ConfigurationAuthorityVersion(AccountConfigurationIntent intent) =>
            CurrentLimits(intent.Target.Instrument)?.Metadata.Configuration.Revision ?? 0L;
        /// <summary>
        /// The authority must still exist (a leverage write: the very limits its capabilities came from),
        /// the capabilities must be within their deadline, and a re-read admission must still hold.
        /// </summary>
        protected virtual void ValidateConfigurationDispatchAuthority(AccountConfigurationIntent intent, AccountConfigurationMutationReadiness refreshed)
        {
            // Example: a leverage intent whose capabilities have revision 7 fails when the current
            // limits carry 8 or are gone (0), or once the capabilities' deadline has passed.
            long version = ConfigurationAuthorityVersion(intent), now = Clock.MonotonicMilliseconds;
            // A refreshed readiness from a mode switch must still be ready now and match the
            // capabilities; every failure throws BeforeSendException with Expired, before anything
            // is sent.
            if (version == 0 || (intent.Operation == AccountConfigurationOperation.SetLeverage && version != intent.Capabilities.Revision)
                || now >= intent.Capabilities.DeadlineMilliseconds || (refreshed != null && (!refreshed.Ready(now) || !refreshed.Matches(intent.Capabilities))))
                throw new BeforeSendException(ExecutionError.Expired);
        }
        /// <summary>Publishes an authority only if no invalidation happened since its read began.</summary>
        protected bool TryPublishConfigurationAuthority(long epoch, Action publish)
        {
            // The check and the publish run under the same lock the epoch is advanced under, so no
            // invalidation can slip in between them.
            lock (gate)
            {
                // While recovery is required, nothing is published either.
                if (epoch != NativeConfigurationEpoch || RecoveryRequired) return false;
                publish();
                return true;
            }
        }
        private void InvalidateConfiguration(InstrumentKey? extent)
        {
            long epoch;
            // Incrementing under gate orders this advance against
            // TryPublishConfigurationAuthority; the notification runs after the lock is released.
            lock (gate) epoch = Interlocked.Increment(ref nativeConfigurationEpoch);
            NativeConfigurationInvalidated(extent, epoch);
        }
        /// <summary>
        /// A mode switch first re-reads its admission (flat, no orders). In the last callback before the
        /// request, the authority is validated, the caller authorizes, and it is validated again; then the
        /// configuration epoch advances, because a write that may be sent voids every earlier reading of
        /// its extent. An account-wide write is validated once more after that, so only its own
        /// invalidation may have happened in between.
        /// </summary>
        public async Task<DispatchReceipt> DispatchAccountConfigurationAsync(AccountConfigurationIntent intent, Func<ExecutionError> authorizeWrite,
            CancellationToken cancellation)
        {
            // Both an intent and an authorisation callback are required.
            if (intent == null || authorizeWrite == null) throw new ArgumentNullException();
            Record(intent.Id, ExecutionTraceStage.Dispatch);
            // An intent of another context or generation is answered as not sent.
            if (!intent.Id.Context.Equals(Context) || intent.Generation != Generation) return NotSent(intent.Id, ExecutionError.SessionChanged);
            bool sent = false;
            try
            {
                // Quotas come from the overridable per-operation choice; a position-mode switch
                // also re-reads its readiness before the send.
                await Scheduler.AcquireAsync(ConfigurationWriteQuotas(intent.Operation), 20, cancellation).ConfigureAwait(false);
                var refreshed = intent.Operation == AccountConfigurationOperation.SetPositionMode
                    ? await RefreshConfigurationMutationReadinessAsync(intent, cancellation).ConfigureAwait(false) : null;
                // An account-wide write invalidates every instrument (null extent); any other
                // write invalidates only its own instrument.
                bool global = intent.Capabilities.Scope == AccountConfigurationScope.AccountGlobal;
                using (var response = await SendNativeConfigurationAsync(intent, cancellation, () =>
                       {
                           // Validated again after authorisation, because the caller's
                           // authorisation may take time while limits change or expire.
                           ValidateConfigurationDispatchAuthority(intent, refreshed);
                           CheckWrite(intent.DeadlineMilliseconds, authorizeWrite);
                           ValidateConfigurationDispatchAuthority(intent, refreshed);
                           // Example: a read that began under epoch 7 and finishes after this
                           // advance to 8 gets false from TryPublishConfigurationAuthority(7), so
                           // it cannot publish a state this write may have changed.
                           InvalidateConfiguration(global ? (InstrumentKey?)null : intent.Target.Instrument);
                           if (global) ValidateConfigurationDispatchAuthority(intent, refreshed);
                           // sent is set only after every check has passed, so a throw above
                           // reports the write as not sent.
                           sent = true;
                           Record(intent.Id, ExecutionTraceStage.TransportSend);
                       }).ConfigureAwait(false))
                {
                    // Headers are observed before the failure check, so a failed response still
                    // updates them.
                    ObserveHeaders(response, false, false);
                    var failed = HttpFailure(intent.Id, response);
                    if (failed != null) return failed;
                    // An HTTP success may still carry a venue rejection code.
                    return VenueReceipt(intent.Id, NativeJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
                }
            }
            catch (Exception error) { return Failure(intent.Id, error, sent); }
        }
        public async Task<AccountConfigurationEvidence> QueryAccountConfigurationAsync(AccountConfigurationIntent intent, long currentGeneration,
            CancellationToken cancellation)
        {
            // Another generation or context gives null without a read.
            if (intent == null || currentGeneration != Generation || !intent.Id.Context.Equals(Context)) return null;
            var evidence = await ReadNativeConfigurationAsync(intent, cancellation).ConfigureAwait(false);
            // Evidence is raised only when the read returned some.
            if (evidence != null) Raise(AccountConfigurationReceived, evidence);
            return evidence;
        }
        /// <summary>
        /// A record left mid-dispatch may have reached the venue: every configuration authority read
        /// before the restart is void.
        /// </summary>
        public void RestoreAccountConfigurationRecord(AccountConfigurationRecord record)
        {
            // Records of other contexts, or without an intent, are ignored.
            if (record?.Intent == null || !record.Intent.Id.Context.Equals(Context)) return;
            // A record still dispatching, or with an unknown receipt, may have reached the venue;
            // only those advance the epoch, scoped as the original write would have been.
            if (record.Checkpoint == JournalCheckpoint.Dispatching || record.Receipt?.Status == ReceiptStatus.Unknown)
                InvalidateConfiguration(record.Intent.Capabilities.Scope == AccountConfigurationScope.AccountGlobal ? (InstrumentKey?)null : record.Intent.Target.Instrument);
        }

        // ---- entry replacement -------------------------------------------------------------------------

        public void RestoreEntryReplaceRecord(JournalRecord record)
        {
            // Records of other contexts are ignored.
            if (record?.Command == null || !record.Command.Id.Context.Equals(Context)) return;
            // The original order is tracked again, and the replacement too when the amend names a
            // valid one.
            Track(record.Command.Target);
            if (record.Command.Amend?.ReplacementOrderId.IsValid == true) Track(record.Command.Amend.ReplacementOrderId);
        }
        /// <summary>
        /// Returns null for a null parent, an order with no cached eligibility, or eligibility past
        /// its deadline.
        /// </summary>
        public EntryReplaceEligibility GetCachedEntryReplaceEligibility(ExecutionCommand parent)
        {
            lock (evidenceGate)
                return parent != null && entryReplacements.TryGetValue(parent.Target, out var value)
                    && Clock.MonotonicMilliseconds < value.DeadlineMilliseconds ? value : null;
        }
        /// <summary>
        /// Reads the original order of an entry replacement and the replacement's row with its
        /// protection and mode, and caches whether the venue may still replace each.
        /// </summary>
        public async Task<AmendConfirmationRecord> QueryEntryReplaceAsync(ExecutionCommand parent, long generation, CancellationToken cancellation)
        {
            // Only commands with an amend, of this generation and context, are queried.
            if (parent?.Amend == null || generation != Generation || !parent.Id.Context.Equals(Context)) return null;
            // The start time is taken before either read and passed to both parses, so both
            // results are dated from the request start.
            long started = Clock.MonotonicMilliseconds;
            var root = await ReadOrderRootAsync(parent.Target, cancellation).ConfigureAwait(false);
            // An unreadable original gives null and caches nothing.
            var eligibility = ParseNativeEntryReplaceOrder(parent.Target, root, started, Clock.UtcNow);
            if (eligibility == null) return null;
            lock (evidenceGate) entryReplacements[parent.Target] = eligibility;
            var replacementId = parent.Amend.ReplacementOrderId;
            var replacement = ParseNativeEntryReplaceOrder(replacementId, await ReadOrderRootAsync(replacementId, cancellation).ConfigureAwait(false), started, Clock.UtcNow);
            // If the replacement cannot be read, the record carries only the original; the
            // original's eligibility stays cached.
            if (replacement == null) return new AmendConfirmationRecord(parent.Id, parent.Target, eligibility.Original);
            lock (evidenceGate) entryReplacements[replacementId] = replacement;
            // The replacement's eligibility is cached under its own id, and its protection and
            // mode go into the record.
            return new AmendConfirmationRecord(parent.Id, parent.Target, eligibility.Original, replacement.Original, replacement.Protection, replacement.PositionMode);
        }
        /// <summary>
        /// Open-order rows of an inventory read at startedMilliseconds: a tracked order's row is also the
        /// venue's answer to whether it may still be replaced, as a read of the order itself gives it,
        /// and no older than the inventory it came with.
        /// </summary>
        public void ObserveEntryReplaceRows(IEnumerable<XElement> rows, long startedMilliseconds, ObservedOrderInventory inventory)
        {
            // An inventory of another context or generation is ignored.
            if (rows == null || inventory == null || !inventory.Context.Equals(Context) || inventory.Generation != Generation) return;
            // Raises privateRevision to the inventory revision without ever lowering it: seen 12
            // with inventory 15 sets 15, seen 18 leaves 18; a failed compare-exchange reads again
            // and retries.
            for (long seen; (seen = Interlocked.Read(ref privateRevision)) < inventory.Revision && Interlocked.CompareExchange(ref privateRevision, inventory.Revision, seen) != seen;) { }
            foreach (var row in rows)
            {
                // Rows that cannot be resolved to a tracked order are skipped.
                if (!ResolveObserved(NativeOrderId(row), NativeJson.Text(row, Bybit ? "orderLinkId" : "clientOrderId"), NativeJson.Text(row, "symbol"), out var target)) continue;
                // The row is wrapped as a reply with code 0 and data.order, the shape of a
                // single-order read, so the same parser serves both paths.
                var root = new XElement("root", new XElement("code", new XAttribute("type", "number"), 0),
                    new XElement("data", new XAttribute("type", "object"), new XElement("order", row.Attributes(), row.Elements())));
                var eligibility = ParseNativeEntryReplaceOrder(target, root, startedMilliseconds, Clock.UtcNow);
                // Only rows that parse to eligibility replace the cached value.
                if (eligibility != null) lock (evidenceGate) entryReplacements[target] = eligibility;
            }
        }
    }
}
