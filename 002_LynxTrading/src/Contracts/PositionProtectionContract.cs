/*
 * Describes the protection of a position: a view that bundles an intent, its dispatch receipt,
 * evidence and status with cancel-replace workflow flags, plus the vocabulary of actions,
 * coverage, routes, statuses and workflow steps. Work is split across several interfaces. A
 * transport reports per-role capabilities and dispatches an intent. A journal reserves intents and
 * separately commits finished records. Queries and event sources supply evidence for one intent or
 * whole observation inventories for a scope.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.Trading.Contracts;

/// <summary>
/// Immutable snapshot whose values are all set once in the constructor. Only intent, receipt,
/// evidence and status are required. The flags default to false, the workflow to None and the
/// cancel and replacement receipts to null, so a short construction describes a position with no
/// cancel-replace under way.
/// </summary>
public sealed class PositionProtectionView
{
    public PositionProtectionIntent Intent { get; }
    public DispatchReceipt Receipt { get; }
    public PositionProtectionEvidence Evidence { get; }
    public PositionProtectionStatus Status { get; }
    public bool IsCurrent { get; }
    public bool IdentityVerified { get; }
    public PositionProtectionWorkflow Workflow { get; }
    public bool ProtectionGap { get; }
    public bool ProtocolFault { get; }
    public DispatchReceipt CancelReceipt { get; }
    public DispatchReceipt ReplacementReceipt { get; }
    public bool CanSetAfterGap { get; }
    public PositionProtectionView(
        PositionProtectionIntent intent,
        DispatchReceipt receipt,
        PositionProtectionEvidence evidence,
        PositionProtectionStatus status,
        bool isCurrent = false,
        bool identityVerified = false,
        bool protectionGap = false,
        PositionProtectionWorkflow workflow = PositionProtectionWorkflow.None,
        bool protocolFault = false,
        DispatchReceipt cancelReceipt = null,
        DispatchReceipt replacementReceipt = null,
        bool canSetAfterGap = false)
    {
        Intent = intent;
        Receipt = receipt;
        Evidence = evidence;
        Status = status;
        IsCurrent = isCurrent;
        IdentityVerified = identityVerified;
        ProtectionGap = protectionGap;
        Workflow = workflow;
        ProtocolFault = protocolFault;
        CancelReceipt = cancelReceipt;
        ReplacementReceipt = replacementReceipt;
        CanSetAfterGap = canSetAfterGap;
    }
    /// <summary>
    /// True for Confirmed alone: AcceptedPendingEvidence, Replacing, Stale and every other status
    /// report false, even though IsCurrent or IdentityVerified may be set.
    /// </summary>
    public bool ConfirmedProtected => Status == PositionProtectionStatus.Confirmed;
}

public static class PositionProtectionContract
{
    public const string Version = "1.2.0";
}

public enum PositionProtectionAction
{
    Set,
    Change,
    Remove,
}

public enum PositionProtectionCoverage
{
    FixedQuantity,
    NativeWholePosition,
}

public enum PositionProtectionRole
{
    StopLoss,
    TakeProfit,
}

public enum PositionProtectionRoute
{
    Unsupported,
    NativePositionSlot,
    NativeConditionalCreate,
    NativeConditionalAmend,
    NativeConditionalCancel,
    CancelReplace,
}

public enum PositionProtectionStatus
{
    Pending,
    AcceptedPendingEvidence,
    Unknown,
    Rejected,
    NotSent,
    Confirmed,
    Removed,
    Stale,
    AwaitingCancellation,
    Replacing,
    CancelledGap,
}

public enum PositionProtectionWorkflow
{
    None,
    Cancelling,
    AwaitingCancellation,
    CancelledGap,
    Replacing,
    ReplacementAccepted,
}

public interface IPositionProtectionDiscoveryQuery
{
    Task<ProtectionObservationInventory> QueryProtectionInventoryAsync(PositionProtectionDiscoveryScope scope, CancellationToken cancellation);
}

public interface IPositionProtectionEventSource
{
    event Action<PositionProtectionEvidence> ProtectionReceived;
}

public interface IPositionProtectionJournal
{
    IReadOnlyList<PositionProtectionRecord> LoadProtection(TradingContext context);
    /// <summary>
    /// Reservation takes the intent and answers with a bool, while commit takes a complete record
    /// and returns nothing, so a refused reservation is reported as false rather than thrown.
    /// </summary>
    bool TryReserveProtection(PositionProtectionIntent intent);
    void CommitProtection(PositionProtectionRecord record);
}

public interface IPositionProtectionObservationJournal
{
    IReadOnlyList<ProtectionObservation> LoadObservedProtection(TradingContext context);
    void CommitObservedProtection(ProtectionObservation observation);
}

public interface IPositionProtectionObservationSource
{
    event Action<ProtectionObservationInventory> ProtectionInventoryReceived;
}

public interface IPositionProtectionQuery
{
    /// <summary>
    /// The generation travels beside the intent, so the evidence returned can be tied to one
    /// generation of the session.
    /// </summary>
    Task<PositionProtectionEvidence> QueryProtectionAsync(PositionProtectionIntent intent, long generation, CancellationToken cancellation);
}

public interface IPositionProtectionTransport
{
    PositionProtectionCapabilities GetProtectionCapabilities(InstrumentKey instrument, PositionProtectionRole role, TradingPositionMode mode);
    /// <summary>
    /// Authorization is passed as a callback returning ExecutionError rather than a precomputed
    /// value, so the implementation decides when the check runs relative to its write.
    /// </summary>
    Task<DispatchReceipt> DispatchProtectionAsync(PositionProtectionIntent intent, Func<ExecutionError> authorizeWrite, CancellationToken cancellation);
}
