/*
 * Builds trading-readiness facts for one linear instrument through a fixed chain of rate-limited
 * signed reads: clock, contract rules, balance, positions, position mode, leverage, margin mode,
 * open orders and book ticker. It publishes those facts and passes the raw rows to the bound
 * contract adapter. The nested DealReader turns a captured one-way long cycle into deal evidence.
 * It reads fills and income over the capture window, checks each close order through an order
 * lookup or an observed protection child, replays the executions to derive gross profit, and, when
 * the position is flat and everything reconciles, asks position history for the native net. Its
 * bounded maps, guarded by one lock, tie order identities and position ids to one cycle. Every
 * step rechecks that the capture is still live, and any missing proof becomes a Pending result
 * with a reason.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;
using Lynx.TradingAdapters.BingX;
using System.Net.Http;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Lynx.TradingAdapters.BingX
{
    /// <summary>
    /// Warm service for the exchange account, scoped to one context and generation. Every read goes
    /// through Read, which applies the route's quota buckets and rechecks the service before and
    /// after sending.
    /// </summary>
    public sealed class BingXWarmService : NativeWarmService
    {
        /// <summary>
        /// The single deal reader. CreateDealReader assigns it once under dealReaderGate, and
        /// nothing shown resets it, so a second creation always throws.
        /// </summary>
        private DealReader dealReader;
        /// <summary>
        /// Detached copies of the openOrders rows from the latest inventory read.
        /// InventoryPublished hands them to the adapter only while that inventory is still the
        /// published one.
        /// </summary>
        private XElement[] pendingProtectionRows;
        /// <summary>
        /// Monotonic deadline that goes with pendingProtectionRows, set 20000 ms after the
        /// inventory read began.
        /// </summary>
        private long pendingProtectionDeadline;
        private readonly BingXNativeHttp http;
        /// <summary>
        /// Bound once through BindAdapter. Binding a different instance later throws, so the deal
        /// reader and the warm reads always see the same adapter.
        /// </summary>
        private BingXContractAdapter adapter;
        /// <summary>
        /// True for the demo environment. It selects the expected API host and is passed to the
        /// available-margin mapping.
        /// </summary>
        private readonly bool demo;
        /// <summary>
        /// Result of one exchange order lookup. Deadline is the earlier of the capture deadline and
        /// the lookup start plus 5000 ms, so the witness stops counting five seconds after its
        /// request began.
        /// </summary>
        private sealed class DealReductionWitness
        {
            internal readonly string OrderId, ClientId, Creation, Kind, PositionId;
            internal readonly decimal Executed;
            internal readonly DateTimeOffset Observed;
            internal readonly long Deadline;
            internal DealReductionWitness(string id, string client, string creation, string kind, decimal executed, DateTimeOffset observed, long deadline, string positionId = null)
            {
                OrderId = id; ClientId = client; Creation = creation; Kind = kind; Executed = executed; Observed = observed; Deadline = deadline; PositionId = positionId;
            }
        }
        /// <summary>
        /// Internal control-flow exception. Check, guard and ReadNativeNet throw it, and every
        /// public path turns it into a Pending result carrying Reason.
        /// </summary>
        private sealed class DealReadDenied : Exception
        {
            internal readonly NativeDealPendingReason Reason;
            internal DealReadDenied(NativeDealPendingReason reason) { Reason = reason; }
        }
        /// <summary>
        /// Builds deal evidence for captures of this service's context and generation. It keeps
        /// in-flight reads, observed protection children and lifetime pins under one lock, and it
        /// is subscribed to adapter and warm events until Dispose.
        /// </summary>
        private sealed class DealReader : INativeDealEvidenceSource, IDisposable
        {
            private readonly BingXWarmService warm;
            private readonly BingXContractAdapter adapter;
            /// <summary>
            /// Caller's test that a capture still belongs to the current cycle. Check treats a
            /// throw from it as not live.
            /// </summary>
            private readonly Func<NativeDealCapture, bool> current;
            private readonly object gate = new object();
            /// <summary>
            /// One shared read task per equal capture, so concurrent callers of the same capture
            /// share one network read. Completed entries are pruned, and at most 16 may be running
            /// at once.
            /// </summary>
            private readonly Dictionary<NativeDealCapture, Task<NativeDealEvidence>> reads = new Dictionary<NativeDealCapture, Task<NativeDealEvidence>>();
            /// <summary>
            /// First accepted observation per native order id. Later observations never replace it;
            /// they only confirm it or mark the id conflicting.
            /// </summary>
            private readonly Dictionary<string, ProtectionObservation> protectionChildren = new Dictionary<string, ProtectionObservation>(StringComparer.Ordinal);
            /// <summary>
            /// Ids whose observations disagreed. Nothing shown removes an id from this set, so a
            /// conflicting child is never used as a creation source again.
            /// </summary>
            private readonly HashSet<string> conflictingChildren = new HashSet<string>(StringComparer.Ordinal);
            private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
            /// <summary>
            /// Pins order id plus client id to one creation token. A later witness with the same
            /// key but a different creation is rejected, and once the map holds 100 keys no new key
            /// is accepted.
            /// </summary>
            private readonly Dictionary<string, string> reductionLifetimes = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Instruments whose current-generation facts carried entry rules. Only these can take
            /// the native-net path. The set is capped at 100 entries, and entries are never
            /// removed.
            /// </summary>
            private readonly HashSet<InstrumentKey> nativeRuleProfiles = new HashSet<InstrumentKey>();
            /// <summary>
            /// Cycle key (symbol, side, cycle) mapped to a native position id. Together with
            /// netPositionCycles it keeps the binding one-to-one: a cycle cannot move to another
            /// position, and a position cannot serve another cycle.
            /// </summary>
            private readonly Dictionary<string, string> netLifetimes = new Dictionary<string, string>(StringComparer.Ordinal);
            private readonly Dictionary<string, string> netPositionCycles = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// 0 while running and 1 after Dispose. It is read with Volatile or under gate, and set
            /// with Interlocked.
            /// </summary>
            private int stopped;
            public TradingContext Context { get { return warm.Context; } }
            public long Generation { get { return warm.Generation; } }
            /// <summary>
            /// Subscribes to adapter protection inventories and to warm facts. Dispose removes both
            /// handlers.
            /// </summary>
            internal DealReader(BingXWarmService warm,
                BingXContractAdapter adapter,
                Func<NativeDealCapture, bool> current)
            {
                this.warm = warm;
                this.adapter = adapter;
                this.current = current;
                adapter.ProtectionInventoryReceived += ObserveChildren;
                warm.FactsReady += ObserveRuleProfile;
            }
            /// <summary>
            /// Records an instrument as having entry rules, but only from facts of this reader's
            /// context and generation.
            /// </summary>
            private void ObserveRuleProfile(PreparationFacts facts, ExecutionCapabilities rules, IReadOnlyDictionary<PositionKey, decimal> positions)
            {
                if (facts == null || !facts.Context.Equals(Context) ||
                    facts.Generation != Generation || rules == null || !rules.HasEntryRules)
                    return;
                // The cap only blocks new instruments; instruments already recorded stay.
                lock (gate) if (nativeRuleProfiles.Count < 100)
                    nativeRuleProfiles.Add(facts.Instrument);
            }
            /// <summary>
            /// Also registers the instrument from current cached facts when the adapter reports
            /// entry rules, then requires both membership and a "-USDT" symbol suffix. For example,
            /// "BTC-USDT" with recorded rules passes, while "BTC-USDC" never does.
            /// </summary>
            private bool NativeUsdtProfile(NativeDealCapture capture)
            {
                PreparationFacts facts;
                if (warm.TryGetFacts(capture.Instrument, out facts) && facts.Context.Equals(Context) &&
                    facts.Generation == Generation &&
                    adapter.GetCapabilities(capture.Instrument).HasEntryRules)
                    lock (gate) if (nativeRuleProfiles.Count < 100)
                        nativeRuleProfiles.Add(capture.Instrument);
                lock (gate) return nativeRuleProfiles.Contains(capture.Instrument) &&
                    capture.Instrument.Symbol.EndsWith("-USDT",
                        StringComparison.Ordinal);
            }
            /// <summary>
            /// Tries to confirm the native net for a fully closed cycle from position history. It
            /// returns null when any proof fails, and the caller then keeps the derived result. It
            /// throws DealReadDenied(Deadline) when an identity witness has lapsed. historyCoverage
            /// reports whether the history read was complete.
            /// </summary>
            private async Task<BingXDealRows.ClosedPosition> ReadNativeNet(
                NativeDealCapture capture, string fillJson, IReadOnlyList<BingXDealRows.Fill> fills,
                IList<NativeDealExecution> executions, IDictionary<string, DealReductionWitness> reductions,
                Action<bool> historyCoverage, Action guard, CancellationToken token)
            {
                // Requires exactly one distinct close order, every entry strictly before the
                // earliest close, BOTH binding on all fills, and a USDT or blank fee asset. The
                // distinct-count test runs first, so Min over closes never runs on an empty
                // sequence.
                if (!NativeUsdtProfile(capture) || executions.Count == 0 ||
                    executions.Where(e => !e.IsEntry).Select(e => e.NativeOrderId).Distinct().Count() != 1 ||
                    executions.Any(e => e.IsEntry && e.SourceTime >= executions.Where(x => !x.IsEntry).Min(x => x.SourceTime)) ||
                    fills.Any(fill => fill.Binding != "BOTH" ||
                        (fill.FeeAsset.Length > 0 && fill.FeeAsset != "USDT")))
                    return null;
                var orders = capture.EntryOrders.Concat(capture.CloseOrders).ToArray();
                // Starts from the close-order witnesses and then adds one identity per entry
                // order, all keyed by native order id.
                var identities = new Dictionary<string, DealReductionWitness>(reductions,
                    StringComparer.Ordinal);
                foreach (var order in capture.EntryOrders)
                {
                    string client = null;
                    if (order.LogicalId.HasValue) adapter.TryGetNativeClientOrderId(
                        order.LogicalId.Value, out client);
                    // An entry order without a registered client id cannot be looked up by
                    // identity, so the net path gives up.
                    if (client == null) return null;
                    DealReductionWitness actual = await warm.ReadDealEntryIdentityAsync(
                        capture, order, client, guard, token).ConfigureAwait(false);
                    guard();
                    // The entry's exchange record must match the order's lifetime, report exactly
                    // the expected executed quantity, and equal the sum of that order's fills,
                    // with no fill earlier than the creation time. The creation text already
                    // passed a TryParse in the lookup, so long.Parse here cannot fail.
                    if (actual == null || !adapter.MatchesDealLifetime(order, actual.Creation) ||
                        actual.Executed != order.ExpectedExecutedQuantity ||
                        actual.Executed != fills.Where(fill => fill.OrderId == order.NativeOrderId).Sum(fill => fill.Quantity) ||
                        fills.Where(fill => fill.OrderId == order.NativeOrderId).Any(fill =>
                            fill.Time < long.Parse(actual.Creation, CultureInfo.InvariantCulture)))
                        return null;
                    lock (gate)
                    {
                        string key = actual.OrderId + "\n" + actual.ClientId;
                        string previous;
                        // If the key is known, its creation must be unchanged. If it is new, it is
                        // accepted only while fewer than 100 keys are pinned.
                        if (reductionLifetimes.TryGetValue(key, out previous)
                            ? previous != actual.Creation
                            : reductionLifetimes.Count >= 100) return null;
                        reductionLifetimes[key] = actual.Creation;
                    }
                    identities.Add(order.NativeOrderId, actual);
                }
                // The position id comes from the fills when they normalize to one non-null value.
                // Otherwise it comes from the single distinct value among the order identities,
                // which may itself be null and end the attempt.
                string[] byFill = fills.Select(fill => BingXDealRows.Position(fill.PositionId)).Distinct().ToArray();
                string[] byOrder = orders.Select(order => identities.TryGetValue(order.NativeOrderId, out var actual) ?
                    actual.PositionId : null).Distinct().ToArray();
                string position = byFill.Length == 1 && byFill[0] != null ? byFill[0] :
                    byOrder.Length == 1 ? byOrder[0] : null;
                // Rejects any fill or order identity that names a different position, so every
                // piece of evidence points at the same native position.
                if (position == null ||
                    fills.Any(fill => fill.PositionId.Length > 0 &&
                        BingXDealRows.Position(fill.PositionId) != position) ||
                    identities.Values.Any(actual => actual.PositionId != null &&
                        actual.PositionId != position))
                    return null;
                string cycleKey = capture.Instrument.Symbol + "\n" +
                    capture.Target.Side.ToString() + "\n" + capture.CycleKey;
                string positionKey = capture.Instrument.Symbol + "\n" + position;
                lock (gate)
                {
                    string lifetimePrevious, cyclePrevious;
                    // Rejects the attempt if this cycle was bound to another position, if this
                    // position was bound to another cycle, or if a new cycle would exceed 100
                    // bindings. Otherwise it records both directions.
                    if ((netLifetimes.TryGetValue(cycleKey, out lifetimePrevious) &&
                            lifetimePrevious != position) ||
                        (netPositionCycles.TryGetValue(positionKey, out cyclePrevious) &&
                            cyclePrevious != cycleKey) ||
                        (!netLifetimes.ContainsKey(cycleKey) && netLifetimes.Count >= 100)) return null;
                    netLifetimes[cycleKey] = position; netPositionCycles[positionKey] = cycleKey;
                }
                // The cycle's lifetime runs from its first to its last matched fill. Position
                // history must report exactly these millisecond bounds.
                long open = fills.Min(fill => fill.Time);
                long close = fills.Max(fill => fill.Time);
                var ids = new HashSet<string>(orders.Select(order => order.NativeOrderId), StringComparer.Ordinal);
                // The raw fill rows must show that this position traded only through the captured
                // order ids within that span.
                if (!BingXDealRows.ExclusiveLifetime(fillJson, capture.Instrument,
                        position, ids, open, close)) return null;
                string historyJson = await warm.ReadDealClosedHistoryAsync(
                    capture, position, guard, token).ConfigureAwait(false);
                guard();
                bool complete;
                BingXDealRows.ClosedPosition result = BingXDealRows.ClosedHistory(
                    historyJson, position, capture.Instrument, out complete);
                // Coverage is reported before the result is validated, so an incomplete history
                // makes the caller report Truncated even when the result is null.
                historyCoverage(complete);
                // History must be complete, full and carry a net in USDT. Its open and close must
                // equal the fill bounds and fall inside the capture window. Its quantity must
                // equal the summed entry quantity and be fully closed.
                if (!complete || result == null || !result.Full || !result.Net.HasValue ||
                    (result.Currency.Length > 0 && result.Currency != "USDT") ||
                    result.Open != open || result.Close != close ||
                    result.Open < capture.WindowStart.ToUnixTimeMilliseconds() ||
                    result.Close > capture.WindowEnd.ToUnixTimeMilliseconds() ||
                    result.Quantity != executions.Where(e => e.IsEntry).Sum(e => e.Quantity) ||
                    result.Closed != result.Quantity)
                    return null;
                // When history carries a commission and every fill has a USDT fee, the signed fees
                // must add up to that commission exactly.
                if (result.Commission.HasValue && fills.All(fill => fill.SignedFee.HasValue &&
                        fill.FeeAsset == "USDT") &&
                    fills.Sum(fill => fill.SignedFee.Value) != result.Commission.Value)
                    return null;
                if (identities.Values.Any(actual => actual.Deadline <= warm.Clock.MonotonicMilliseconds))
                    throw new DealReadDenied(NativeDealPendingReason.Expired);
                // The confirmed result expires with the earliest witness deadline.
                result.Deadline = identities.Values.Min(actual => actual.Deadline);
                return result;
            }
            /// <summary>
            /// Collects protection children from adapter inventories of this context and
            /// generation. Only observations with a native order id and the default authority are
            /// used.
            /// </summary>
            private void ObserveChildren(ProtectionObservationInventory inventory)
            {
                if (!inventory.Context.Equals(Context) || inventory.Generation != Generation) return;
                lock (gate)
                {
                    foreach (var observation in inventory.Observations)
                    {
                        string id = observation.Identity.NativeOrderId;
                        if (id == null || observation.Authority != default(OrderEvidenceAuthority)) continue;
                        ProtectionObservation known;
                        if (protectionChildren.TryGetValue(id, out known))
                        {
                            // A repeat sighting confirms the stored child only if identity,
                            // generation and kind agree, side and guarantee are either unset or
                            // equal, and ReduceOnly is not false. Any other repeat marks the id
                            // conflicting.
                            if (known.Identity.Equals(observation.Identity) &&
                                known.Generation == observation.Generation && known.Kind == observation.Kind &&
                                (observation.TransactionSide == default(PositionSide) ||
                                    known.TransactionSide == observation.TransactionSide) &&
                                observation.ReduceOnly != false &&
                                (observation.Guarantee == default(ReductionGuarantee) ||
                                    known.Guarantee == observation.Guarantee))
                                continue;
                            conflictingChildren.Add(id);
                        }
                        else if (!observation.Removed && observation.HasNativeGuarantee &&
                            protectionChildren.Count < 100)
                            protectionChildren.Add(id, observation);
                    }
                }
            }
            /// <summary>
            /// Throws DealReadDenied when the capture cannot be served now. The checks run in this
            /// order: caller cancellation, stopped reader or lost lease, wrong scope (context,
            /// generation, a linear "-USDT" long in one-way mode with BOTH binding), passed
            /// deadline, stale cycle, and the warm service's own check. Last come the clock
            /// readiness and a window end more than 5000 ms past the current UTC time.
            /// </summary>
            private void Check(NativeDealCapture capture, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                if (Volatile.Read(ref stopped) != 0 || !warm.CurrentLease())
                    throw new DealReadDenied(NativeDealPendingReason.NotReady);
                if (!capture.Context.Equals(Context) || capture.Generation != Generation ||
                    capture.Instrument.MarketType != "LINEAR" ||
                    !capture.Instrument.Symbol.EndsWith("-USDT", StringComparison.Ordinal) ||
                    capture.Target.Side != PositionSide.Long ||
                    capture.PositionMode != TradingPositionMode.OneWay ||
                    capture.NativePositionBinding != "BOTH")
                    throw new DealReadDenied(NativeDealPendingReason.NotReady);
                if (warm.Clock.MonotonicMilliseconds >= capture.DeadlineMilliseconds)
                    throw new DealReadDenied(NativeDealPendingReason.Expired);
                bool live;
                try { live = current(capture); }
                catch { live = false; }
                if (!live) throw new DealReadDenied(NativeDealPendingReason.ScopeChanged);
                warm.Check(token);
                if (!warm.VerifiedClock.Ready)
                    throw new DealReadDenied(NativeDealPendingReason.NotReady);
                if (capture.WindowEnd.ToUnixTimeMilliseconds() > warm.Clock.UtcNow.ToUnixTimeMilliseconds() + 5000L)
                    throw new DealReadDenied(NativeDealPendingReason.NotReady);
            }
            /// <summary>
            /// Entry point. Refusals are returned as Pending rather than thrown. Equal captures
            /// share one running read, and each caller waits for it under its own cancellation.
            /// </summary>
            public Task<NativeDealEvidence> ReadCycleInBackgroundAsync(NativeDealCapture capture, CancellationToken cancellation)
            {
                if (capture == null) throw new ArgumentNullException("capture");
                cancellation.ThrowIfCancellationRequested();
                try { Check(capture, cancellation); }
                catch (DealReadDenied denied)
                {
                    return Task.FromResult(NativeDealEvidence.Pending(capture, denied.Reason));
                }
                Task<NativeDealEvidence> task;
                TaskCompletionSource<NativeDealEvidence> completion = null;
                lock (gate)
                {
                    if (stopped != 0)
                        return Task.FromResult(NativeDealEvidence.Pending(capture, NativeDealPendingReason.NotReady));
                    // A running read for this capture is reused. A completed one is replaced by a
                    // fresh read, so results are never cached between calls.
                    if (!reads.TryGetValue(capture, out task) || task.IsCompleted)
                    {
                        foreach (var done in reads.Where(pair => pair.Value.IsCompleted).Select(pair => pair.Key).ToArray())
                            reads.Remove(done);
                        // With 16 reads still running, a new capture is refused as NotReady
                        // instead of queued.
                        if (reads.Count >= 16)
                            return Task.FromResult(NativeDealEvidence.Pending(capture, NativeDealPendingReason.NotReady));
                        // Continuations run asynchronously, so setting the result never runs a
                        // waiting caller's code inline inside Complete.
                        completion = new TaskCompletionSource<NativeDealEvidence>(TaskCreationOptions.RunContinuationsAsynchronously);
                        task = completion.Task;
                        reads[capture] = task;
                    }
                }
                // Complete starts outside the lock and is not awaited here. It catches everything,
                // so its completion task always ends with a result.
                if (completion != null) Complete(capture, completion);
                return AwaitCaller(capture, task, cancellation);
            }
            /// <summary>
            /// A caller's cancellation ends only that caller's wait; the shared read keeps running
            /// for other callers. After the wait, the capture is checked again, so evidence for a
            /// capture that went stale meanwhile comes back as Pending.
            /// </summary>
            private async Task<NativeDealEvidence> AwaitCaller(NativeDealCapture capture, Task<NativeDealEvidence> task, CancellationToken token)
            {
                var cancelled = new TaskCompletionSource<NativeDealEvidence>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (token.Register(() => cancelled.TrySetCanceled()))
                {
                    // WhenAny yields whichever task finished first. The second await then either
                    // takes the read's evidence or throws because the cancellation task was
                    // cancelled.
                    NativeDealEvidence evidence = await await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    try { Check(capture, token); }
                    catch (DealReadDenied denied)
                    {
                        return NativeDealEvidence.Pending(capture, denied.Reason);
                    }
                    return evidence;
                }
            }
            /// <summary>
            /// Runs one shared read and maps every outcome to a completion result. Pending reasons
            /// are chosen from the exception type, so the completion task never faults.
            /// </summary>
            private async Task Complete(NativeDealCapture capture, TaskCompletionSource<NativeDealEvidence> completion)
            {
                try
                {
                    using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                    {
                        // Bounds the read by the time left before the capture deadline, from 1 ms
                        // up to 10000 ms. For example, 3200 ms left gives 3200, a passed deadline
                        // gives 1, and 60 s left gives 10000. Dispose also cancels it through the
                        // lifetime source.
                        bounded.CancelAfter((int)Math.Min(10000L, Math.Max(1L,
                            capture.DeadlineMilliseconds - warm.Clock.MonotonicMilliseconds)));
                        completion.TrySetResult(await Read(capture, bounded.Token).ConfigureAwait(false));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Both the timeout and a cancellation from Dispose are reported as Deadline.
                    completion.TrySetResult(NativeDealEvidence.Pending(capture, NativeDealPendingReason.Expired));
                }
                catch (DealReadDenied denied)
                {
                    completion.TrySetResult(NativeDealEvidence.Pending(capture, denied.Reason));
                }
                catch (FormatException error)
                {
                    // Format errors are classed by message prefix: conflicting execution rows
                    // become ExecutionConflict, conflicting income or closed-position rows become
                    // ResultConflict, and anything else is MalformedEvidence.
                    NativeDealPendingReason reason =
                        error.Message.StartsWith("Conflicting BingX execution", StringComparison.Ordinal)
                            ? NativeDealPendingReason.ConflictingExecution :
                        error.Message.StartsWith("Conflicting BingX income", StringComparison.Ordinal) ||
                        error.Message.StartsWith("Conflicting BingX closed position", StringComparison.Ordinal)
                            ? NativeDealPendingReason.ConflictingClosedResult : NativeDealPendingReason.MalformedResponse;
                    completion.TrySetResult(NativeDealEvidence.Pending(capture, reason));
                }
                catch
                {
                    // Any other failure, including rejected HTTP calls and invalidated raw reads,
                    // becomes ReadFailed.
                    completion.TrySetResult(NativeDealEvidence.Pending(capture, NativeDealPendingReason.ReadFailed));
                }
            }
            /// <summary>
            /// Builds the evidence. It reads fills and optional income for the window, reads the
            /// live position, proves each close through an order lookup, maps fills to executions,
            /// replays them, and assembles the closed result. When the position is flat it may then
            /// upgrade to the native net. Each await is followed by guard.
            /// </summary>
            private async Task<NativeDealEvidence> Read(NativeDealCapture capture, CancellationToken token)
            {
                Check(capture, token);
                var orders = capture.EntryOrders.Concat(capture.CloseOrders).ToArray();
                // Every captured order needs a native id, because fills are matched only by that
                // id.
                if (orders.Any(order => order.NativeOrderId == null))
                    return NativeDealEvidence.Pending(capture, NativeDealPendingReason.MissingOrderIdentity);
                // guard repeats Check and also fails with Invalidated if the warm observation
                // epoch moved since the read began, so evidence never mixes two account states.
                long epoch = warm.ObservationEpoch;
                Action guard = () =>
                {
                    Check(capture, token);
                    if (warm.ObservationEpoch != epoch)
                        throw new DealReadDenied(NativeDealPendingReason.ScopeChanged);
                };
                long from = capture.WindowStart.ToUnixTimeMilliseconds(),
                    through = capture.WindowEnd.ToUnixTimeMilliseconds();
                // Income is requested only when the capture expects a closed quantity. Otherwise
                // Item2 stays null and income coverage is not required later.
                Tuple<string, string> json = await warm.ReadDealRowsAsync(from, through,
                    capture.ExpectedClosedQuantity > 0m, guard, token).ConfigureAwait(false);
                guard();
                // Fills are filtered by these native order ids and by every known client id, both
                // the ones stored in the capture and those the adapter registered for the orders'
                // logical ids.
                var orderIds = new HashSet<string>(orders.Select(order => order.NativeOrderId), StringComparer.Ordinal);
                var clientIds = new HashSet<string>(orders.Select(order => order.NativeClientOrderId)
                    .Where(client => client != null), StringComparer.Ordinal);
                foreach (var order in orders)
                {
                    string registered;
                    if (order.LogicalId.HasValue &&
                        adapter.TryGetNativeClientOrderId(order.LogicalId.Value, out registered))
                        clientIds.Add(registered);
                }
                bool fillCoverage;
                IReadOnlyList<BingXDealRows.Fill> fills = BingXDealRows.Fills(json.Item1, capture.Instrument,
                    from, through, orderIds, clientIds, out fillCoverage);
                bool incomeCoverage = false;
                IReadOnlyList<BingXDealRows.Income> incomes = json.Item2 != null
                    ? BingXDealRows.Incomes(json.Item2, capture.Instrument, from, through, out incomeCoverage)
                    : Array.Empty<BingXDealRows.Income>();
                // The position row is read after fills and income, so it reflects at least as much
                // trading as those rows.
                NativeDealPosition position = await warm.ReadDealPositionAsync(capture, guard, token).ConfigureAwait(false);
                guard();
                var witnesses = new Dictionary<string, DealReductionWitness>(StringComparer.Ordinal);
                var usedChildren = new Dictionary<string, ProtectionObservation>(StringComparer.Ordinal);
                // Looks for a reduction witness for each close order that has fills under complete
                // fill coverage. Closes without a witness later leave their executions without a
                // closed quantity.
                foreach (var order in capture.CloseOrders)
                {
                    if (!fillCoverage || !fills.Any(fill => fill.OrderId == order.NativeOrderId)) continue;
                    string registered = null;
                    if (order.LogicalId.HasValue)
                        adapter.TryGetNativeClientOrderId(order.LogicalId.Value, out registered);
                    string creation = null;
                    ProtectionObservation originalChild = null;
                    lock (gate)
                    {
                        ProtectionObservation child;
                        // A protection child supplies the creation token only if it is not
                        // conflicting and matches the capture's target, generation, position mode
                        // and BOTH binding. It must also be a reduce-only short with the default
                        // kind, observed no later than now.
                        if (!conflictingChildren.Contains(order.NativeOrderId) &&
                            protectionChildren.TryGetValue(order.NativeOrderId, out child) &&
                            child.Identity.Target.Equals(capture.Target) && child.Generation == Generation &&
                            child.Identity.PositionMode == capture.PositionMode &&
                            child.Identity.NativePositionBinding == "BOTH" &&
                            child.TransactionSide == PositionSide.Short && child.ReduceOnly == true &&
                            child.ObservedAt <= warm.Clock.UtcNow &&
                            child.Kind == default(ProtectionNativeKind))
                        {
                            creation = child.Identity.NativeCreationToken;
                            originalChild = child;
                        }
                    }
                    // With neither a registered client id nor a protection creation token there is
                    // no way to identify the order, so no lookup is made.
                    if (registered == null && creation == null) continue;
                    DealReductionWitness witness = await warm.ReadDealReductionAsync(capture, order,
                        registered, creation, guard, token).ConfigureAwait(false);
                    guard();
                    if (witness != null)
                        lock (gate)
                        {
                            string key = witness.OrderId + "\n" + witness.ClientId;
                            string previous;
                            // Applies the same creation pin as the entry identities. A changed
                            // creation for a known key, or a new key beyond 100, drops the
                            // witness.
                            if (reductionLifetimes.TryGetValue(key, out previous)
                                ? previous != witness.Creation
                                : reductionLifetimes.Count >= 100) witness = null;
                            else reductionLifetimes[key] = witness.Creation;
                        }
                    // The witness is dropped if it is missing, if its creation does not match the
                    // order's lifetime (checked only when no protection token vouched for it), if
                    // it executed nothing, or if it differs from a non-zero expected quantity.
                    if (witness == null ||
                        (creation == null && !adapter.MatchesDealLifetime(order, witness.Creation)) ||
                        witness.Executed <= 0m ||
                        (order.ExpectedExecutedQuantity != 0m && witness.Executed != order.ExpectedExecutedQuantity))
                        continue;
                    // Accepted only if the executed quantity equals this order's fills and no fill
                    // predates the creation time. For example, executed 0.5 with fills of 0.2 and
                    // 0.3 is accepted; with only a 0.2 fill it is not.
                    if (witness.Executed == fills.Where(fill => fill.OrderId == order.NativeOrderId).Sum(fill => fill.Quantity) &&
                        fills.Where(fill => fill.OrderId == order.NativeOrderId).All(fill =>
                            fill.Time >= long.Parse(witness.Creation, CultureInfo.InvariantCulture)))
                    {
                        // The child is kept so that the end of the read can confirm it did not
                        // change or become conflicting while evidence was built.
                        if (originalChild != null) usedChildren.Add(order.NativeOrderId, originalChild);
                        witnesses.Add(order.NativeOrderId, witness);
                    }
                }
                var executions = new List<NativeDealExecution>();
                var matched = new List<BingXDealRows.Fill>();
                // Every fill must belong to a captured order, have the expected side (BUY for
                // entries, SELL for closes) and a matching or blank binding. Any stray fill makes
                // the whole result ForeignExecution.
                foreach (var fill in fills)
                {
                    // Two captured orders with the same native id make SingleOrDefault throw,
                    // which Complete reports as ReadFailed.
                    NativeDealOrder order = orders.SingleOrDefault(item => item.NativeOrderId == fill.OrderId);
                    if (order == null)
                        return NativeDealEvidence.Pending(capture, NativeDealPendingReason.ForeignLineage);
                    bool entry = capture.EntryOrders.Contains(order);
                    if (fill.Side != (entry ? "BUY" : "SELL") ||
                        (fill.Binding.Length > 0 && fill.Binding != capture.NativePositionBinding))
                        return NativeDealEvidence.Pending(capture, NativeDealPendingReason.ForeignLineage);
                    string registered = null;
                    if (order.LogicalId.HasValue)
                        adapter.TryGetNativeClientOrderId(order.LogicalId.Value, out registered);
                    // Client ids must agree. The capture's id and the registered id must not
                    // differ, a non-blank fill client id must equal both when known, and a blank
                    // fill client id is allowed only when the capture's id equals the registered
                    // one.
                    if ((order.NativeClientOrderId != null && registered != null && order.NativeClientOrderId != registered) ||
                        (fill.ClientId.Length > 0 &&
                            ((order.NativeClientOrderId != null && fill.ClientId != order.NativeClientOrderId) ||
                                (registered != null && fill.ClientId != registered))) ||
                        (fill.ClientId.Length == 0 && order.NativeClientOrderId != null &&
                            registered != order.NativeClientOrderId))
                        return NativeDealEvidence.Pending(capture, NativeDealPendingReason.ForeignLineage);
                    DealReductionWitness reductionWitness;
                    // A close fill counts as a proven reduction only with BOTH binding and an
                    // unexpired witness. Only such fills get a closed quantity and the reduce-only
                    // source label.
                    bool reduction = !entry && fill.Binding == "BOTH" &&
                        witnesses.TryGetValue(fill.OrderId, out reductionWitness) &&
                        reductionWitness.Deadline > warm.Clock.MonotonicMilliseconds;
                    executions.Add(new NativeDealExecution(fill.Id, fill.OrderId,
                        fill.ClientId.Length > 0 ? fill.ClientId : registered, order.LogicalId,
                        DateTimeOffset.FromUnixTimeMilliseconds(fill.Time), (long?)null,
                        fill.Side == "BUY" ? PositionSide.Long : PositionSide.Short,
                        reduction ? "allFillOrders.trade+order.nativeReduceOnly/derived" : "allFillOrders.trade",
                        reduction ? witnesses[fill.OrderId].Kind : null, entry, fill.Quantity, fill.Price,
                        reduction ? fill.Quantity : (decimal?)null, fill.SignedFee,
                        string.IsNullOrEmpty(fill.FeeAsset) ? null : fill.FeeAsset));
                    matched.Add(fill);
                }
                // Starts as Truncated if fills, or income when requested, were not fully
                // covered.
                NativeDealPendingReason pending = !fillCoverage || (json.Item2 != null && !incomeCoverage)
                    ? NativeDealPendingReason.Truncated : NativeDealPendingReason.None;
                // Each order's matched fills must add up exactly to its expected executed
                // quantity.
                if (orders.Any(order => matched.Where(fill => fill.OrderId == order.NativeOrderId)
                        .Sum(fill => fill.Quantity) != order.ExpectedExecutedQuantity))
                    pending = NativeDealPendingReason.IncompleteExecutions;
                decimal opened = executions.Where(e => e.IsEntry).Sum(e => e.Quantity);
                decimal closed = executions.Where(e => !e.IsEntry).Sum(e => e.Quantity);
                if (closed > opened)
                    return NativeDealEvidence.Pending(capture, NativeDealPendingReason.PositionUnproven);
                // Quantity-weighted entry price. For example, 1 at 100 and 3 at 104 give (100 +
                // 312) / 4 = 103.
                decimal? entryVwap = opened > 0m
                    ? executions.Where(e => e.IsEntry).Sum(e => e.Price * e.Quantity) / opened
                    : (decimal?)null;
                // An entry and a close sharing a timestamp make the order of events unknowable, so
                // no replay or exit price is derived.
                bool mixedTimes = executions.GroupBy(e => e.SourceTime)
                    .Any(group => group.Select(e => e.IsEntry).Distinct().Count() > 1);
                if (mixedTimes) pending = NativeDealPendingReason.IncompleteExecutions;
                // Without a position row the result is PositionUnavailable. With one, a cycle that
                // has not closed yet must show exactly the opened quantity, and the position may
                // never exceed what was opened.
                if (position == null) pending = NativeDealPendingReason.PositionUnproven;
                else if ((closed == 0m && position.Quantity != opened) || position.Quantity > opened)
                    pending = NativeDealPendingReason.PositionUnproven;
                // Any close without a proven closed quantity makes the reduction unproven, which
                // suppresses the replay, the exit price and the position balance check.
                bool unproven = executions.Any(e => !e.IsEntry && !e.ClosedQuantity.HasValue);
                decimal actualClosed = executions.Where(e => !e.IsEntry).Sum(e => e.ClosedQuantity.GetValueOrDefault());
                decimal remaining = 0m, cost = 0m, gross = 0m;
                bool reduced = false;
                // Average-cost replay in time order. For example, buy 1 at 100 and 1 at 110 (cost
                // 210, remaining 2), then sell 1 at 120 (average 105, gross 15, cost 105), then
                // sell 1 at 100 (average 105, gross −5), for a total gross of 10.
                if (!unproven && !mixedTimes)
                    foreach (var execution in executions.OrderBy(e => e.SourceTime))
                    {
                        if (execution.IsEntry)
                        {
                            // Opening again after the position went flat would start a second
                            // cycle, so it is reported as a mismatch.
                            if (reduced && remaining == 0m)
                                return NativeDealEvidence.Pending(capture, NativeDealPendingReason.PositionUnproven);
                            remaining += execution.Quantity;
                            cost += execution.Quantity * execution.Price;
                        }
                        else
                        {
                            // A close larger than the open remainder, or a close with nothing
                            // open, is a mismatch. This also keeps cost / remaining from dividing
                            // by zero.
                            if (execution.Quantity > remaining || remaining == 0m)
                                return NativeDealEvidence.Pending(capture, NativeDealPendingReason.PositionUnproven);
                            decimal average = cost / remaining;
                            gross += execution.Quantity * (execution.Price - average);
                            cost -= average * execution.Quantity;
                            remaining -= execution.Quantity;
                            reduced = true;
                        }
                    }
                // With proven reductions, the live position must equal opened minus closed.
                if (!unproven && position != null && position.Quantity != opened - actualClosed)
                    pending = NativeDealPendingReason.PositionUnproven;
                // Exit price is derived only from proven closes, with no timestamp ties and a
                // positive closed quantity.
                decimal? exitVwap = unproven || mixedTimes || !(actualClosed > 0m)
                    ? (decimal?)null
                    : executions.Where(e => !e.IsEntry).Sum(e => e.Quantity * e.Price) / actualClosed;
                NativeDealClosedResult result = null;
                if (closed > 0m)
                {
                    var ids = new HashSet<string>(matched.Select(fill => fill.Id), StringComparer.Ordinal);
                    // Income rows are linked to this cycle only through the trade ids of the
                    // matched fills.
                    BingXDealRows.Income[] linked = incomes.Where(row => ids.Contains(row.TradeId)).ToArray();
                    // The currency is known only when linked income assets and non-blank fill fee
                    // assets name a single value. Otherwise it stays null and the net reason
                    // becomes CurrencyUnknown.
                    string[] currencies = linked.Select(row => row.Asset)
                        .Concat(matched.Select(row => row.FeeAsset).Where(value => value.Length > 0))
                        .Distinct().ToArray();
                    string currency = currencies.Length == 1 ? currencies[0] : null;
                    BingXDealRows.Income[] fees = linked.Where(row => row.Type == "TRADING_FEE").ToArray();
                    // Fees count as proven only under full coverage and a known currency, with
                    // every matched fill having a signed fee in that currency and exactly one
                    // TRADING_FEE row of equal amount. The commission is the negated sum of those
                    // rows.
                    bool feesProven = fillCoverage & incomeCoverage && currency != null && matched.All(fill =>
                        fill.SignedFee.HasValue && fill.FeeAsset == currency &&
                        fees.Count(row => row.TradeId == fill.Id) == 1 &&
                        fees.Single(row => row.TradeId == fill.Id).Amount == fill.SignedFee.Value);
                    // Funding rows for the same binding that fall between the times of the first
                    // and last entries of matched.
                    BingXDealRows.Income[] funding = incomes.Where(row => row.Type == "FUNDING_FEE" &&
                        row.Binding == capture.NativePositionBinding && matched.Count > 0 &&
                        row.Time >= matched[0].Time && row.Time <= matched[matched.Count - 1].Time).ToArray();
                    // With no funding rows, the total stays unknown rather than zero.
                    decimal? fundingTotal = !(fillCoverage & incomeCoverage) || currency == null ||
                        funding.Length == 0 || !funding.All(row => row.Asset == currency)
                        ? (decimal?)null : funding.Sum(row => row.Amount);
                    var closeIds = new HashSet<string>(executions.Where(execution => !execution.IsEntry)
                        .Select(execution => execution.ExecutionId), StringComparer.Ordinal);
                    // Reported realized profit needs exactly one REALIZED_PNL row per close
                    // execution, all in the known currency.
                    BingXDealRows.Income[] realized = linked.Where(row => row.Type == "REALIZED_PNL" &&
                        closeIds.Contains(row.TradeId)).ToArray();
                    decimal? reportedRealized = !(fillCoverage & incomeCoverage) || currency == null ||
                        closeIds.Count <= 0 ||
                        !closeIds.All(id => realized.Count(row => row.TradeId == id) == 1) ||
                        !realized.All(row => row.Asset == currency)
                        ? (decimal?)null : realized.Sum(row => row.Amount);
                    NativeDealPendingReason netReason = currency == null ? NativeDealPendingReason.MissingCurrency :
                        unproven ? NativeDealPendingReason.MissingClosedQuantity : NativeDealPendingReason.MissingClosedResult;
                    // Gross is published only when the replay ran and no pending reason is set.
                    // The net is always left empty here, and only the native history path can fill
                    // it.
                    result = new NativeDealClosedResult(
                        unproven || mixedTimes || pending != NativeDealPendingReason.None ? (decimal?)null : gross,
                        feesProven ? -fees.Sum(row => row.Amount) : (decimal?)null,
                        fundingTotal, (decimal?)null, currency, false, netReason,
                        unproven ? "bingx.actual-income;reduction-size-unproven;native-net-absent"
                            : "bingx.actual-income+trade/order.nativeReduceOnly/derived-gross;native-net-absent",
                        reportedRealized);
                }
                // An unproven reduction replaces None or MissingClosedResult but not earlier, more
                // specific reasons.
                if (unproven && (pending == NativeDealPendingReason.None || pending == NativeDealPendingReason.MissingClosedResult))
                    pending = NativeDealPendingReason.MissingClosedQuantity;
                // A proven close with nothing else wrong remains MissingClosedResult until native
                // history confirms the net.
                if (!unproven && closed > 0m && pending == NativeDealPendingReason.None)
                    pending = NativeDealPendingReason.MissingClosedResult;
                guard();
                // Every protection child that vouched for a close must still be held unchanged and
                // not conflicting. Any change in its identity, generation, source, authority or
                // times since it was used invalidates the whole result.
                lock (gate)
                    foreach (var used in usedChildren)
                    {
                        ProtectionObservation latest;
                        if (conflictingChildren.Contains(used.Key) ||
                            !protectionChildren.TryGetValue(used.Key, out latest) ||
                            !latest.Identity.Equals(used.Value.Identity) ||
                            latest.Generation != used.Value.Generation ||
                            latest.Source != used.Value.Source || latest.Authority != used.Value.Authority ||
                            latest.SourceTime != used.Value.SourceTime || latest.ObservedAt != used.Value.ObservedAt)
                            return NativeDealEvidence.Pending(capture, NativeDealPendingReason.ScopeChanged);
                    }
                // A witness that lapsed while the evidence was assembled makes the result
                // Deadline.
                if (witnesses.Values.Any(witness => witness.Deadline <= warm.Clock.MonotonicMilliseconds))
                    return NativeDealEvidence.Pending(capture, NativeDealPendingReason.Expired);
                // The window counts as elapsed once its end is at or before the verified exchange
                // timestamp. Before that, later fills could still arrive.
                bool elapsedWindow = through <= warm.VerifiedClock.Timestamp;
                bool historyCoverage = true;
                // The result cannot outlive the capture deadline or the earliest witness deadline.
                long resultDeadline = witnesses.Count > 0
                    ? Math.Min(capture.DeadlineMilliseconds, witnesses.Values.Min(witness => witness.Deadline))
                    : capture.DeadlineMilliseconds;
                if (!elapsedWindow && pending == NativeDealPendingReason.None)
                    pending = NativeDealPendingReason.IncompleteExecutions;
                // The native net is tried only when the window has elapsed, coverage is full, the
                // cycle is otherwise MissingClosedResult, the position row shows flat, and everything
                // opened was proven closed.
                if (elapsedWindow & fillCoverage & incomeCoverage && pending == NativeDealPendingReason.MissingClosedResult &&
                    (position?.FlatWitness ?? false) && opened > 0m && actualClosed == opened && result != null)
                {
                    BingXDealRows.ClosedPosition history = await ReadNativeNet(capture, json.Item1, matched,
                        executions, witnesses, complete => historyCoverage = complete, guard, token).ConfigureAwait(false);
                    guard();
                    // Protection children may have turned conflicting during the history read,
                    // which invalidates the cycle.
                    lock (gate)
                        if (usedChildren.Keys.Any(key => conflictingChildren.Contains(key)))
                            throw new DealReadDenied(NativeDealPendingReason.ScopeChanged);
                    if (history != null)
                    {
                        resultDeadline = Math.Min(resultDeadline, history.Deadline);
                        // Replaces the derived result with the native history figures: net,
                        // negated commission and funding, in USDT and marked confirmed. It keeps
                        // the derived gross and the reported realized value, and clears the
                        // pending reason.
                        result = new NativeDealClosedResult(result.Gross, -history.Commission, history.Funding,
                            history.Net, "USDT", true, NativeDealPendingReason.None,
                            "bingx.positionHistory.netProfit;exact-native-lifetime;native-rules+authenticated-USDT-profile",
                            result.ReportedRealized);
                        pending = NativeDealPendingReason.None;
                    }
                    else if (!historyCoverage) pending = NativeDealPendingReason.Truncated;
                }
                if (position != null)
                {
                    // The position row must be less than 5000 ms old and not in the future. The
                    // result then expires when the row turns 5000 ms old; for example, an age of
                    // 1200 ms gives a deadline of now + 3800.
                    double age = (warm.Clock.UtcNow - position.SourceTime).TotalMilliseconds;
                    if (age < 0d || age >= 5000d)
                        return NativeDealEvidence.Pending(capture, NativeDealPendingReason.Expired);
                    resultDeadline = Math.Min(resultDeadline, warm.Clock.MonotonicMilliseconds + (long)(5000d - age));
                }
                // The deadline is also capped at now + 5000 ms. Evidence counts as complete only
                // with an elapsed window, full fill and history coverage, and income coverage when
                // income was read.
                return new NativeDealEvidence(capture, warm.Clock.UtcNow,
                    Math.Min(resultDeadline, warm.Clock.MonotonicMilliseconds + 5000L),
                    (result?.NetConfirmed ?? false)
                        ? "bingx.managed.exclusive-native-lifetime+positionHistory.netProfit"
                        : "bingx.managed.allFillOrders+income+explicit-position-row",
                    elapsedWindow & fillCoverage & historyCoverage && (json.Item2 == null | incomeCoverage),
                    executions, position, result, opened, actualClosed, entryVwap, exitVwap, pending);
            }
            /// <summary>
            /// Stops the reader first, so no new read starts and running reads are cancelled, then
            /// waits for them. Completion tasks never fault, so the wait does not throw from them.
            /// </summary>
            public async Task StopAndDrainAsync()
            {
                Dispose();
                Task[] pending;
                lock (gate) pending = reads.Values.Cast<Task>().ToArray();
                await Task.WhenAll(pending).ConfigureAwait(false);
            }
            /// <summary>
            /// Idempotent: only the first call unsubscribes the handlers and cancels running reads.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref stopped, 1) == 0)
                {
                    adapter.ProtectionInventoryReceived -= ObserveChildren;
                    warm.FactsReady -= ObserveRuleProfile;
                    lifetime.Cancel();
                }
            }
        }
        /// <summary>
        /// Creates the one deal reader of this service. The owner must be the bound adapter
        /// instance, own this HTTP transport and share this uid, and a cycle predicate is required.
        /// </summary>
        internal INativeDealEvidenceSource CreateDealReader(
            BingXContractAdapter owner, string uid, Func<NativeDealCapture, bool> current)
        {
            if (!ReferenceEquals(adapter, owner) ||
                !owner.OwnsDealTransport(http) || uid != Uid ||
                current == null) throw new ArgumentException(
                    "Original managed read owner and current cycle required");
            lock (dealReaderGate)
            {
                if (dealReader != null) throw new InvalidOperationException(
                    "Deal source already belongs to this managed owner");
                return dealReader = new DealReader(this, owner, current);
            }
        }
        /// <summary>
        /// Looks up one close order on the exchange and returns a witness only when the record
        /// proves a reduce-only SELL on the BOTH binding for this symbol within the capture window.
        /// Protection orders are identified by the observed creation token, and other orders by the
        /// registered client id. Any mismatch returns null. Shape errors in the response surface as
        /// exceptions from the BingXDealRows and NativeJson checks.
        /// </summary>
        private async Task<DealReductionWitness>
            ReadDealReductionAsync(NativeDealCapture capture, NativeDealOrder order,
                string registeredClient, string protectionCreation, Action current,
                CancellationToken token)
        {
            current();
            long started = Clock.MonotonicMilliseconds;
            const string route = "/openApi/swap/v2/trade/order";
            string orderJson = await Read(route, null, false, 1, 1, token, current,
                new Dictionary<string, string> { { "symbol", capture.Instrument.Symbol },
                    { "orderId", order.NativeOrderId } }).ConfigureAwait(false);
            current();
            XElement envelope = NativeJson.Parse(orderJson);
            BingXDealRows.Object(envelope);
            // The code must be a JSON number equal to 0. A code given as text is rejected, not
            // coerced.
            if (envelope.Element("code")?.Attribute("type")?.Value != "number" ||
                NativeJson.Integer(envelope, "code") != 0) return null;
            XElement data = envelope.Element("data"); BingXDealRows.Object(data);
            // Accepts the order either nested under data.order or as data itself.
            XElement item = data.Element("order") ?? data; BingXDealRows.Object(item);
            string id = BingXDealRows.Text(item, "orderId"),
                unsupported = BingXDealRows.Text(item, "orderID"),
                client = BingXDealRows.Text(item, "clientOrderId"),
                creation = BingXDealRows.Text(item, "time");
            // Both spellings of the order id are accepted, but when both are present they must
            // agree.
            if (id.Length > 0 && unsupported.Length > 0 && id != unsupported) return null;
            if (id.Length == 0) id = unsupported;
            string type = BingXDealRows.Text(item, "type"),
                status = BingXDealRows.Text(item, "status");
            bool protection = type == "STOP_MARKET" || type == "TAKE_PROFIT_MARKET";
            // reduceOnly must be a JSON boolean true, not the text "true". Creation and update
            // times must be plain digit strings inside the window, with update no earlier than
            // creation. The executed quantity must be non-negative, and the whole lookup must
            // finish within 5000 ms of its start.
            if (id != order.NativeOrderId ||
                BingXDealRows.Text(item, "symbol") != capture.Instrument.Symbol ||
                BingXDealRows.Text(item, "reduceOnly") != "true" ||
                item.Element("reduceOnly")?.Attribute("type")?.Value != "boolean" ||
                BingXDealRows.Text(item, "positionSide") != "BOTH" ||
                BingXDealRows.Text(item, "side") != "SELL" ||
                (!protection && type != "MARKET" && type != "LIMIT") ||
                (status != "PARTIALLY_FILLED" && status != "FILLED" && status != "CANCELED") ||
                (protection ? protectionCreation == null || creation != protectionCreation :
                    registeredClient == null || client != registeredClient) ||
                (order.NativeClientOrderId != null && client != order.NativeClientOrderId) ||
                !long.TryParse(creation, NumberStyles.None, CultureInfo.InvariantCulture, out long created) ||
                created < capture.WindowStart.ToUnixTimeMilliseconds() ||
                created > capture.WindowEnd.ToUnixTimeMilliseconds() ||
                !long.TryParse(BingXDealRows.Text(item, "updateTime"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long updated) || updated < created ||
                updated > capture.WindowEnd.ToUnixTimeMilliseconds() ||
                !decimal.TryParse(BingXDealRows.Text(item, "executedQty"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out decimal executed) || executed < 0m ||
                Clock.MonotonicMilliseconds >= started + 5000L)
                return null;
            return new DealReductionWitness(id, client, creation, type,
                executed, Clock.UtcNow, Math.Min(capture.DeadlineMilliseconds,
                    started + 5000L),
                BingXDealRows.Position(BingXDealRows.Text(item, "positionID")));
        }
        /// <summary>
        /// Same lookup for an entry order. It requires a non-reduce-only BUY MARKET or LIMIT order
        /// on BOTH, a client id equal to the registered one, times inside the window, a positive
        /// executed quantity, and an answer within 5000 ms.
        /// </summary>
        private async Task<DealReductionWitness>
            ReadDealEntryIdentityAsync(NativeDealCapture capture, NativeDealOrder order,
                string registeredClient, Action current, CancellationToken token)
        {
            current();
            long started = Clock.MonotonicMilliseconds;
            const string route = "/openApi/swap/v2/trade/order";
            string orderJson = await Read(route, null, false, 1, 1, token, current,
                new Dictionary<string, string> { { "symbol", capture.Instrument.Symbol },
                    { "orderId", order.NativeOrderId } }).ConfigureAwait(false);
            current();
            XElement envelope = NativeJson.Parse(orderJson);
            BingXDealRows.Object(envelope);
            if (envelope.Element("code")?.Attribute("type")?.Value != "number" ||
                NativeJson.Integer(envelope, "code") != 0) return null;
            XElement data = envelope.Element("data"); BingXDealRows.Object(data);
            XElement item = data.Element("order") ?? data; BingXDealRows.Object(item);
            string id = BingXDealRows.Text(item, "orderId"),
                unsupported = BingXDealRows.Text(item, "orderID"),
                client = BingXDealRows.Text(item, "clientOrderId"),
                creation = BingXDealRows.Text(item, "time");
            if (id.Length > 0 && unsupported.Length > 0 && id != unsupported) return null;
            if (id.Length == 0) id = unsupported;
            string type = BingXDealRows.Text(item, "type"),
                status = BingXDealRows.Text(item, "status");
            if (id != order.NativeOrderId ||
                registeredClient == null || client != registeredClient ||
                (order.NativeClientOrderId != null && client != order.NativeClientOrderId) ||
                BingXDealRows.Text(item, "symbol") != capture.Instrument.Symbol ||
                BingXDealRows.Text(item, "side") != "BUY" ||
                BingXDealRows.Text(item, "positionSide") != "BOTH" ||
                (type != "MARKET" && type != "LIMIT") ||
                (status != "FILLED" && status != "PARTIALLY_FILLED" && status != "CANCELED") ||
                BingXDealRows.Text(item, "reduceOnly") == "true" ||
                !long.TryParse(creation, NumberStyles.None, CultureInfo.InvariantCulture, out long created) ||
                created < capture.WindowStart.ToUnixTimeMilliseconds() ||
                created > capture.WindowEnd.ToUnixTimeMilliseconds() ||
                !long.TryParse(BingXDealRows.Text(item, "updateTime"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long updated) || updated < created ||
                updated > capture.WindowEnd.ToUnixTimeMilliseconds() ||
                !decimal.TryParse(BingXDealRows.Text(item, "executedQty"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out decimal executed) || executed <= 0m ||
                Clock.MonotonicMilliseconds >= started + 5000L)
                return null;
            return new DealReductionWitness(id, client, creation, "entry.identity",
                executed, Clock.UtcNow,
                Math.Min(capture.DeadlineMilliseconds, started + 5000L),
                BingXDealRows.Position(BingXDealRows.Text(item, "positionID")));
        }
        /// <summary>
        /// Reads one page of closed-position history for a single position id over the capture
        /// window. BingXDealRows.ClosedHistory decides whether that page is complete.
        /// </summary>
        private async Task<string> ReadDealClosedHistoryAsync(NativeDealCapture capture,
            string positionId, Action current, CancellationToken token)
        {
            current();
            const string route = "/openApi/swap/v2/trade/positionHistory";
            string json = await Read(route, null, false, 1, 1, token, current,
                new Dictionary<string, string> { { "symbol", capture.Instrument.Symbol },
                    { "currency", "USDT" }, { "positionId", positionId },
                    { "startTime", capture.WindowStart.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) },
                    { "endTime", capture.WindowEnd.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) },
                    { "pageIndex", "0" }, { "pageSize", "1000" } }).ConfigureAwait(false);
            current();
            return json;
        }
        /// <summary>
        /// Reads fill rows and, optionally, income rows for a window, rechecking the service around
        /// each request. Item2 is null when income was not requested.
        /// </summary>
        private async Task<Tuple<string, string>> ReadDealRowsAsync(long from, long through, bool includeIncome,
            Action current, CancellationToken token)
        {
            Check(token);
            // The window must start after zero, not run backwards, span at most 604800000 ms
            // (seven days), and end no more than 5000 ms past the current UTC time.
            if (!VerifiedClock.Ready || from <= 0L || through < from ||
                through - from > 604800000L ||
                through > Clock.UtcNow.ToUnixTimeMilliseconds() + 5000L)
                throw new InvalidOperationException("Current clock and bounded original deal window required");
            // The epoch taken here is compared after both reads. A change raises
            // InvalidOperationException, which Complete reports as ReadFailed.
            long epoch = ObservationEpoch; current();
            string start = from.ToString(CultureInfo.InvariantCulture),
                end = through.ToString(CultureInfo.InvariantCulture);
            const string fillsRoute = "/openApi/swap/v2/trade/allFillOrders";
            // Fills are requested in coin units and USDT currency, so fill quantities are in the
            // same units as the captured orders.
            string fills = await Read(fillsRoute, null, false, 1, 1, token, current,
                new Dictionary<string, string> { { "tradingUnit", "COIN" }, { "currency", "USDT" },
                    { "startTs", start }, { "endTs", end } }).ConfigureAwait(false);
            current(); string incomes = null;
            if (includeIncome)
            {
                const string incomeRoute = "/openApi/swap/v2/user/income";
                incomes = await Read(incomeRoute, null, false, 1, 1, token, current,
                    new Dictionary<string, string> { { "startTime", start },
                        { "endTime", end }, { "limit", "1000" } }).ConfigureAwait(false);
                current();
            }
            Check(token);
            if (ObservationEpoch != epoch || !VerifiedClock.Ready)
                throw new InvalidOperationException("Original deal read invalidated");
            return Tuple.Create(fills, incomes);
        }
        /// <summary>
        /// Reads the live position row and the account's position mode. It returns null unless the
        /// account is one-way, exactly one object row with unique fields matches the symbol and
        /// binding, and the amount is non-negative. The observed time is taken between the two
        /// reads.
        /// </summary>
        private async Task<NativeDealPosition> ReadDealPositionAsync(NativeDealCapture capture, Action current, CancellationToken token)
        {
            current();
            string json = await Read("/openApi/swap/v2/user/positions", capture.Instrument.Symbol, false, 10, 3, token, current).ConfigureAwait(false);
            current();
            DateTimeOffset observed = Clock.UtcNow;
            string config = await Read("/openApi/swap/v1/positionSide/dual", null, false, 2, 2, token, current).ConfigureAwait(false);
            current();
            XElement response = NativeJson.Parse(json), flag = NativeJson.Parse(config);
            BingXDealRows.Object(response); BingXDealRows.Object(flag);
            BingXDealRows.Object(flag.Element("data"));
            if (response.Element("code")?.Attribute("type")?.Value != "number" ||
                flag.Element("code")?.Attribute("type")?.Value != "number" ||
                NativeJson.Integer(response, "code") != 0 ||
                NativeJson.Integer(flag, "code") != 0 ||
                BingXDealRows.Text(flag.Element("data"), "dualSidePosition") != "false" ||
                response.Element("data")?.Attribute("type")?.Value != "array")
                return null;
            XElement[] rows = response.Element("data").Elements("item").ToArray();
            if (response.Element("data").Elements().Any(child => child.Name != "item") ||
                rows.Length != 1) return null;
            XElement row = rows[0];
            if (row.Attribute("type")?.Value != "object" ||
                row.Elements().GroupBy(field => field.Name).Any(group => group.Count() > 1) ||
                NativeJson.Text(row, "symbol") != capture.Instrument.Symbol ||
                NativeJson.Text(row, "positionSide") != capture.NativePositionBinding)
                return null;
            BingXDealRows.Text(row, "positionAmt");
            decimal side = NativeJson.Decimal(row, "positionAmt");
            if (side < 0m) return null;
            // A positive amount also needs a positive average price. A zero amount leaves the
            // price empty and sets the flat witness.
            if (side > 0m) BingXDealRows.Text(row, "avgPrice");
            decimal? average = side == 0m ? (decimal?)null : NativeJson.Decimal(row, "avgPrice");
            if (side > 0m && average <= 0m) return null;
            return new NativeDealPosition(side, average, observed, null,
                NativeJson.Text(row, "positionSide"), side == 0m,
                "bingx.rest.positions.explicit-row/observed-UTC");
        }
        /// <summary>
        /// Forwards the open-order rows to the adapter, as protection and as the entry-replace state
        /// of its orders, only if the inventory being published is still the current one, so rows
        /// from a superseded read are never applied.
        /// </summary>
        protected override void InventoryPublished(ObservedOrderInventory value)
        {
            ObservedOrderInventory current;
            if (TryGetInventory(out current) && ReferenceEquals(current, value))
            {
                adapter?.ObserveProtectionInventory(pendingProtectionRows, pendingProtectionDeadline, value);
                adapter?.ObserveEntryReplaceRows(pendingProtectionRows, pendingProtectionDeadline - 20000L, value);
            }
        }
        /// <summary>
        /// Reads all open orders of the account and maps each row into an adoption. A repeated
        /// symbol and order id, or more than 5000 rows, makes the whole inventory fail.
        /// </summary>
        protected override async Task<ObservedOrderInventory> ReadInventoryAsync(CancellationToken token)
        {
            if (!VerifiedClock.Ready) throw new InvalidOperationException("Warm verified clock before inventory");
            long deadline = Clock.MonotonicMilliseconds + 20000L, revision = NextRevision();
            string json = await Read("/openApi/swap/v2/trade/openOrders", null, false, 5, 3, token).ConfigureAwait(false);
            // Accepts the order list either as data.orders or as data itself, like ReadWarmAsync.
            XElement data = NativeJson.Parse(json).Element("data");
            data = data?.Element("orders") ?? data;
            if (data?.Attribute("type")?.Value != "array") throw new FormatException("Unproven account-wide openOrders array");
            var adoptions = new List<ObservedOrderAdoption>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in data.Elements("item"))
            {
                var adoption = NativeObservedOrderMapping.BingX(Context, Generation, revision,
                    "bingx.rest.swap.openOrders.account", Clock.UtcNow, row);
                if (!seen.Add(adoption.Instrument.Symbol + ":" + adoption.NativeOrderId) || adoptions.Count >= 5000)
                    throw new FormatException("Duplicate/oversized account inventory");
                adoptions.Add(adoption);
            }
            // Deep copies of the rows are kept, so the adapter receives elements detached from
            // this parsed response.
            pendingProtectionRows = data.Elements("item").Select(row => new XElement(row))
                .ToArray();
            pendingProtectionDeadline = deadline;
            return new ObservedOrderInventory(Context, Generation, revision,
                "bingx.rest.swap.openOrders.account", adoptions, true);
        }
        protected override async Task ReadAccountClockAsync(CancellationToken token)
        {
            long start = 0;
            // The start time is taken by the send callback, after the quota wait, so the clock
            // observation brackets only the request round trip.
            string json = await Read("/openApi/swap/v2/server/time", null, true, 0, 1, token, () => start = Clock.MonotonicMilliseconds).ConfigureAwait(false);
            VerifiedClock.Observe(NativeJson.Integer(NativeJson.Parse(json).Element("data"), "serverTime"), start, Clock.MonotonicMilliseconds);
        }
        protected override Task<string> ReadAccountWalletAsync(CancellationToken token, Action sending)
        {
            return Read("/openApi/swap/v3/user/balance", null, false, 5, 3, token, sending);
        }
        /// <summary>
        /// Returns the raw positions and position-mode responses. Only the positions read runs the
        /// caller's sending callback.
        /// </summary>
        protected override async Task<Tuple<string, string>> ReadAccountPositionsAsync(InstrumentKey instrument, CancellationToken token, Action sending)
        {
            string json = await Read("/openApi/swap/v2/user/positions", instrument.Symbol, false, 10, 3, token, sending).ConfigureAwait(false);
            string config = await Read("/openApi/swap/v1/positionSide/dual", null, false, 2, 2, token).ConfigureAwait(false);
            return Tuple.Create(json, config);
        }
        /// <summary>
        /// Binds the contract adapter for this context and generation. Rebinding the same instance
        /// is allowed and registers the service for protection positions again.
        /// </summary>
        public void BindAdapter(BingXContractAdapter value)
        {
            if (value == null || !value.Context.Equals(Context) || value.Generation != Generation ||
                (adapter != null && !ReferenceEquals(adapter, value))) throw new ArgumentException("Foreign warm adapter");
            adapter = value; value.BindProtectionPositions(this);
        }
        /// <summary>
        /// Private stream events that change account, config or orders invalidate the warm state.
        /// An expired listen key passes true to Invalidate. Events from another generation, or
        /// without a current lease, are ignored.
        /// </summary>
        public void ObservePrivateJson(string json, long generation)
        {
            if (generation != Generation || !CurrentLease()) return;
            string type = NativeJson.Text(NativeJson.Parse(json), "e");
            if (type == "ACCOUNT_UPDATE" || type == "ACCOUNT_CONFIG_UPDATE" ||
                type == "ORDER_TRADE_UPDATE" || type == "listenKeyExpired")
                Invalidate(type == "listenKeyExpired");
        }
        private readonly object dealReaderGate = new object();
        /// <summary>
        /// The venue must be the BingX exchange, and the HTTP origin host must be the expected API
        /// host for the demo or live environment. The adapter, if given, is bound before this check
        /// runs.
        /// </summary>
        public BingXWarmService(TradingContext context,
long generation, BingXNativeHttp http,
            IExecutionClock clock, NativeQuotaScheduler limiter, string nativeUid, Func<bool> currentLease,
            Func<bool> entitled, Func<bool> recoveryReady, BingXContractAdapter adapter = null)
            : base(context, generation, clock, limiter, nativeUid, currentLease, entitled, recoveryReady)
        {
            this.http = http;
            if (adapter != null) BindAdapter(adapter);
            demo = context.Connection.Venue.Environment == ExchangeEnvironment.Testnet;
            if (context.Connection.Venue.Exchange != "BINGX" || !BingXNativeHttp.IsVenueOrigin(http.Origin, demo))
                throw new ArgumentException("Scoped BingX origin required");
        }
        /// <summary>
        /// Performs one read through the quota scheduler. The IP bucket for the route is always
        /// used; private reads also use a per-uid bucket, each defined as so many requests per 1000
        /// ms. The sending callback runs after the slot is acquired and the service is checked,
        /// just before the request goes out. Any non-zero response code throws.
        /// </summary>
        private async Task<string> Read(string path, string symbol, bool publicRead, int uidRate, int ipRate, CancellationToken token, Action sending = null, IDictionary<string, string> parameters = null)
        {
            string ip = "bingx:ip:read:" + path, uid = "bingx:" + Uid + ":read:" + path;
            Limiter.Define(ip, ipRate, 1000);
            if (!publicRead) Limiter.Define(uid, uidRate, 1000);
            await Limiter.AcquireAsync(publicRead ? new[] { ip } : new[] { ip, uid }, 10, token).ConfigureAwait(false); Check(token);
            sending?.Invoke();
            var query = parameters == null ? string.IsNullOrEmpty(symbol) ? null :
                new Dictionary<string, string> { { "symbol", symbol } } :
                new Dictionary<string, string>(parameters);
            using (var response = publicRead ? await http.GetPublicAsync(path, query, token).ConfigureAwait(false) :
                await http.SendAsync(HttpMethod.Get, path, query,
                    VerifiedClock.Timestamp, token).ConfigureAwait(false))
            {
                Check(token); response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false); Check(token);
                long code = NativeJson.Integer(NativeJson.Parse(json), "code"); if (code != 0)
                {
                    // A response code of 100410 suspends both of the route's buckets for 1000 ms
                    // before the read fails.
                    if (code == 100410) { Limiter.Suspend(ip, Clock.MonotonicMilliseconds + 1000); if (!publicRead) Limiter.Suspend(uid, Clock.MonotonicMilliseconds + 1000); }
                    throw new InvalidOperationException("BingX warm read rejected");
                }
                return json;
            }
        }
        /// <summary>
        /// Collects one instrument's readiness facts in a fixed order: clock if needed, rules,
        /// balance, positions, position mode, leverage, margin mode, open orders and book ticker.
        /// It validates each response, then publishes under the epoch taken at the start and passes
        /// the raw responses on to the adapter.
        /// </summary>
        protected override async Task<PreparationFacts> ReadWarmAsync(InstrumentKey instrument, CancellationToken token)
        {
            if (instrument.MarketType != "LINEAR") throw new ArgumentException("Only linear warm evidence supported");
            long epoch = ObservationEpoch;
            if (!VerifiedClock.Ready)
            {
                long clockStart = 0;
                string clock = await Read("/openApi/swap/v2/server/time", null, true, 0, 1, token, () => clockStart = Clock.MonotonicMilliseconds).ConfigureAwait(false);
                VerifiedClock.Observe(NativeJson.Integer(NativeJson.Parse(clock).Element("data"), "serverTime"), clockStart, Clock.MonotonicMilliseconds);
            }
            string rulesJson = await Read("/openApi/swap/v2/quote/contracts", instrument.Symbol, true, 0, 1, token).ConfigureAwait(false);
            ExecutionCapabilities rules = BingXReadinessMapping.Rules(rulesJson, instrument);
            // Monotonic send times captured for each facet's read. Each facet is built from its
            // own send time, not from the time of publishing.
            long balanceAt = 0, positionAt = 0, configAt = 0, ordersAt = 0, marketAt = 0;
            DateTimeOffset balanceObserved = default(DateTimeOffset),
                configurationObserved = default(DateTimeOffset);
            string account = await Read("/openApi/swap/v3/user/balance", null, false, 5, 3, token, () =>
            {
                balanceAt = Clock.MonotonicMilliseconds;
                balanceObserved = Clock.UtcNow;
            }).ConfigureAwait(false);
            ObserveAccountResponse(account, balanceObserved, balanceAt,
                epoch, token);
            string positions = await Read("/openApi/swap/v2/user/positions", instrument.Symbol, false, 10, 3, token, () => positionAt = Clock.MonotonicMilliseconds).ConfigureAwait(false);
            var legs = new Dictionary<PositionKey, decimal>();
            XElement positionData = NativeJson.Parse(positions).Element("data");
            bool hedged = false;
            if (positionData?.Attribute("type")?.Value != "array") throw new FormatException("Position inventory incomplete");
            // Builds one leg per side from the non-zero rows. A BOTH row is keyed by the sign of
            // its amount and sets hedged, which is later rejected if the account reports dual-side
            // mode.
            foreach (var row in positionData.Elements("item"))
            {
                if (NativeJson.Text(row, "symbol") != instrument.Symbol)
                    throw new FormatException("Foreign position row");
                decimal signedQuantity = NativeJson.Decimal(row, "positionAmt"),
                    quantity = Math.Abs(signedQuantity);
                if (quantity == 0m) continue;
                string side = NativeJson.Text(row, "positionSide");
                if (side == "BOTH") { hedged = true; side = signedQuantity > 0m ? "LONG" : "SHORT"; }
                if (side != "LONG" && side != "SHORT") throw new FormatException("Unknown position direction");
                var key = new PositionKey(Context, instrument, side == "LONG" ? PositionSide.Long : PositionSide.Short);
                // Two non-zero rows for the same side make the facts fail rather than being
                // summed.
                if (legs.ContainsKey(key)) throw new FormatException("Separate isolated duplicate leg unsupported");
                legs.Add(key, quantity);
            }
            string configuration = await Read("/openApi/swap/v1/positionSide/dual", null, false, 2, 2, token, () =>
            {
                configAt = Clock.MonotonicMilliseconds;
                configurationObserved = Clock.UtcNow;
            }).ConfigureAwait(false);
            string leverageJson = await Read("/openApi/swap/v2/trade/leverage", instrument.Symbol, false, 5, 2, token).ConfigureAwait(false);
            XElement leverage = NativeJson.Parse(leverageJson);
            string leverageText = NativeJson.Text(leverage.Element("data"), "symbol");
            // A blank symbol in the leverage data is tolerated; a different symbol is rejected.
            if (leverageText.Length > 0 && leverageText != instrument.Symbol)
                throw new FormatException("Foreign leverage evidence");
            string margin = await Read("/openApi/swap/v2/trade/marginType", instrument.Symbol, false, 2, 2, token).ConfigureAwait(false);
            string mode = NativeJson.Text(NativeJson.Parse(margin).Element("data"), "marginType");
            if (mode != "ISOLATED" && mode != "CROSSED") throw new InvalidOperationException("Unsupported or unknown native margin mode");
            var orders = new List<OrderKey>();
            string openOrders = await Read("/openApi/swap/v2/trade/openOrders", null, false, 5, 3, token, () => ordersAt = Clock.MonotonicMilliseconds).ConfigureAwait(false);
            XElement inventory = NativeJson.Parse(openOrders).Element("data");
            // Accepts the order list either as data.orders or as data itself.
            inventory = inventory?.Element("orders") ?? inventory;
            if (inventory?.Attribute("type")?.Value != "array") throw new FormatException("Order inventory incomplete");
            // Only orders that the adapter resolves from client id and symbol are listed, so
            // without an adapter the list is always empty.
            foreach (var row in inventory.Elements("item")) { OrderKey key; if (adapter != null && adapter.TryResolveNativeClient(NativeJson.Text(row, "clientOrderId"), NativeJson.Text(row, "symbol"), out key)) orders.Add(key); }
            string bookJson = await Read("/openApi/swap/v2/quote/bookTicker", instrument.Symbol, true, 0, 1, token, () => marketAt = Clock.MonotonicMilliseconds).ConfigureAwait(false);
            XElement market = NativeJson.Parse(bookJson).Element("data");
            // An array response is narrowed to this symbol's row. SingleOrDefault throws if the
            // symbol appears twice.
            if (market?.Attribute("type")?.Value == "array")
                market = market.Elements("item").SingleOrDefault(row =>
                    NativeJson.Text(row, "symbol") == instrument.Symbol);
            // The book must be for this symbol, with a positive bid and an ask at or above the
            // bid.
            if (NativeJson.Text(market, "symbol") != instrument.Symbol ||
                NativeJson.Decimal(market, "bidPrice") <= 0m ||
                NativeJson.Decimal(market, "askPrice") < NativeJson.Decimal(market, "bidPrice"))
                throw new FormatException("Invalid scoped market evidence");
            long facetRevision = NextRevision();
            decimal longLeverage = NativeJson.Decimal(leverage.Element("data"), "longLeverage"),
                shortLeverage = NativeJson.Decimal(leverage.Element("data"), "shortLeverage");
            // Leverage must be a whole number from 1 to 1000, equal for the long and short legs.
            // For example, 10 and 10 pass; 10 and 20, or 2.5, fail.
            if (longLeverage < 1 || longLeverage > 1000 || longLeverage != decimal.Truncate(longLeverage) ||
                longLeverage != shortLeverage) throw new InvalidOperationException(
                    "Invalid or unequal hedge leg leverage requires explicit configuration evidence");
            string dualSide = NativeJson.Text(NativeJson.Parse(configuration).Element("data"), "dualSidePosition");
            if (dualSide != "true" && dualSide != "false")
                throw new FormatException("Position mode absent");
            if (dualSide == "true" && hedged)
                throw new FormatException("Net position contradicts hedge configuration");
            // The facets use the captured send times with the figures passed here: 10000 for the
            // book, 15000 for configuration and 20000 for orders, positions and balance. The
            // position mode comes from dualSidePosition.
            var facts = new PreparationFacts(Context, instrument, Generation, facetRevision, VerifiedClock.Ready, Entitled(), RecoveryReady(),
                Facet(marketAt, 10000, facetRevision, true), Facet(ordersAt, 20000, facetRevision, true), Facet(positionAt, 20000, facetRevision, true),
                Facet(balanceAt, 20000, facetRevision, true), Facet(configAt, 15000, facetRevision, true),
                BingXReadinessMapping.AvailableMargin(account, demo), longLeverage,
                dualSide == "true" ? TradingPositionMode.Hedge : TradingPositionMode.OneWay, orders);
            // Checks the service once more before anything reaches the adapter or is published.
            Check(token);
            adapter?.ObserveNativeRules(instrument, rulesJson);
            // Publish receives the epoch captured at the start, and the adapter then gets position
            // rows and configuration tied to the published facts.
            PreparationFacts published = Publish(facts, rules, legs, token, epoch);
            adapter?.ObserveProtectionPositions(published,
                positionData.Elements("item"));
            adapter?.ObserveNativeAccountConfiguration(published, leverageJson,
                margin, configAt, configurationObserved);
            return published;
        }
    }
}
