/*
 * Exposes the simulated account, positions and orders from a PaperExecutionTransport to order
 * preparation, but only snapshots that match this context and generation and are still in date.
 * OnSnapshot receives pushed snapshots, keeps the latest order inventory and raises FactsReady,
 * InventoryReceived or FactsInvalidated after releasing the lock. Every query re-reads the
 * transport's cached snapshot through Current and applies its own freshness checks against the
 * injected clock, all under one gate. Dispose stops updates and makes every query fail.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;

namespace TickTerminalBench
{
    /// <summary>Read-only adapter: only witnessed Paper snapshots may reach order preparation.</summary>
    internal sealed class PaperTerminalReadiness:ITerminalExecutionReadiness,IDisposable
    {
        private readonly PaperExecutionTransport source;
        private readonly IExecutionClock clock;
        private readonly object gate=new object();
        /// <summary>
        /// Every instrument seen in a snapshot, kept so that Invalidate can reset each one's
        /// market.
        /// </summary>
        private readonly HashSet<InstrumentKey> instruments=new HashSet<InstrumentKey>();
        /// <summary>
        /// The inventory, its instrument and its deadline are set together by OnSnapshot, and
        /// cleared together on invalidation or disposal.
        /// </summary>
        private ObservedOrderInventory inventory;
        private InstrumentKey inventoryInstrument;
        private long inventoryDeadline;
        private bool disposed;
        public TradingContext Context { get { return source.Context; } }
        public long Generation { get { return source.Generation; } }
        public event Action<PreparationFacts,ExecutionCapabilities,IReadOnlyDictionary<PositionKey,decimal>> FactsReady;
        public event Action<TradingContext,long> FactsInvalidated;
        public event Action<ObservedOrderInventory> InventoryReceived;
        public PaperTerminalReadiness(PaperExecutionTransport source,IExecutionClock clock)
        {
            this.source=source ?? throw new ArgumentNullException("source"); this.clock=clock ?? throw new ArgumentNullException("clock");
            if (source.Context.Mode != TradingMode.Emulation) throw new ArgumentException("Paper readiness requires an Emulation owner.");
            source.PaperSnapshotReceived+=OnSnapshot;
        }
        private PaperExecutionSnapshot Current(InstrumentKey instrument)
        {
            // Callers hold gate; this filters a cached snapshot against the context, generation
            // and instrument, requires available account truth, rejects a market clock ahead of
            // the local clock, and rejects an account deadline already reached.
            if (disposed || !Context.Accepts(instrument)) return null;
            PaperExecutionSnapshot snapshot=source.GetCachedPaperSnapshot(instrument,Generation);
            if (snapshot==null || !snapshot.Facts.Context.Equals(Context) || snapshot.Facts.Generation!=Generation || !snapshot.Facts.Instrument.Equals(instrument) ||
                !snapshot.Account.TruthAvailable || snapshot.Market.ClockMilliseconds>clock.MonotonicMilliseconds || snapshot.Account.DeadlineMilliseconds <= clock.MonotonicMilliseconds) return null;
            return snapshot;
        }
        private void OnSnapshot(PaperExecutionSnapshot snapshot)
        {
            // Snapshots from another context or generation are ignored without any event.
            if (snapshot == null || !snapshot.Facts.Context.Equals(Context) || snapshot.Facts.Generation != Generation) return;
            bool invalidated;
            // A delivery that is no longer the transport's cached snapshot is skipped, so an
            // out-of-order push cannot replace newer data.
            lock(gate) { if (disposed) return; instruments.Add(snapshot.Facts.Instrument); if (!ReferenceEquals(source.GetCachedPaperSnapshot(snapshot.Facts.Instrument,Generation),snapshot)) return;
                invalidated=Current(snapshot.Facts.Instrument)==null; inventory=invalidated ? null : snapshot.Orders;
                inventoryInstrument=snapshot.Facts.Instrument; inventoryDeadline=invalidated ? 0L : snapshot.Account.DeadlineMilliseconds; }
            // Events fire after the lock is released, so handlers run without gate held.
            if (invalidated) { if (FactsInvalidated!=null) FactsInvalidated(Context,Generation); return; }
            if (FactsReady!=null) FactsReady(snapshot.Facts,source.GetCapabilities(snapshot.Facts.Instrument),snapshot.Positions.Positions);
            if (InventoryReceived!=null) InventoryReceived(snapshot.Orders);
        }
        public bool TryGetFacts(InstrumentKey instrument,out PreparationFacts facts)
        {
            lock(gate) { PaperExecutionSnapshot snapshot=Current(instrument); facts=(snapshot==null?null:snapshot.Facts);
                // Facts also require both market and position data to be fresh at the current
                // clock reading.
                return facts!=null && facts.Market.Fresh(clock.MonotonicMilliseconds) && facts.Positions.Fresh(clock.MonotonicMilliseconds); }
        }
        public bool TryGetPositionObservation(InstrumentKey instrument,out PreparationFacts metadata,out IReadOnlyDictionary<PositionKey,decimal> quantities)
        {
            lock(gate) { PaperExecutionSnapshot snapshot=Current(instrument); metadata=(snapshot==null?null:snapshot.Facts); quantities=(snapshot==null?null:snapshot.Positions.Positions);
                // Unlike TryGetFacts, this does not check market freshness, only the positions
                // deadline.
                return metadata!=null && snapshot.Positions.DeadlineMilliseconds > clock.MonotonicMilliseconds; }
        }
        /// <summary>
        /// The stored inventory counts only while its deadline is ahead and it is the same object
        /// as the current snapshot's Orders, so any newer or rejected snapshot voids it.
        /// </summary>
        public bool TryGetInventory(out ObservedOrderInventory value)
        { lock(gate) { value=inventory; return !disposed && value!=null && inventoryDeadline>clock.MonotonicMilliseconds && value.Context.Equals(Context) &&
                value.Generation==Generation && ReferenceEquals(Current(inventoryInstrument)==null?null:Current(inventoryInstrument).Orders,value); } }
        public PaperAccountSnapshot GetAccount(InstrumentKey instrument) { lock(gate) { PaperExecutionSnapshot s=Current(instrument); return s==null?null:s.Account; } }
        public bool HasObservedOrders(InstrumentKey instrument) { lock(gate) { PaperExecutionSnapshot s=Current(instrument); return s!=null && s.Facts.Orders.Fresh(clock.MonotonicMilliseconds); } }
        public bool HasCurrentValuation(InstrumentKey instrument)
        {
            lock(gate) { PaperExecutionSnapshot s=Current(instrument); if (s==null || s.Positions.DeadlineMilliseconds <= clock.MonotonicMilliseconds) return false;
                // Market freshness matters only if some quantity is positive; all-zero positions,
                // such as {0, 0}, are valued without a fresh market.
                foreach (decimal quantity in s.Positions.Positions.Values) if (quantity>0m) return s.Facts.Market.Fresh(clock.MonotonicMilliseconds);
                return true; }
        }
        /// <summary>
        /// Nothing is fetched: the cached snapshot is replayed through OnSnapshot, which may raise
        /// events again, and the result comes back as an already completed task.
        /// </summary>
        public Task<PreparationFacts> RefreshAsync(InstrumentKey instrument,CancellationToken cancellation,bool force=false)
        { cancellation.ThrowIfCancellationRequested(); PaperExecutionSnapshot s=source.GetCachedPaperSnapshot(instrument,Generation); if (s!=null) OnSnapshot(s);
          PreparationFacts value; return Task.FromResult(TryGetFacts(instrument,out value)?value:null); }
        public Task<ObservedOrderInventory> RefreshInventoryAsync(CancellationToken cancellation)
        { cancellation.ThrowIfCancellationRequested(); ObservedOrderInventory value; return Task.FromResult(TryGetInventory(out value)?value:null); }
        /// <summary>
        /// With invalidateClock the whole context is reset by passing a null instrument; otherwise
        /// each seen instrument is reset one by one.
        /// </summary>
        public void Invalidate(bool invalidateClock=false)
        {
            lock(gate) { if (disposed) return; if (invalidateClock) source.InvalidateMarket(Context,Generation,null);
                else foreach (InstrumentKey key in instruments) source.InvalidateMarket(Context,Generation,key); inventory=null; inventoryDeadline=0L; }
            if (FactsInvalidated!=null) FactsInvalidated(Context,Generation);
        }
        /// <summary>
        /// Can be called more than once; the handler is removed outside the lock.
        /// </summary>
        public void Dispose()
        { lock(gate) { if (disposed) return; disposed=true; inventory=null; instruments.Clear(); } source.PaperSnapshotReceived-=OnSnapshot; }
    }
}
