/*
 * Holds validated, immutable facts about protective orders seen at the exchange and about
 * positions proven flat, and groups them into inventories and lookup scopes.
 * NativeProtectionIdentity pins an observation to a target, role, mode and native binding.
 * ProtectionObservation adds trigger, quantity and guarantee facts and decides whether the
 * exchange itself guarantees the reduction. AuthoritativeZeroPositionEvidence can only be built
 * from an explicit zero row or a complete, symbol-scoped empty snapshot.
 * CurrentPositionProtectionView merges a managed view with an observation, preferring the
 * observation's facts.
 */
using System;
using System.Collections.Generic;

namespace Lynx.Trading.Contracts;

/// <summary>
/// Equality depends on coverage. Whole-position identities compare only target, role, mode,
/// coverage and binding. Fixed-quantity identities also compare order id, creation token and the
/// lifetime-unique flag.
/// </summary>
public sealed class NativeProtectionIdentity : IEquatable<NativeProtectionIdentity>
{
    public PositionKey Target { get; }
    public PositionProtectionRole Role { get; }
    public TradingPositionMode PositionMode { get; }
    public PositionProtectionCoverage Coverage { get; }
    public string NativePositionBinding { get; }
    public string NativeOrderId { get; }
    public string NativeCreationToken { get; }
    public bool NativeIdIsLifetimeUnique { get; }

    public NativeProtectionIdentity(
        PositionKey target,
        PositionProtectionRole role,
        TradingPositionMode mode,
        PositionProtectionCoverage coverage,
        string nativePositionBinding,
        string nativeOrderId = null,
        string nativeCreationToken = null,
        bool nativeIdIsLifetimeUnique = false)
    {
        // Fixed-quantity coverage needs an order id plus either a creation token or
        // nativeIdIsLifetimeUnique. For example, an order id with a blank token and the flag false
        // throws. Whole-position coverage needs only the binding, and Unknown mode is always
        // refused.
        if (!target.IsValid ||
            !Enum.IsDefined(typeof(PositionProtectionRole), role) ||
            !Enum.IsDefined(typeof(TradingPositionMode), mode) || mode == TradingPositionMode.Unknown ||
            !Enum.IsDefined(typeof(PositionProtectionCoverage), coverage) ||
            string.IsNullOrWhiteSpace(nativePositionBinding) ||
            (coverage == PositionProtectionCoverage.FixedQuantity &&
             (string.IsNullOrWhiteSpace(nativeOrderId) ||
              (string.IsNullOrWhiteSpace(nativeCreationToken) && !nativeIdIsLifetimeUnique))))
            throw new ArgumentException("Unproven native protection identity.");
        Target = target; Role = role; PositionMode = mode; Coverage = coverage;
        NativePositionBinding = nativePositionBinding;
        // Blank or whitespace ids and tokens are stored as null, so Equals treats an omitted value
        // and a whitespace one alike.
        NativeOrderId = string.IsNullOrWhiteSpace(nativeOrderId) ? null : nativeOrderId;
        NativeCreationToken = string.IsNullOrWhiteSpace(nativeCreationToken) ? null : nativeCreationToken;
        NativeIdIsLifetimeUnique = nativeIdIsLifetimeUnique;
    }

    /// <summary>
    /// Strings are compared with ==, which is ordinal and case-sensitive. For whole-position
    /// coverage, two identities with different order ids still compare equal.
    /// </summary>
    public bool Equals(NativeProtectionIdentity other) => other is not null &&
        Target.Equals(other.Target) && Role == other.Role && PositionMode == other.PositionMode &&
        Coverage == other.Coverage && NativePositionBinding == other.NativePositionBinding &&
        (Coverage == PositionProtectionCoverage.NativeWholePosition ||
         (NativeOrderId == other.NativeOrderId && NativeCreationToken == other.NativeCreationToken &&
          NativeIdIsLifetimeUnique == other.NativeIdIsLifetimeUnique));
    public override bool Equals(object obj) => Equals(obj as NativeProtectionIdentity);
    /// <summary>
    /// Equal identities always hash alike: ids are left out for whole-position coverage, and the
    /// lifetime-unique flag is never hashed. The constructor guarantees a non-blank binding, so
    /// NativePositionBinding.GetHashCode cannot meet null.
    /// </summary>
    public override int GetHashCode() => Target.GetHashCode() ^ Role.GetHashCode() ^
        PositionMode.GetHashCode() ^ Coverage.GetHashCode() ^ NativePositionBinding.GetHashCode() ^
        (Coverage == PositionProtectionCoverage.NativeWholePosition ? 0 :
         (NativeOrderId ?? "").GetHashCode() ^ (NativeCreationToken ?? "").GetHashCode());
}

