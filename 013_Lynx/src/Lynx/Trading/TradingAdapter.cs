/*
 * Lists the trading commands, their three possible outcomes, and the contract an execution adapter
 * fulfils; Supports lets a caller check a command kind before ExecuteAsync.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.Trading
{
    public enum TradingCommandKind
    {
        MarketEntry,
        LimitEntry,
        CloseMarket,
        CloseLimit,
        CloseHalfLimit,
        CancelLimits,
        MoveLimit,
        SetStopLoss,
        SetTakeProfit,
        EnableTrailing,
        EnableTpDecay,
        CancelOrder,
        SetLeverage,
        ResizeProtection,
        CleanupProtection
    }

    /// <summary>
    /// Passing Unknown to the journal's Complete writes nothing, so the intent stays pending and
    /// blocks new reservations.
    /// </summary>
    public enum TradingCommandOutcome { Confirmed, Rejected, Unknown }

    public interface ITradingExecutionAdapter
    {
        TradingContext Context { get; }
        TradingCapabilities Capabilities { get; }
        bool Supports(TradingCommandKind command);
        Task<TradingCommandResult> ExecuteAsync(TradingCommand command, CancellationToken cancellation);
    }

    public enum ManagedChaseAction { Hold, Move, Stop, Complete }
}
