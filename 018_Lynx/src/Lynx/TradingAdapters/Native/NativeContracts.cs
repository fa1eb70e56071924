/*
 * Defines contracts for reporting an account observation per context and generation, and for
 * factories that create disposable sources reading closed-deal evidence in the background.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;

namespace Lynx.TradingAdapters.Native;

/// <summary>
/// Each flag is a distinct power of two, so several parts can be marked dirty at once with bitwise
/// OR and tested with HasFlag.
/// </summary>
[Flags]
public enum NativeReadinessDirty
{
    None = 0,
    Market = 1,
    Orders = 2,
    Positions = 4,
    Balance = 8,
    Configuration = 16,
    /// <summary>
    /// All is 31, the sum 1+2+4+8+16 of every flag above, so a new flag must also be added into
    /// this value.
    /// </summary>
    All = 31
}

/// <summary>
/// None comes first, so it is the value of an unset field.
/// </summary>
public enum NativeDealPendingReason
{
    None,
    NotReady,
    Expired,
    ScopeChanged,
    CaptureSuperseded,
    MissingOrderIdentity,
    IncompleteExecutions,
    MissingClosedQuantity,
    ConflictingExecution,
    ForeignLineage,
    PositionUnproven,
    Reopened,
    Truncated,
    MissingClosedResult,
    ConflictingClosedResult,
    MissingCurrency,
    MalformedResponse,
    ReadFailed
}

public interface INativeAccountObservationSource
{
    bool TryGetAccountObservation(TradingContext context, long generation, out NativeAccountObservation observation);
}

public interface INativeDealEvidenceFactory
{
    INativeDealEvidenceSource CreateDealEvidenceSource(NativeWarmService warm, string nativeUid, Func<NativeDealCapture, bool> currentCapture);
}

public interface INativeDealEvidenceSource : IDisposable
{
    TradingContext Context { get; }
    long Generation { get; }
    Task<NativeDealEvidence> ReadCycleInBackgroundAsync(NativeDealCapture capture, CancellationToken cancellation);
    Task StopAndDrainAsync();
}