/// <summary>
/// One passive observation of a protective order. Its validated constructor is the only way in, and
/// every property is read-only afterwards.
/// </summary>
public sealed class ProtectionObservation
{
    public NativeProtectionIdentity Identity { get; }
    public ProtectionNativeKind Kind { get; }
    public ProtectionObservationOrigin Origin { get; }
    public string AttachedParentNativeId { get; }
    public long Generation { get; }
    public long Revision { get; }
    public long PositionRevision { get; }
    public long DeadlineMilliseconds { get; }
    public string Source { get; }
    public DateTimeOffset? SourceTime { get; }
    public DateTimeOffset ObservedAt { get; }
    public OrderEvidenceAuthority Authority { get; }
    public decimal CoverageQuantity { get; }
    public decimal Filled { get; }
    public decimal? Trigger { get; }
    public ProtectionTriggerBasis? Basis { get; }
    public ReductionGuarantee Guarantee { get; }
    public PositionSide TransactionSide { get; }
    public bool? ReduceOnly { get; }
    public bool NativeLegManaged { get; }
    public bool Removed { get; }

    public ProtectionObservation(
        NativeProtectionIdentity identity, ProtectionNativeKind kind,
        ProtectionObservationOrigin origin, long generation, long revision,
        long positionRevision, long deadlineMilliseconds, string source,
        DateTimeOffset? sourceTime, DateTimeOffset observedAt,
        OrderEvidenceAuthority authority, decimal coverageQuantity,
        decimal filled, decimal? trigger, ProtectionTriggerBasis? basis,
        ReductionGuarantee guarantee, PositionSide transactionSide,
        bool? reduceOnly, bool nativeLegManaged, bool removed = false,
        string attachedParentNativeId = null)
    {
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        // A live observation needs a trigger basis and a trigger above zero. A removed one must
        // carry no trigger and zero coverage quantity. Generation, revision, position revision and
        // deadline must all be positive, the source must be non-blank, and the Attached origin
        // needs a parent native id.
        if (!Enum.IsDefined(typeof(ProtectionNativeKind), kind) ||
            !Enum.IsDefined(typeof(ProtectionObservationOrigin), origin) ||
            !Enum.IsDefined(typeof(OrderEvidenceAuthority), authority) ||
            (basis.HasValue && !Enum.IsDefined(typeof(ProtectionTriggerBasis), basis.Value)) ||
             (!removed && !basis.HasValue) ||
            !Enum.IsDefined(typeof(ReductionGuarantee), guarantee) ||
            !Enum.IsDefined(typeof(PositionSide), transactionSide) ||
            generation <= 0 || revision <= 0 || positionRevision <= 0 ||
            deadlineMilliseconds <= 0 || string.IsNullOrWhiteSpace(source) ||
            coverageQuantity < 0m || filled < 0m ||
            (removed ? trigger.HasValue || coverageQuantity != 0m : !trigger.HasValue || trigger <= 0m) ||
            (origin == ProtectionObservationOrigin.Attached &&
             string.IsNullOrWhiteSpace(attachedParentNativeId)))
            throw new ArgumentException("Invalid passive protection facts.");
        Kind = kind; Origin = origin; AttachedParentNativeId = attachedParentNativeId; Generation = generation;
        Revision = revision; PositionRevision = positionRevision;
        DeadlineMilliseconds = deadlineMilliseconds; Source = source;
        SourceTime = sourceTime; ObservedAt = observedAt;
        Authority = authority; CoverageQuantity = coverageQuantity;
        Filled = filled; Trigger = trigger; Basis = basis;
        Guarantee = guarantee; TransactionSide = transactionSide;
        ReduceOnly = reduceOnly; NativeLegManaged = nativeLegManaged; Removed = removed;
    }

    /// <summary>
    /// Whole-position coverage qualifies only for a NativeManagedMarket kind, or a removed
    /// NativePositionSlot, with the NativeLegClose guarantee and a managed native leg.
    /// Fixed-quantity coverage qualifies only for a reduce-only conditional order bound to "BOTH"
    /// in one-way mode, on the side opposite the target.
    /// </summary>
    public bool HasNativeGuarantee
    {
        get
        {
            if (Identity.Coverage == PositionProtectionCoverage.NativeWholePosition)
            {
                if (Kind == ProtectionNativeKind.NativeManagedMarket ||
                    (Removed && Kind == ProtectionNativeKind.NativePositionSlot))
                    return Guarantee == ReductionGuarantee.NativeLegClose && NativeLegManaged;
                return false;
            }
            if (Kind != ProtectionNativeKind.ConditionalMarket) return false;
            if (Guarantee != ReductionGuarantee.NativeReduceOnly ||
                Identity.PositionMode != TradingPositionMode.OneWay ||
                Identity.NativePositionBinding != "BOTH" || ReduceOnly != true) return false;
            // Closing a Long target needs a Short transaction, and a Short target needs Long. A
            // conditional order on the same side as the position fails here.
            return TransactionSide == (Identity.Target.Side == PositionSide.Long
                ? PositionSide.Short : PositionSide.Long);
        }
    }
}

