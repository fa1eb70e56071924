/*
 * Models orders seen at the exchange and the path to taking them under management. A proof states,
 * for a short time window, that a LIMIT order carries no reduce, close, conditional, linked or
 * attached behavior. An adoption is one validated sighting of a native order, and an inventory
 * groups sightings that share one context, generation, revision and source. An adopted record
 * tracks a managed order's fill and terms from its first sighting. ObservedOrderIdentity decides
 * whether a later sighting is compatible with an earlier one and whether a lifecycle state is
 * terminal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lynx.Trading.Contracts;

/// <summary>
/// Proof tying a LIMIT order's observed flags to its position and margin configuration, valid only
/// inside both a wall-clock window and a monotonic-millisecond window.
/// </summary>
public sealed class OrdinaryLimitOrderProof
{
    public string Source { get; }
    public long Revision { get; }
    public DateTimeOffset ObservedTime { get; }
    public DateTimeOffset ValidUntil { get; }
    public long ObservedMilliseconds { get; }
    public long DeadlineMilliseconds { get; }
    public TradingPositionMode PositionMode { get; }
    public string NativePositionBinding { get; }
    public TradingMarginMode MarginMode { get; }
    public string NativeMarginBinding { get; }
    public string ConfigurationSource { get; }
    public long ConfigurationRevision { get; }
    public bool? ReduceOnly { get; }
    public bool? CloseOnly { get; }
    public bool? Conditional { get; }
    public bool? LinkedParent { get; }
    public bool? AttachedTakeProfit { get; }
    public bool? AttachedStopLoss { get; }
    public OrdinaryLimitOrderProof(string source, long revision, DateTimeOffset observedTime,
        DateTimeOffset validUntil, long observedMilliseconds, long deadlineMilliseconds,
        TradingPositionMode positionMode, string nativePositionBinding,
        TradingMarginMode marginMode, string nativeMarginBinding, string configurationSource,
        long configurationRevision, bool? reduceOnly, bool? closeOnly, bool? conditional,
        bool? linkedParent, bool? attachedTakeProfit, bool? attachedStopLoss)
    {
        // The monotonic window must be non-empty and at most 5000 ms long: observed 10_000 with
        // deadline 15_000 passes, and 15_001 throws. The wall-clock window must also be non-empty.
        if (revision <= 0 || configurationRevision <= 0 || observedTime >= validUntil
            || observedMilliseconds < 0 || deadlineMilliseconds <= observedMilliseconds
            || deadlineMilliseconds - observedMilliseconds > 5_000
            || !Enum.IsDefined(typeof(TradingPositionMode), positionMode)
            || !Enum.IsDefined(typeof(TradingMarginMode), marginMode))
            throw new ArgumentException("Invalid ordinary LIMIT proof basis.");
        Source = IdentityText.Required(source, nameof(source));
        Revision = revision; ObservedTime = observedTime; ValidUntil = validUntil;
        ObservedMilliseconds = observedMilliseconds; DeadlineMilliseconds = deadlineMilliseconds;
        PositionMode = positionMode; NativePositionBinding = IdentityText.Required(nativePositionBinding, nameof(nativePositionBinding));
        MarginMode = marginMode; NativeMarginBinding = IdentityText.Required(nativeMarginBinding, nameof(nativeMarginBinding));
        ConfigurationSource = IdentityText.Required(configurationSource, nameof(configurationSource));
        ConfigurationRevision = configurationRevision; ReduceOnly = reduceOnly; CloseOnly = closeOnly;
        Conditional = conditional; LinkedParent = linkedParent;
        AttachedTakeProfit = attachedTakeProfit; AttachedStopLoss = attachedStopLoss;
    }
    /// <summary>
    /// Only one-way mode with cross or isolated margin qualifies, and every behavior flag must be
    /// explicitly false. A null flag is not false, so it makes the order non-ordinary.
    /// </summary>
    public bool Ordinary => PositionMode switch
    {
        TradingPositionMode.OneWay => MarginMode
            is TradingMarginMode.Cross or TradingMarginMode.Isolated
            && ReduceOnly is false && CloseOnly is false && Conditional is false
            && LinkedParent is false && AttachedTakeProfit is false && AttachedStopLoss is false,
        _ => false
    };
    /// <summary>
    /// Both clocks must fall in half-open windows: the start counts but the end does not, so
    /// monotonicNow equal to DeadlineMilliseconds is already stale.
    /// </summary>
    public bool Fresh(DateTimeOffset now, long monotonicNow) => now >= ObservedTime && now < ValidUntil
        && monotonicNow >= ObservedMilliseconds && monotonicNow < DeadlineMilliseconds;
    /// <summary>
    /// Two proofs share a category only when both are ordinary and agree on position mode, margin
    /// mode and both native bindings; a null other gives false.
    /// </summary>
    public bool SameCategory(OrdinaryLimitOrderProof? other) => other is not null && Ordinary && other.Ordinary
        && PositionMode == other.PositionMode && NativePositionBinding == other.NativePositionBinding
        && MarginMode == other.MarginMode && NativeMarginBinding == other.NativeMarginBinding;
}

/// <summary>
/// One sighting of a native order, stamped with the context, instrument, generation, revision and
/// source it was observed under. Quantity and price may be unknown.
/// </summary>
public sealed class ObservedOrderAdoption
{
    public TradingContext Context { get; }
    public InstrumentKey Instrument { get; }
    public long Generation { get; }
    public long Revision { get; }
    public string Source { get; }
    public DateTimeOffset? SourceTime { get; }
    public DateTimeOffset ObservedTime { get; }
    public OrderEvidenceAuthority Authority { get; }
    public string NativeOrderId { get; }
    public string? NativeClientOrderId { get; }
    public string? NativeCreationToken { get; }
    public bool NativeIdIsLifetimeUnique { get; }
    public ObservedOrderKind Kind { get; }
    public ObservedOrderRole Role { get; }
    public PositionSide Side { get; }
    public decimal? Quantity { get; }
    public decimal? Price { get; }
    public decimal Filled { get; }
    public OrderLifecycle Lifecycle { get; }
    public bool FinalCumulativeQuantity { get; }
    public LimitExecutionPolicy? LimitExecutionPolicy { get; }
    public OrdinaryLimitOrderProof? OrdinaryLimitProof { get; }
    public ObservedOrderAdoption(TradingContext context, InstrumentKey instrument,
        long generation, long revision, string source, DateTimeOffset? sourceTime,
        DateTimeOffset observedTime, OrderEvidenceAuthority authority, string nativeOrderId,
        string? nativeClientOrderId, string? nativeCreationToken, bool nativeIdIsLifetimeUnique,
        ObservedOrderKind kind, ObservedOrderRole role, PositionSide side,
        decimal? quantity, decimal? price, decimal filled, OrderLifecycle lifecycle,
        bool finalCumulativeQuantity = false, LimitExecutionPolicy? limitExecutionPolicy = null,
        OrdinaryLimitOrderProof? ordinaryLimitProof = null)
    {
        // A null quantity or price passes, since `is <= 0` is false for null. `filled > quantity`
        // is also false when quantity is null, so any non-negative fill is accepted for an order
        // of unknown size, while quantity 2 with filled 3 throws. Unknown lifecycle is rejected
        // outright.
        if (!context.Accepts(instrument) || generation <= 0 || revision <= 0
            || !Enum.IsDefined(typeof(OrderEvidenceAuthority), authority)
            || !Enum.IsDefined(typeof(ObservedOrderKind), kind)
            || !Enum.IsDefined(typeof(ObservedOrderRole), role)
            || !Enum.IsDefined(typeof(PositionSide), side)
            || !Enum.IsDefined(typeof(OrderLifecycle), lifecycle)
            || lifecycle == OrderLifecycle.Pending
            || quantity is <= 0
            || price is <= 0
            || filled < 0
            || filled > quantity)
            throw new ArgumentException("Invalid authoritative positive order observation.");
        // A LIMIT execution policy, and likewise an ordinary proof below, may only accompany an
        // order observed as kind Limit.
        if (limitExecutionPolicy is not null
            && (!Enum.IsDefined(typeof(LimitExecutionPolicy), limitExecutionPolicy.Value)
                || kind != ObservedOrderKind.Limit))
            throw new ArgumentException("Invalid actual native LIMIT policy.");
        this.LimitExecutionPolicy = limitExecutionPolicy;
        if (ordinaryLimitProof is not null && kind != ObservedOrderKind.Limit)
            throw new ArgumentException("Ordinary proof needs actual LIMIT kind.");
        OrdinaryLimitProof = ordinaryLimitProof;
        Context = context; Instrument = instrument; Generation = generation; Revision = revision;
        Source = IdentityText.Required(source, nameof(source)); SourceTime = sourceTime;
        ObservedTime = observedTime; Authority = authority;
        NativeOrderId = IdentityText.Required(nativeOrderId, nameof(nativeOrderId));
        // Null or empty optional ids are stored as null; anything else, whitespace included, goes
        // through IdentityText.Required.
        NativeClientOrderId = string.IsNullOrEmpty(nativeClientOrderId)
            ? null
            : IdentityText.Required(nativeClientOrderId, nameof(nativeClientOrderId));
        NativeCreationToken = string.IsNullOrEmpty(nativeCreationToken)
            ? null
            : IdentityText.Required(nativeCreationToken, nameof(nativeCreationToken));
        NativeIdIsLifetimeUnique = nativeIdIsLifetimeUnique; Kind = kind; Role = role; Side = side;
        Quantity = quantity; Price = price; Filled = filled; Lifecycle = lifecycle;
        // A final cumulative quantity is accepted only on a cancelled order whose total quantity
        // is known. This check runs after other fields are set, but a throw still yields no
        // object.
        if (finalCumulativeQuantity && (lifecycle != OrderLifecycle.Cancelled || quantity is null))
            throw new ArgumentException("Final cancellation needs explicit total/cumulative quantity evidence.");
        FinalCumulativeQuantity = finalCumulativeQuantity;
    }
}

/// <summary>
/// Sightings from one snapshot, sharing context, generation, revision and source. Complete is
/// stored as given and defaults to false.
/// </summary>
public sealed class ObservedOrderInventory
{
    public TradingContext Context { get; }
    public long Generation { get; }
    public long Revision { get; }
    public string Source { get; }
    public bool Complete { get; }
    public IReadOnlyList<ObservedOrderAdoption> Orders { get; }
    public ObservedOrderInventory(TradingContext context, long generation,
        long revision, string source, IEnumerable<ObservedOrderAdoption> orders,
        bool complete = false)
    {
        if (!context.IsValid || generation <= 0 || revision <= 0 || orders is null)
            throw new ArgumentException("Invalid inventory scope.");
        Source = IdentityText.Required(source, nameof(source));
        var rows = new List<ObservedOrderAdoption>();
        // The input is enumerated once. Every row must match the inventory's context, generation,
        // revision and stored source. Rows are copied into a new list, so later changes to the
        // caller's collection do not reach Orders, and an empty input gives an empty inventory.
        foreach (var row in orders)
        {
            if (row is null || !row.Context.Equals(context) || row.Generation != generation
                || row.Revision != revision || row.Source != Source)
                throw new ArgumentException("Foreign inventory observation.");
            rows.Add(row);
        }
        Context = context; Generation = generation; Revision = revision; Complete = complete;
        Orders = new ReadOnlyCollection<ObservedOrderAdoption>(rows);
    }
}

/// <summary>
/// Management state of an adopted order: the key it is held under, its first sighting, and the
/// lifecycle, fill and current terms since then.
/// </summary>
public sealed class AdoptedOrderRecord
{
    public OrderKey Target { get; }
    public ObservedOrderAdoption Observation { get; }
    public OrderLifecycle Lifecycle { get; }
    public decimal Filled { get; }
    public decimal? CurrentQuantity { get; }
    public decimal? CurrentPrice { get; }
    public bool FinalCumulativeQuantity { get; }
    public AdoptedOrderRecord(OrderKey target, ObservedOrderAdoption observation,
        OrderLifecycle lifecycle, decimal filled, decimal? currentQuantity = null,
        decimal? currentPrice = null, bool? finalCumulativeQuantity = null)
    {
        // The key must share the observation's context and instrument. Fill may not drop below the
        // first sighting: with observed filled 1 and quantity 3, both 0.5 and 3.5 throw. A null
        // observed quantity skips the upper bound.
        if (observation is null || !target.IsValid || !target.Context.Equals(observation.Context)
            || !target.Instrument.Equals(observation.Instrument)
            || !Enum.IsDefined(typeof(OrderLifecycle), lifecycle)
            || lifecycle == OrderLifecycle.Pending || filled < observation.Filled
            || filled > observation.Quantity)
            throw new ArgumentException("Invalid adopted order record.");
        // Missing current terms fall back to the observed ones. The resolved terms are then
        // checked again, so a current quantity of 2 with filled 2.5 throws.
        CurrentQuantity = currentQuantity ?? observation.Quantity;
        CurrentPrice = currentPrice ?? observation.Price;
        if (CurrentQuantity is <= 0 || CurrentPrice is <= 0 || filled > CurrentQuantity)
            throw new ArgumentException("Invalid adopted current terms.");
        Target = target; Observation = observation; Lifecycle = lifecycle; Filled = filled;
        // When not given, the final flag carries over only while the record is still cancelled and
        // its fill has not moved. An observation final at 1.5 stays final for filled 1.5, but not
        // for filled 2.
        FinalCumulativeQuantity = finalCumulativeQuantity
            ?? (observation.FinalCumulativeQuantity && lifecycle == OrderLifecycle.Cancelled
                && filled == observation.Filled);
        // An explicit true must meet the same rule: cancelled, with a known quantity.
        if (FinalCumulativeQuantity && (lifecycle != OrderLifecycle.Cancelled || CurrentQuantity is null))
            throw new ArgumentException("Invalid final cancellation record.");
    }
}

/// <summary>
/// Outcome of an adoption attempt: a status and, when given, the order key involved. Neither is
/// checked.
/// </summary>
public sealed class AdoptionResult
{
    public AdoptionStatus Status { get; }
    public OrderKey? Target { get; }
    public AdoptionResult(AdoptionStatus status, OrderKey? target = null)
    { Status = status; Target = target; }
}

public static class ObservedOrderIdentity
{
    /// <summary>
    /// Compatibility runs from old to next. Everything the old sighting knew must be repeated,
    /// while what it left unknown (null ids, side None, role or kind Unknown) may be filled in.
    /// Lifetime uniqueness may be gained but not lost, so swapping the arguments can change the
    /// answer.
    /// </summary>
    public static bool Compatible(ObservedOrderAdoption old, ObservedOrderAdoption next)
        => old.Context.Equals(next.Context)
            && old.Instrument.Equals(next.Instrument)
            && old.NativeOrderId == next.NativeOrderId
            && (!old.NativeIdIsLifetimeUnique || next.NativeIdIsLifetimeUnique)
            && (old.NativeClientOrderId is null || next.NativeClientOrderId == old.NativeClientOrderId)
            && (old.NativeCreationToken is null || next.NativeCreationToken == old.NativeCreationToken)
            && (old.Side == PositionSide.Unknown || next.Side == old.Side)
            && (old.Role == ObservedOrderRole.Unknown || next.Role == old.Role)
            && (old.Kind == ObservedOrderKind.Other || next.Kind == old.Kind);
    /// <summary>
    /// Filled, Cancelled and Rejected count as terminal; every other state does not.
    /// </summary>
    public static bool Terminal(OrderLifecycle state)
        => state is OrderLifecycle.Filled or OrderLifecycle.Cancelled or OrderLifecycle.Rejected;
}
