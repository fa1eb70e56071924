/*
 * Exposes a NativeWarmService through the terminal readiness interfaces by forwarding every
 * property, event, query, refresh and invalidation straight to it. The only state is the source
 * reference, so all facts, generations and inventory come from the service itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench
{
    /// <summary>Exposes a native-only snapshot through TradingContext compatibility glue.</summary>
    internal sealed class NativeTerminalReadiness : ITerminalExecutionReadiness, ISelectiveTerminalReadiness
    {
        private readonly NativeWarmService source;

        internal NativeTerminalReadiness(NativeWarmService source)
        {
            // A null source is rejected here, so every forwarding member below can use it without
            // a null check.
            this.source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public TradingContext Context => source.Context;
        public long Generation => source.Generation;
        public event Action<PreparationFacts, ExecutionCapabilities,
            IReadOnlyDictionary<PositionKey, decimal>> FactsReady
        {
            // Handlers are attached to the source's own event, so this wrapper keeps no subscriber
            // list and removal must pass the same delegate instance that was added.
            add => source.FactsReady += value;
            remove => source.FactsReady -= value;
        }
        public event Action<TradingContext, long> FactsInvalidated
        {
            add => source.FactsInvalidated += value;
            remove => source.FactsInvalidated -= value;
        }
        public event Action<TradingContext, long, InstrumentKey?, NativeReadinessDirty> FactsDirtied
        {
            add => source.FactsDirtied += value;
            remove => source.FactsDirtied -= value;
        }
        public event Action<ObservedOrderInventory> InventoryReceived
        {
            add => source.InventoryReceived += value;
            remove => source.InventoryReceived -= value;
        }

        public bool TryGetFacts(InstrumentKey instrument, out PreparationFacts facts) =>
            source.TryGetFacts(instrument, out facts);

        public bool TryGetPositionObservation(InstrumentKey instrument,
            out PreparationFacts metadata, out IReadOnlyDictionary<PositionKey, decimal> quantities) =>
            source.TryGetPositionObservation(instrument, out metadata, out quantities);

        public bool TryGetInventory(out ObservedOrderInventory inventory) =>
            source.TryGetInventory(out inventory);

        /// <summary>
        /// The force flag and token are handed on unchanged; with the default false, whether cached
        /// facts are reused is left to the source.
        /// </summary>
        public Task<PreparationFacts> RefreshAsync(InstrumentKey instrument,
            System.Threading.CancellationToken cancellation, bool force = false) =>
            source.RefreshAsync(instrument, cancellation, force);

        public Task<ObservedOrderInventory> RefreshInventoryAsync(System.Threading.CancellationToken cancellation) =>
            source.RefreshInventoryAsync(cancellation);

        /// <summary>
        /// The clock is invalidated only when invalidateClock is true, which is passed through to
        /// the source.
        /// </summary>
        public void Invalidate(bool invalidateClock = false) => source.Invalidate(invalidateClock);
    }
}