/// <summary>
/// Proof that a position holds zero quantity. NativeQuantity is fixed at zero, and the public
/// constructor refuses any non-zero quantity or a missing explicit-zero flag.
/// </summary>
public sealed class AuthoritativeZeroPositionEvidence
{
    public PositionKey Target { get; }
    public TradingPositionMode PositionMode { get; }
    public long Generation { get; }
    public long PositionRevision { get; }
    public long DeadlineMilliseconds { get; }
    public string NativePositionBinding { get; }
    public string Source { get; }
    public OrderEvidenceAuthority Authority { get; }
    public DateTimeOffset ObservedAt { get; }
    public decimal NativeQuantity => 0m;
    /// <summary>
    /// The setters are private, so only this class can change these after construction. The factory
    /// uses that in its object initializer to relabel the proof.
    /// </summary>
    public ZeroPositionProofKind ProofKind { get; private set; }
    public string RequestSymbol { get; private set; }

    public AuthoritativeZeroPositionEvidence(
        PositionKey target, TradingPositionMode mode, long generation,
        long positionRevision, long deadlineMilliseconds,
        string nativePositionBinding, string source,
        OrderEvidenceAuthority authority, DateTimeOffset observedAt,
        decimal nativeQuantity, bool explicitNativeZero)
    {
        if (!target.IsValid || mode == TradingPositionMode.Unknown ||
            !Enum.IsDefined(typeof(TradingPositionMode), mode) || generation <= 0 ||
            positionRevision <= 0 || deadlineMilliseconds <= 0 ||
            string.IsNullOrWhiteSpace(nativePositionBinding) || string.IsNullOrWhiteSpace(source) ||
            !Enum.IsDefined(typeof(OrderEvidenceAuthority), authority) || nativeQuantity != 0m || !explicitNativeZero)
            throw new ArgumentException("Explicit native zero required.");
        Target = target; PositionMode = mode; Generation = generation;
        PositionRevision = positionRevision; DeadlineMilliseconds = deadlineMilliseconds;
        NativePositionBinding = nativePositionBinding; Source = source;
        Authority = authority; ObservedAt = observedAt;
        // The public constructor always records an explicit zero row and leaves RequestSymbol
        // null. Only the snapshot factory sets a different proof kind and a symbol.
        ProofKind = ZeroPositionProofKind.ExplicitZeroNativeRow;
    }
    /// <summary>
    /// Zero is inferred from an empty snapshot only when the response was authenticated, fully
    /// parsed and free of foreign rows, and reported no open positions. The request symbol must
    /// equal the target instrument's symbol, the mode must be one-way and the binding must be
    /// "BOTH". Authority is always AuthoritativeQuery.
    /// </summary>
    public static AuthoritativeZeroPositionEvidence FromCompleteScopedOpenPositionSnapshot(
        PositionKey target, TradingPositionMode mode, long generation, long positionRevision,
        long deadlineMilliseconds, string nativePositionBinding, string source,
        DateTimeOffset observedAt, string requestSymbol,
        bool authenticatedSuccessfulResponse, bool fullyParsed, bool noForeignRows,
        int nativeOpenPositionCount)
    {
        if (!authenticatedSuccessfulResponse || !fullyParsed || !noForeignRows || nativeOpenPositionCount != 0 ||
            requestSymbol != target.Instrument.Symbol || mode != TradingPositionMode.OneWay ||
            nativePositionBinding != "BOTH")
            throw new ArgumentException("Incomplete/unscoped open-position snapshot cannot prove zero.");
        // The constructor still runs its own checks, so a bad generation, revision, deadline or
        // source throws even after the snapshot checks pass.
        return new AuthoritativeZeroPositionEvidence(target, mode, generation, positionRevision,
            deadlineMilliseconds, nativePositionBinding, source, OrderEvidenceAuthority.AuthoritativeQuery,
            observedAt, 0m, true) { ProofKind = ZeroPositionProofKind.CompleteScopedOpenPositionSnapshot,
            RequestSymbol = requestSymbol };
    }
}

