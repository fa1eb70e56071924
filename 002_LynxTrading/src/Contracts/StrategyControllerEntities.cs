/*
 * Defines the durable records a strategy controller works with. A registration fixes a strategy's
 * target position, generation, mode and settings. A revisioned record holds its phase and pricing
 * state on top of that registration, and a view and a step result wrap the record for callers. A
 * separate record holds evidence of an entry order's attributed fill. Every constructor validates
 * before assigning, so an instance that exists already meets its scope rules: order keys are
 * compared with the target on context and instrument, and protection identities are compared on
 * target, role and, in the registration, mode.
 */
using System;

namespace Lynx.Trading.Contracts;

/// <summary>
/// Evidence that an entry command's native order filled against a position target. It holds the
/// generation, revision and deadline it was observed under, the cumulative fill and average price,
/// and where and when it was seen.
/// </summary>
public sealed class StrategyEntryFillEvidence
{
    public OrderKey CommandId { get; }
    public PositionKey Target { get; }
    public TradingPositionMode PositionMode { get; }
    public long Generation { get; }
    public long Revision { get; }
    public long DeadlineMilliseconds { get; }
    public string NativeOrderId { get; }
    public string NativePositionBinding { get; }
    public decimal CumulativeFilled { get; }
    public decimal? ActualAverageFillPrice { get; }
    public bool FinalCumulativeQuantity { get; }
    public string Source { get; }
    public OrderEvidenceAuthority Authority { get; }
    public DateTimeOffset? SourceTime { get; }
    public DateTimeOffset ObservedAt { get; }

    public StrategyEntryFillEvidence(
        OrderKey commandId,
        PositionKey target,
        TradingPositionMode positionMode,
        long generation,
        long revision,
        long deadlineMilliseconds,
        string nativeOrderId,
        string nativePositionBinding,
        decimal cumulativeFilled,
        decimal? actualAverageFillPrice,
        bool finalCumulativeQuantity,
        string source,
        OrderEvidenceAuthority authority,
        DateTimeOffset? sourceTime,
        DateTimeOffset observedAt)
    {
        // The command and the target must name the same context and instrument. A positive fill
        // needs a positive average price: `is not > 0` is true for null as well as for zero or
        // negative, so cumulativeFilled 2 with a null price throws, while 0 with a null price
        // passes. Evidence marked as an authoritative private event must carry its source time.
        if (!commandId.IsValid || !target.IsValid || !commandId.Context.Equals(target.Context)
            || !commandId.Instrument.Equals(target.Instrument) || generation <= 0 || revision <= 0 || deadlineMilliseconds <= 0
            || string.IsNullOrWhiteSpace(nativeOrderId) || string.IsNullOrWhiteSpace(nativePositionBinding)
            || cumulativeFilled < 0 || (cumulativeFilled > 0 && actualAverageFillPrice is not > 0)
            || string.IsNullOrWhiteSpace(source) || !Enum.IsDefined(typeof(OrderEvidenceAuthority), authority)
            || (authority == OrderEvidenceAuthority.AuthoritativePrivateEvent && sourceTime is null))
            throw new ArgumentException("Invalid actual attributed entry execution.");
        // The fill must name a concrete position mode, so NotApplicable and undefined values
        // throw. ObservedAt and FinalCumulativeQuantity are taken without checks.
        if (positionMode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(TradingPositionMode), positionMode))
            throw new ArgumentException("Missing actual fill position mode.");
        CommandId = commandId; Target = target; PositionMode = positionMode; Generation = generation;
        Revision = revision; DeadlineMilliseconds = deadlineMilliseconds; NativeOrderId = nativeOrderId;
        NativePositionBinding = nativePositionBinding; CumulativeFilled = cumulativeFilled;
        ActualAverageFillPrice = actualAverageFillPrice; FinalCumulativeQuantity = finalCumulativeQuantity;
        Source = source; Authority = authority; SourceTime = sourceTime; ObservedAt = observedAt;
    }
}

