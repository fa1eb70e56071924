/*
 * Defines the dispatchable command and the position facts it relies on. ExecutionCommand checks
 * identity, values and per-primitive rules in its constructor, so every instance already satisfies
 * them. Entries target themselves, cancels use a separate command key, closes carry a
 * PositionReduction on the opposite side, and amendments carry a LimitAmendment.
 * ExecutionPositionSnapshot copies positions and coverage for one context into read-only,
 * validated collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lynx.Trading.Contracts;

/// <summary>
/// Typed native primitive. No raw equity notional, stop, strategy state, or API
/// payload belongs here; native codecs serialize from these typed truths only.
/// </summary>
public sealed class ExecutionCommand
{
    public OrderKey Id { get; }
    public OrderKey Target { get; }
    /// <summary>
    /// Must be positive. Closes require it to equal the reduction's generation, and external
    /// amendments require it to equal the observed order's generation.
    /// </summary>
    public long Generation { get; }
    public ExecutionPrimitive Primitive { get; }
    public PositionSide Side { get; }
    /// <summary>
    /// Only Cancel and AmendLimit may carry a role; any other primitive given one throws.
    /// </summary>
    public ObservedOrderRole? ExpectedObservedRole { get; }
    /// <summary>Positive future order quantity; never total exposure or account basis.</summary>
    public decimal Quantity { get; }
    /// <summary>
    /// Reference price only. Risk validation may scale this to account currency,
    /// but must never reinterpret it as a fill reservation or native quantity.
    /// </summary>
    public decimal Price { get; }
    public decimal RiskReferencePrice => Price;
    /// <summary>
    /// Any primitive other than Entry, CloseLimit or AmendLimit yields null. For example, a
    /// CloseLimit at 25 gives 25, while a CloseMarket at 25 gives null.
    /// </summary>
    public decimal? LimitPrice => Primitive is ExecutionPrimitive.Limit or ExecutionPrimitive.CloseLimit or
        ExecutionPrimitive.AmendLimit ? Price : null;
    /// <summary>
    /// AmendLimit and Cancel count as neither entry nor reducing, so IsOrder is false for them.
    /// </summary>
    public bool IsEntry => Primitive is ExecutionPrimitive.Limit or ExecutionPrimitive.Market;
    public bool IsReducing => Primitive is ExecutionPrimitive.CloseMarket or ExecutionPrimitive.CloseLimit;
    public bool IsOrder => IsEntry || IsReducing;
    public PositionReduction Reduction { get; }
    public LimitAmendment Amend { get; }
    public LimitExecutionPolicy LimitExecutionPolicy { get; }
    public DateTimeOffset ExpiresAt { get; }
    public long EvidenceRevision { get; }
    public long DeadlineMilliseconds { get; }
    public ProtectionAttachment Protection { get; }
    public PreparationBasis Basis { get; }

    public ExecutionCommand(
        OrderKey id,
        OrderKey target,
        long generation,
        ExecutionPrimitive primitive,
        PositionSide side,
        decimal quantity,
        decimal price,
        DateTimeOffset expiresAt,
        long evidenceRevision = 0,
        long deadlineMilliseconds = 0,
        ProtectionAttachment protection = null,
        PreparationBasis basis = null,
        PositionReduction reduction = null,
        ObservedOrderRole? expectedObservedRole = null,
        LimitAmendment amend = null,
        LimitExecutionPolicy limitExecutionPolicy = LimitExecutionPolicy.Gtc)
    {
        // Whether id must equal target is decided per primitive below; here both keys only need to
        // be valid and share scope.
        if (!id.IsValid || !target.IsValid || !id.Context.Equals(target.Context) ||
            !id.Instrument.Equals(target.Instrument) || generation <= 0)
        {
            throw new ArgumentException("Invalid scoped command identity.");
        }
        // PostOnly is accepted only on Entry and AmendLimit.
        if (!Enum.IsDefined(typeof(LimitExecutionPolicy), limitExecutionPolicy) ||
            (limitExecutionPolicy == LimitExecutionPolicy.PostOnly &&
             primitive != ExecutionPrimitive.Limit && primitive != ExecutionPrimitive.AmendLimit))
        {
            throw new ArgumentException("Post-only is an explicit LIMIT entry/amend policy.");
        }
        LimitExecutionPolicy = limitExecutionPolicy;
        // Zero quantity and price pass this check. Only entries and closes demand positive values
        // below, so a Cancel may carry 0 for both.
        if (!Enum.IsDefined(typeof(ExecutionPrimitive), primitive) ||
            !Enum.IsDefined(typeof(PositionSide), side) || quantity < 0m || price < 0m || evidenceRevision < 0)
        {
            throw new ArgumentException("Invalid command values.");
        }
        if (primitive == ExecutionPrimitive.ObservedOrder)
        {
            throw new ArgumentException("Observed order metadata cannot be dispatched as a command.");
        }
        if (primitive is ExecutionPrimitive.Limit or ExecutionPrimitive.Market)
        {
            if (!id.Equals(target) || quantity <= 0m || price <= 0m || side == PositionSide.Unknown)
            {
                throw new ArgumentException(
                    "Entry requires an entry target and positive decimal quantity/reference price.");
            }
        }
        if (primitive == ExecutionPrimitive.Cancel && id.Equals(target))
        {
            throw new ArgumentException("Cancel needs a distinct command ID.");
        }
        // A close must target itself and keep the reduction's context, instrument and generation.
        // It must trade opposite a Long position, or Long for any other side. Its quantity can be
        // at most the observed quantity, and it may not carry protection or a basis. For example,
        // a Long position observed at 3 accepts a Short close of 3 but not one of 3.5.
        bool reducing = primitive is ExecutionPrimitive.CloseMarket or ExecutionPrimitive.CloseLimit;
        if (reducing)
        {
            if (reduction == null || !id.Equals(target) || !reduction.Target.Context.Equals(id.Context) ||
                !reduction.Target.Instrument.Equals(id.Instrument) ||
                reduction.Generation != generation ||
                side != (reduction.Target.Side == PositionSide.Long ?
                         PositionSide.Short : PositionSide.Long) ||
                quantity <= 0m || quantity > reduction.ObservedQuantity ||
                price <= 0m || protection != null || basis != null)
            {
                throw new ArgumentException(
                    "Close requires explicit reducing position scope and opposite transaction direction.");
            }
        }
        if (!reducing && reduction != null)
        {
            throw new ArgumentException("Reduction metadata belongs only to close commands.");
        }
        Id = id;
        Target = target;
        Generation = generation;
        Primitive = primitive;
        Side = side;
        // The id and target must be the amendment's Id and OriginalTarget. Quantity and price must
        // equal its desired values, and a basis is required.
        if (primitive == ExecutionPrimitive.AmendLimit)
        {
            if (amend == null || !id.Equals(amend.Id) || !target.Equals(amend.OriginalTarget) ||
                quantity != amend.DesiredTotalQuantity || price != amend.DesiredPrice ||
                side == PositionSide.Unknown || basis == null)
            {
                throw new ArgumentException("Amend requires a captured native limit target and local basis.");
            }
        }
        // On a non-amend command, an amendment is allowed only as the replacement Entry of a
        // CancelReplace or NativeEntryReplace route. It must use ReplacementOrderId and
        // DesiredPrice, sized at most the unfilled remainder. For example, a desired total of 10
        // with 4 captured filled allows up to 6.
        if (amend != null && primitive != ExecutionPrimitive.AmendLimit &&
            (primitive != ExecutionPrimitive.Limit || !id.Equals(amend.ReplacementOrderId) ||
             amend.Route is not AmendRoute.CancelReplace and not AmendRoute.NativeEntryReplace ||
             price != amend.DesiredPrice ||
             quantity > amend.DesiredTotalQuantity - amend.CapturedFilled))
        {
            throw new ArgumentException("Invalid composed replacement provenance.");
        }
        // For an externally observed original, generation, side and policy must match the
        // observation, which must be an ordinary limit entry with a creation token. A null
        // ordinary-limit proof fails before its fields are read. Expiry and deadline may not
        // exceed the proof's limits.
        if (amend?.OriginalObservation != null &&
            amend.Origin == ExecutionOrderOrigin.ExternalObserved &&
            (amend.OriginalObservation.Generation != generation ||
             amend.OriginalObservation.Side != side ||
             amend.OriginalObservation.Kind != ObservedOrderKind.Limit ||
             amend.OriginalObservation.Role != ObservedOrderRole.Entry ||
             amend.OriginalObservation.NativeCreationToken == null ||
             amend.OriginalObservation.OrdinaryLimitProof?.Ordinary != true ||
             amend.OriginalObservation.LimitExecutionPolicy != limitExecutionPolicy ||
             expiresAt > amend.OriginalObservation.OrdinaryLimitProof.ValidUntil ||
             deadlineMilliseconds > amend.OriginalObservation.OrdinaryLimitProof.DeadlineMilliseconds))
        {
            throw new ArgumentException("Invalid immutable external ordinary amendment capture.");
        }
        // && binds tighter than ||, so this throws for a role on a primitive other than Cancel or
        // AmendLimit, or for an undefined role value.
        if (expectedObservedRole is not null && primitive != ExecutionPrimitive.Cancel &&
            primitive != ExecutionPrimitive.AmendLimit ||
            expectedObservedRole is not null && !Enum.IsDefined(typeof(ObservedOrderRole), expectedObservedRole.Value))
        {
            throw new ArgumentException("Observed role is only valid for cancellation/amendment.");
        }
        ExpectedObservedRole = expectedObservedRole;
        if (deadlineMilliseconds < 0)
        {
            throw new ArgumentException("Invalid monotonic deadline.");
        }
        Quantity = quantity;
        Price = price;
        ExpiresAt = expiresAt;
        EvidenceRevision = evidenceRevision;
        DeadlineMilliseconds = deadlineMilliseconds;
        Protection = protection;
        Basis = basis;
        Reduction = reduction;
        Amend = amend;
    }
}

/// <summary>
/// The observed position a close is checked against. The key must be valid, and generation,
/// revision, observed quantity, step and tick must be positive. The deadline must be non-negative
/// and the mode one-way or hedge. The fraction must lie in (0, 1], so 1 is accepted and 0 or 1.01
/// throws.
/// </summary>
public sealed class PositionReduction
{
    public PositionKey Target { get; }
    public long Generation { get; }
    public decimal ObservedQuantity { get; }
    public long ObservationRevision { get; }
    public long ObservationDeadlineMilliseconds { get; }
    public TradingPositionMode PositionMode { get; }
    public decimal RequestedFraction { get; }
    public decimal QuantityStep { get; }
    public decimal PriceTick { get; }

    public PositionReduction(
        PositionKey target,
        long generation,
        decimal observedQuantity,
        long observationRevision,
        long observationDeadlineMilliseconds,
        TradingPositionMode positionMode,
        decimal requestedFraction,
        decimal quantityStep,
        decimal priceTick)
    {
        if (!target.IsValid || generation <= 0 || observedQuantity <= 0m || observationRevision <= 0 ||
            observationDeadlineMilliseconds < 0 || positionMode is not TradingPositionMode.OneWay and
            not TradingPositionMode.Hedge || requestedFraction <= 0m ||
            requestedFraction > 1m || quantityStep <= 0m || priceTick <= 0m)
        {
            throw new ArgumentException("Invalid reduction target evidence.");
        }
        Target = target;
        Generation = generation;
        ObservedQuantity = observedQuantity;
        ObservationRevision = observationRevision;
        ObservationDeadlineMilliseconds = observationDeadlineMilliseconds;
        PositionMode = positionMode;
        RequestedFraction = requestedFraction;
        QuantityStep = quantityStep;
        PriceTick = priceTick;
    }
}

/// <summary>
/// Read-only position view for one trading context. Inputs are copied into new collections, so
/// later changes to the caller's sequences do not show here.
/// </summary>
public sealed class ExecutionPositionSnapshot
{
    public TradingContext Context { get; }
    public long Generation { get; }
    public long Revision { get; }
    public long DeadlineMilliseconds { get; }
    public TradingPositionMode PositionMode { get; }
    public bool Complete { get; }
    public IReadOnlyDictionary<PositionKey, decimal> Positions { get; }
    public IReadOnlyList<OrderKey> CoveredCloseOrders { get; }
    public IReadOnlyList<InstrumentKey> CompleteInstruments { get; }

    public ExecutionPositionSnapshot(
        TradingContext context,
        long generation,
        long revision,
        long deadlineMilliseconds,
        TradingPositionMode positionMode,
        IEnumerable<KeyValuePair<PositionKey, decimal>> positions,
        bool complete = false,
        IEnumerable<OrderKey> coveredCloseOrders = null,
        IEnumerable<InstrumentKey> completeInstruments = null)
    {
        if (!context.IsValid || generation <= 0 || revision <= 0 || deadlineMilliseconds < 0 ||
            positions == null || positionMode is not TradingPositionMode.OneWay and
            not TradingPositionMode.Hedge)
        {
            throw new ArgumentException("Invalid position snapshot scope.");
        }
        // In one-way mode each instrument may hold only one positive leg, and zero legs are not
        // counted. A zero Long plus a positive Short on one instrument passes; two positive legs
        // throw.
        var values = new Dictionary<PositionKey, decimal>();
        var oneWayInstruments = new HashSet<InstrumentKey>();
        foreach (var kv in positions)
        {
            // A duplicate key throws instead of overwriting; a negative quantity or a key from
            // another context also throws.
            if (!kv.Key.IsValid || !kv.Key.Context.Equals(context) || kv.Value < 0m ||
                values.ContainsKey(kv.Key) ||
                (positionMode == TradingPositionMode.OneWay && kv.Value > 0m &&
                 !oneWayInstruments.Add(kv.Key.Instrument)))
            {
                throw new ArgumentException("Invalid or contradictory position leg.");
            }
            values.Add(kv.Key, kv.Value);
        }
        // Exact command-fact coverage; instrument scope alone is not coverage.
        var covered = new List<OrderKey>();
        if (coveredCloseOrders != null)
        {
            foreach (var id in coveredCloseOrders)
            {
                // Only the context is checked here; duplicates and input order are kept.
                if (!id.IsValid || !id.Context.Equals(context))
                {
                    throw new ArgumentException("Foreign close coverage.");
                }
                covered.Add(id);
            }
        }
        Context = context;
        Generation = generation;
        Revision = revision;
        DeadlineMilliseconds = deadlineMilliseconds;
        PositionMode = positionMode;
        Complete = complete;
        Positions = new ReadOnlyDictionary<PositionKey, decimal>(values);
        CoveredCloseOrders = new ReadOnlyCollection<OrderKey>(covered);
        var instruments = new List<InstrumentKey>();
        if (completeInstruments != null)
        {
            foreach (var i in completeInstruments)
            {
                // Instruments must pass context.Accepts, and duplicates are dropped, keeping the
                // first-seen order.
                if (!context.Accepts(i)) throw new ArgumentException("Foreign complete instrument scope.");
                if (!instruments.Contains(i)) instruments.Add(i);
            }
        }
        CompleteInstruments = new ReadOnlyCollection<InstrumentKey>(instruments);
    }
}
