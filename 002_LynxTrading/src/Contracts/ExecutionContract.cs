/*
 * Defines the execution vocabulary: order primitives, lifecycle, amend routes and statuses, event
 * kinds, trace stages, journal checkpoints and error codes. It also declares the interfaces that
 * connect a command to the exchange. A journal holds a writer lock, loads, reserves and commits
 * records. A transport dispatches commands with an authorization callback. Event sources,
 * inventory sources and queries feed back events, adoptions, amend confirmations and strategy
 * evidence for a given generation. A clock supplies wall time and a millisecond counter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.Trading.Contracts;

public static class ExecutionContract
{
    public const string Version = "1.7.0";
}

public static class ExecutionStrategyContract
{
    public const string Version = "1.0.0";
}

public enum AdoptionStatus
{
    Adopted,
    Updated,
    AlreadyTracked,
    IgnoredStale,
    RejectedScope,
    Conflict,
    JournalUnavailable,
    Unsupported,
}

public enum AmendRoute
{
    Unsupported,
    NativeAtomic,
    CancelReplace,
    NativeEntryReplace,
}

public enum AmendStatus
{
    None,
    Queued,
    Amending,
    Cancelling,
    AwaitingCancellation,
    Replacing,
    Accepted,
    Rejected,
    NotSent,
    Unknown,
    AcceptedPendingEvidence,
}

public enum EntryReplaceLegStatus
{
    Unknown,
    Succeeded,
    Rejected,
    NotAttempted,
}

/// <summary>
/// None is the first value and therefore the default, so an uninitialised error reads as no error.
/// </summary>
public enum ExecutionError
{
    None,
    NotReady,
    Expired,
    Unsupported,
    InvalidPlan,
    SessionChanged,
    Conflict,
    TransportAmbiguous,
    JournalUnavailable,
    NativeRejected,
    TerminalTarget,
    PositionChanged,
}

public enum ExecutionEventKind
{
    Acknowledged,
    Working,
    Fill,
    Cancelled,
    Rejected,
    /// <summary>
    /// Separate from Fill: it carries an observed cumulative fill rather than a single execution.
    /// </summary>
    CumulativeFillObservation,
}

public enum ExecutionOrderOrigin
{
    TerminalCommand,
    ExternalObserved,
}

public enum ExecutionPrimitive
{
    Limit,
    Cancel,
    Market,
    CloseMarket,
    CloseLimit,
    ObservedOrder,
    AmendLimit,
}

public enum ExecutionTraceStage
{
    Input,
    Plan,
    Journal,
    Dispatch,
    Ack,
    EventApplied,
    Reconcile,
    TransportSend,
}

public enum JournalCheckpoint
{
    Reserved,
    Dispatching,
    Completed,
}

public enum LimitExecutionPolicy
{
    Gtc,
    PostOnly,
}

public enum ObservedOrderKind
{
    Other,
    Limit,
    Market,
    ConditionalLimit,
    ConditionalMarket,
}

public enum ObservedOrderRole
{
    Unknown,
    Entry,
    ReduceOnlyClose,
    StopLoss,
    TakeProfit,
    Conditional,
    OtherProtection,
}

/// <summary>
/// There is no non-authoritative member, so every piece of evidence names either a query or a
/// private event as its source.
/// </summary>
public enum OrderEvidenceAuthority
{
    AuthoritativeQuery,
    AuthoritativePrivateEvent,
}

public enum OrderLifecycle
{
    Pending,
    Accepted,
    Working,
    Partial,
    Filled,
    Cancelled,
    Rejected,
}

public interface IExecutionAdoptionJournal
{
    IReadOnlyList<AdoptedOrderRecord> LoadAdoptions(TradingContext context);
    /// <summary>
    /// Unlike the reserve methods elsewhere, adoption returns the resulting record instead of a
    /// bool.
    /// </summary>
    AdoptedOrderRecord Adopt(ObservedOrderAdoption observation);
    void CommitAdoptedState(AdoptedOrderRecord record);
}

public interface IExecutionAmendJournal
{
    IReadOnlyList<AmendConfirmationRecord> LoadAmendConfirmations(TradingContext context);
    void CommitAmendConfirmation(AmendConfirmationRecord record);
}

public interface IExecutionClock
{
    DateTimeOffset UtcNow { get; }
    /// <summary>
    /// Wall time and a millisecond counter are exposed side by side, so one clock implementation
    /// supplies both.
    /// </summary>
    long MonotonicMilliseconds { get; }
}

public interface IExecutionEntryReplaceEvidence
{
    void RestoreEntryReplaceRecord(JournalRecord record);
    EntryReplaceEligibility GetCachedEntryReplaceEligibility(ExecutionCommand parent);
    Task<AmendConfirmationRecord> QueryEntryReplaceAsync(ExecutionCommand parent, long generation, CancellationToken cancellation);
}

public interface IExecutionEventSource
{
    event Action<ExecutionEvent> EventReceived;
}

public interface IExecutionFinalCancellationQuery
{
    Task<ExecutionEvent> QueryFinalCancellationAsync(OrderKey target, long generation, CancellationToken cancellation);
}

public interface IExecutionJournal
{
    /// <summary>
    /// The writer is returned as IDisposable, so the caller holds it for the duration of its writes
    /// and releases it by disposing.
    /// </summary>
    IDisposable AcquireWriter(TradingContext context);
    IReadOnlyList<JournalRecord> Load(TradingContext context);
    /// <summary>
    /// Returns false instead of throwing when a command cannot be reserved; records are committed
    /// separately through Commit.
    /// </summary>
    bool TryReserve(ExecutionCommand command);
    void Commit(JournalRecord record);
}

public interface IExecutionNativeClientIdentity
{
    /// <summary>
    /// Try pattern: the out value is meaningful only when the method returns true.
    /// </summary>
    bool TryGetNativeClientOrderId(OrderKey intent, out string nativeClientOrderId);
}

public interface IExecutionObserver
{
    void Record(OrderKey commandId, long generation, ExecutionTraceStage stage);
}

public interface IExecutionOrderInventorySource
{
    event Action<ObservedOrderInventory> InventoryReceived;
}

public interface IExecutionOrdinaryLimitQuery
{
    Task<ObservedOrderAdoption> QueryOrdinaryLimitOrderAsync(OrderKey target, long generation, CancellationToken cancellation);
}

public interface IExecutionQuery
{
    Task<IReadOnlyList<ExecutionEvent>> QueryOrderAsync(OrderKey target, long generation, CancellationToken cancellation);
}

public interface IExecutionStrategyEvidenceSource
{
    event Action<StrategyPositionEvidence> StrategyPositionReceived;
    event Action<StrategyEntryFillEvidence> StrategyEntryFillReceived;
    StrategyPositionEvidence GetCachedStrategyPosition(PositionKey target, long generation);
    /// <summary>
    /// Both cached lookups are synchronous and keyed by generation. The asynchronous versions live
    /// in IExecutionStrategyQuery.
    /// </summary>
    StrategyEntryFillEvidence GetCachedStrategyEntryFill(OrderKey target, PositionKey position, long generation);
}

public interface IExecutionStrategyJournal
{
    IReadOnlyList<StrategyRecord> LoadStrategies(TradingContext context);
    bool TryRegisterStrategy(StrategyRecord record);
    void CommitStrategy(StrategyRecord record);
}

public interface IExecutionStrategyQuery
{
    Task<StrategyPositionEvidence> QueryStrategyPositionAsync(PositionKey target, long generation, CancellationToken cancellation);
    Task<StrategyEntryFillEvidence> QueryStrategyEntryFillAsync(OrderKey target, PositionKey position, long generation, CancellationToken cancellation);
}

public interface IExecutionTransport
{
    TradingContext Context { get; }
    ExecutionCapabilities GetCapabilities(InstrumentKey instrument);
    /// <summary>
    /// Takes a native target id beside the command, plus an authorization callback the transport
    /// evaluates itself.
    /// </summary>
    Task<DispatchReceipt> DispatchAsync(ExecutionCommand command, string nativeTargetId, Func<ExecutionError> authorizeWrite, CancellationToken cancellation);
}