/// <summary>
/// Fixed identity of a strategy, together with what it starts from: dynamic-exit strategies start
/// from an existing position, all other kinds from an entry command.
/// </summary>
public sealed class StrategyRegistration
{
    public string StrategyId { get; }
    public PositionKey Target { get; }
    public long Generation { get; }
    public TradingPositionMode PositionMode { get; }
    public StrategySettings Settings { get; }
    public OrderKey? EntryCommandId { get; }
    public NativeProtectionIdentity? StopIdentity { get; }
    public NativeProtectionIdentity? TakeIdentity { get; }
    public StrategyPositionEvidence? InitialPosition { get; }
    public DateTimeOffset CreatedAt { get; }

    public StrategyRegistration(string strategyId, PositionKey target, long generation,
        TradingPositionMode positionMode, StrategySettings settings, DateTimeOffset createdAt,
        OrderKey? entryCommandId = null,
        NativeProtectionIdentity? stopIdentity = null, NativeProtectionIdentity? takeIdentity = null,
        StrategyPositionEvidence? initialPosition = null)
    {
        // Settings is checked first because the validation below reads settings.Kind.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Ids are limited to 128 characters. A given entry command must share the target's context
        // and instrument. For DynamicExit, the initial position must exist, match this target,
        // generation and mode, and hold a positive quantity. For any other kind, an entry command
        // id is required instead.
        if (string.IsNullOrWhiteSpace(strategyId) || strategyId.Length > 128 || !target.IsValid || generation <= 0
            || positionMode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(TradingPositionMode), positionMode)
            || (entryCommandId is not null && (!entryCommandId.Value.Context.Equals(target.Context)
                || !entryCommandId.Value.Instrument.Equals(target.Instrument)))
            || (settings.Kind == StrategyKind.DynamicExit
                ? initialPosition is null || !initialPosition.Target.Equals(target)
                    || initialPosition.Generation != generation || initialPosition.PositionMode != positionMode
                    || initialPosition.Quantity <= 0
                : entryCommandId is null))
            throw new ArgumentException("Invalid scoped strategy registration.");
        // Optional protection identities must belong to this target and mode, and each slot
        // accepts only its own role, so a take-profit identity passed as the stop throws.
        if ((stopIdentity is not null && (!stopIdentity.Target.Equals(target)
                || stopIdentity.Role != PositionProtectionRole.StopLoss || stopIdentity.PositionMode != positionMode))
            || (takeIdentity is not null && (!takeIdentity.Target.Equals(target)
                || takeIdentity.Role != PositionProtectionRole.TakeProfit || takeIdentity.PositionMode != positionMode)))
            throw new ArgumentException("Foreign strategy protection identity.");
        StrategyId = strategyId; Target = target; Generation = generation;
        PositionMode = positionMode; CreatedAt = createdAt; EntryCommandId = entryCommandId;
        StopIdentity = stopIdentity; TakeIdentity = takeIdentity; InitialPosition = initialPosition;
    }
}

/// <summary>
/// One revision of a strategy's saved state: phase, pending action and command, elapsed timing,
/// tracked prices, and the active position and protection identities, all checked against the
/// registration's scope.
/// </summary>
public sealed class StrategyRecord
{
    public StrategyRegistration Registration { get; }
    public long Revision { get; }
    public StrategyPhase Phase { get; }
    public StrategyAction Action { get; }
    public OrderKey? PendingCommandId { get; }
    public OrderKey? CurrentEntryTarget { get; }
    public long ElapsedMilliseconds { get; }
    public decimal BestPrice { get; }
    public decimal InitialTakeProfit { get; }
    public decimal ExpectedStopLoss { get; }
    public decimal ExpectedTakeProfit { get; }
    public decimal ChaseBound { get; }
    public long ActivationElapsedMilliseconds { get; }
    public StrategyPositionEvidence? ActivePosition { get; }
    public NativeProtectionIdentity? StopIdentity { get; }
    public NativeProtectionIdentity? TakeIdentity { get; }
    public string Reason { get; }