/// <summary>
/// Context and generation must be valid and positive, and observations non-null. Null zero
/// positions become an empty list.
/// </summary>
public sealed class ProtectionObservationInventory
{
    public TradingContext Context { get; }
    public long Generation { get; }
    public IReadOnlyList<ProtectionObservation> Observations { get; }
    public IReadOnlyList<AuthoritativeZeroPositionEvidence> ZeroPositions { get; }
    public ProtectionObservationInventory(TradingContext context, long generation,
        IEnumerable<ProtectionObservation> observations,
        IEnumerable<AuthoritativeZeroPositionEvidence> zeroPositions = null)
    {
        if (!context.IsValid || generation <= 0 || observations == null)
            throw new ArgumentException("Invalid protection inventory.");
        Context = context; Generation = generation;
        // Both sequences are copied into new read-only lists, so later changes to the caller's
        // collections do not show here.
        Observations = new List<ProtectionObservation>(observations).AsReadOnly();
        ZeroPositions = new List<AuthoritativeZeroPositionEvidence>(
            zeroPositions ?? Array.Empty<AuthoritativeZeroPositionEvidence>()).AsReadOnly();
    }
}

/// <summary>
/// Unlike observations, this scope accepts zero for position revision and deadline; those are the
/// defaults. Only negative values are refused.
/// </summary>
public sealed class PositionProtectionDiscoveryScope
{
    public PositionKey Target { get; }
    public TradingPositionMode PositionMode { get; }
    public long Generation { get; }
    public PositionProtectionRole? Role { get; }
    public NativeProtectionIdentity ExactIdentity { get; }
    public long PositionRevision { get; }
    public long PositionDeadlineMilliseconds { get; }
    public PositionProtectionDiscoveryScope(PositionKey target, TradingPositionMode mode, long generation,
        PositionProtectionRole? role = null, NativeProtectionIdentity exactIdentity = null,
        long positionRevision = 0, long positionDeadlineMilliseconds = 0)
    {
        // An exact identity must belong to the same target and mode, and to the same role when a
        // role is given; otherwise the scope counts as foreign and throws.
        if (!target.IsValid || mode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(TradingPositionMode), mode) ||
            generation <= 0 || positionRevision < 0 || positionDeadlineMilliseconds < 0 ||
            (role.HasValue && !Enum.IsDefined(typeof(PositionProtectionRole), role.Value)) ||
            (exactIdentity != null && (!exactIdentity.Target.Equals(target) ||
             exactIdentity.PositionMode != mode ||
             (role.HasValue && exactIdentity.Role != role.Value))))
            throw new ArgumentException("Foreign discovery scope.");
        Target = target; PositionMode = mode; Generation = generation; Role = role; ExactIdentity = exactIdentity;
        PositionRevision = positionRevision; PositionDeadlineMilliseconds = positionDeadlineMilliseconds;
    }
}

/// <summary>
/// Merged view of one role on one position. The flags are stored as given and are not checked
/// against the managed view or the observation.
/// </summary>
public sealed class CurrentPositionProtectionView
{
    public PositionKey Target { get; }
    public PositionProtectionRole Role { get; }
    public PositionProtectionView Managed { get; }
    public ProtectionObservation Observation { get; }
    /// <summary>
    /// Prefers the observed identity and falls back to the identity on the managed intent's
    /// observed protection.
    /// </summary>
    public NativeProtectionIdentity Identity => Observation?.Identity ?? Managed?.Intent.ObservedProtection?.Identity;
    public PositionProtectionIntent Intent => Managed?.Intent;
    public DispatchReceipt Receipt => Managed?.Receipt;
    public bool IdentityVerified { get; }
    public bool Conflict { get; }
    public bool ConfirmedProtected { get; }
    /// <summary>
    /// == binds tighter than ??, so an observation's Removed flag wins whenever one exists. Without
    /// an observation, only a Removed managed status yields true, and a missing managed view yields
    /// false.
    /// </summary>
    public bool Removed => Observation?.Removed ?? Managed?.Status == PositionProtectionStatus.Removed;
    public bool FlatCleanupReady { get; }
    /// <summary>
    /// Falls back to managed evidence whenever the observed trigger is null, which includes removed
    /// observations.
    /// </summary>
    public decimal? Trigger => Observation?.Trigger ?? Managed?.Evidence?.Trigger;
    /// <summary>
    /// Unlike Trigger, any observation decides Basis, even with a null basis. Managed evidence is
    /// used only when there is no observation.
    /// </summary>
    public ProtectionTriggerBasis? Basis => Observation != null ? Observation.Basis : Managed?.Evidence?.Basis;
    public CurrentPositionProtectionView(PositionKey target, PositionProtectionRole role,
        PositionProtectionView managed, ProtectionObservation observation,
        bool identityVerified, bool conflict, bool confirmedProtected, bool flatCleanupReady)
    {
        Target = target; Role = role; Managed = managed; Observation = observation;
        IdentityVerified = identityVerified; Conflict = conflict;
        ConfirmedProtected = confirmedProtected; FlatCleanupReady = flatCleanupReady;
    }
}
