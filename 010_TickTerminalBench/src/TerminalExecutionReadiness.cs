/*
 * What TerminalExecutionLane reads from an account's warm state, whatever keeps it: the native
 * warm service (NativeTerminalReadiness) or the paper exchange (PaperTerminalReadiness). Facts,
 * position observations and the order inventory are read from the last snapshot; the refresh calls
 * ask for a new one. A source that can say which instrument and which part changed also offers
 * FactsDirtied, so the lane can refresh only that part.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench
{
    public interface ITerminalExecutionReadiness
    {
        TradingContext Context { get; }
        long Generation { get; }
        event Action<PreparationFacts, ExecutionCapabilities, IReadOnlyDictionary<PositionKey, decimal>> FactsReady;
        event Action<TradingContext, long> FactsInvalidated;
        event Action<ObservedOrderInventory> InventoryReceived;
        bool TryGetFacts(InstrumentKey instrument, out PreparationFacts facts);
        bool TryGetPositionObservation(InstrumentKey instrument, out PreparationFacts metadata, out IReadOnlyDictionary<PositionKey, decimal> quantities);
        bool TryGetInventory(out ObservedOrderInventory inventory);
        Task<PreparationFacts> RefreshAsync(InstrumentKey instrument, CancellationToken cancellation, bool force = false);
        Task<ObservedOrderInventory> RefreshInventoryAsync(CancellationToken cancellation);
        void Invalidate(bool invalidateClock = false);
    }

    public interface ISelectiveTerminalReadiness
    {
        event Action<TradingContext, long, InstrumentKey?, NativeReadinessDirty> FactsDirtied;
    }
}