    public StrategyRecord(StrategyRegistration registration, long revision, StrategyPhase phase,
        StrategyAction action = StrategyAction.None, OrderKey? pendingCommandId = null,
        OrderKey? currentEntryTarget = null,
        long elapsedMilliseconds = 0, decimal bestPrice = 0, decimal initialTakeProfit = 0,
        decimal expectedStopLoss = 0, decimal expectedTakeProfit = 0, decimal chaseBound = 0,
        string? reason = null, StrategyPositionEvidence? activePosition = null,
        NativeProtectionIdentity? stopIdentity = null, NativeProtectionIdentity? takeIdentity = null,
        long activationElapsedMilliseconds = 0)
    {
        // The registration must be present before validation, because command keys and identities
        // are compared with its target.
        Registration = registration ?? throw new ArgumentNullException(nameof(registration));
        // Revision starts at 1. Pending and current entry keys, when present, must share the
        // registration's context and instrument. Activation time may not exceed elapsed time, so
        // elapsed 5000 with activation 6000 throws. All tracked prices are non-negative and
        // default to 0.
        if (revision <= 0 || !Enum.IsDefined(typeof(StrategyPhase), phase) || !Enum.IsDefined(typeof(StrategyAction), action)
            || (pendingCommandId is not null && (!pendingCommandId.Value.Context.Equals(registration.Target.Context)
                || !pendingCommandId.Value.Instrument.Equals(registration.Target.Instrument)))
            || (currentEntryTarget is not null && (!currentEntryTarget.Value.Context.Equals(registration.Target.Context)
                || !currentEntryTarget.Value.Instrument.Equals(registration.Target.Instrument)))
            || elapsedMilliseconds < 0 || activationElapsedMilliseconds < 0 || activationElapsedMilliseconds > elapsedMilliseconds
            || bestPrice < 0 || initialTakeProfit < 0 || expectedStopLoss < 0 || expectedTakeProfit < 0 || chaseBound < 0)
            throw new ArgumentException("Invalid strategy durable state.");
        // && binds tighter than ||, so each clause applies only when its value is present. Here
        // the position and identities are matched on target and role only.
        if (activePosition is not null && !activePosition.Target.Equals(registration.Target)
            || stopIdentity is not null && (!stopIdentity.Target.Equals(registration.Target)
                || stopIdentity.Role != PositionProtectionRole.StopLoss)
            || takeIdentity is not null && (!takeIdentity.Target.Equals(registration.Target)
                || takeIdentity.Role != PositionProtectionRole.TakeProfit))
            throw new ArgumentException("Foreign active strategy scope.");
        Revision = revision; Phase = phase; Action = action; PendingCommandId = pendingCommandId;
        CurrentEntryTarget = currentEntryTarget;
        ElapsedMilliseconds = elapsedMilliseconds; BestPrice = bestPrice; InitialTakeProfit = initialTakeProfit;
        ExpectedStopLoss = expectedStopLoss; ExpectedTakeProfit = expectedTakeProfit; ChaseBound = chaseBound;
        ActivationElapsedMilliseconds = activationElapsedMilliseconds;
        // A missing reason becomes an empty string, so Reason is never null.
        Reason = reason ?? ""; ActivePosition = activePosition;
        StopIdentity = stopIdentity; TakeIdentity = takeIdentity;
    }
}

/// <summary>
/// Read-only view of one record: id, target, phase and reason are read through from the record on
/// each access, and IsCurrent, default true, is stored as given.
/// </summary>
public sealed class StrategyView
{
    public StrategyRecord Record { get; }
    public string StrategyId => Record.Registration.StrategyId;
    public PositionKey Target => Record.Registration.Target;
    public StrategyPhase Phase => Record.Phase;
    public string Reason => Record.Reason;
    public bool IsCurrent { get; }
    public StrategyView(StrategyRecord record, bool isCurrent = true)
    {
        Record = record ?? throw new ArgumentNullException(nameof(record)); IsCurrent = isCurrent;
    }
}

/// <summary>
/// Outcome of one strategy step: the resulting view, an error code defaulting to None, and the
/// command key and dispatch receipt when given. No field is validated.
/// </summary>
public sealed class StrategyStepResult
{
    public StrategyView View { get; }
    public ExecutionError Error { get; }
    public OrderKey? CommandId { get; }
    public DispatchReceipt? Receipt { get; }
    public StrategyStepResult(StrategyView view, ExecutionError error = ExecutionError.None, OrderKey? commandId = null, DispatchReceipt? receipt = null)
    { View = view; Error = error; CommandId = commandId; Receipt = receipt; }
}
