/*
 * Records what a venue reported about one protective order and decides whether that report
 * acknowledges a given PositionProtectionIntent. Evidence is checked on construction. Matches then
 * compares identity, guarantee, trigger, quantity and timing against the intent, returning false
 * at the first mismatch.
 */
using System;

namespace Lynx.Trading.Contracts
{
    public sealed class PositionProtectionEvidence
    {
        /// <summary>
        /// Removed evidence must have no trigger and zero coverage, and it may lack a native id.
        /// Live evidence needs a native id and a positive trigger and coverage.
        /// FinalCumulativeQuantity is allowed only on removed evidence, and the filled quantity may
        /// not be negative.
        /// </summary>
        public PositionProtectionEvidence(OrderKey commandId, PositionKey target, long generation, long positionRevision, PositionProtectionRole role, TradingPositionMode positionMode, string nativeId, decimal coverageQuantity, decimal? trigger, ProtectionTriggerBasis basis, ReductionGuarantee guarantee, bool removed, OrderEvidenceAuthority authority, DateTimeOffset? sourceTime, DateTimeOffset observedAt, PositionProtectionCoverage coverage = PositionProtectionCoverage.FixedQuantity, PositionSide transactionSide = PositionSide.Unknown, bool? reduceOnly = null, bool nativeLegManaged = false, decimal filled = 0m, bool finalCumulativeQuantity = false, bool explicitSlotCleared = false, string nativePositionBinding = null)
        { if (!commandId.IsValid || !target.IsValid || !commandId.Context.Equals(target.Context) || !commandId.Instrument.Equals(target.Instrument) || generation <= 0 || positionRevision <= 0 || (String.IsNullOrWhiteSpace(nativeId) && !removed) || coverageQuantity < 0 || filled < 0 || (finalCumulativeQuantity && !removed) || ((removed ? trigger.HasValue || coverageQuantity != 0 : !trigger.HasValue || trigger.Value <= 0 || coverageQuantity <= 0)) || !Enum.IsDefined(typeof(PositionProtectionRole), role) || !Enum.IsDefined(typeof(TradingPositionMode), positionMode) || positionMode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(ProtectionTriggerBasis), basis) || !Enum.IsDefined(typeof(ReductionGuarantee), guarantee) || !Enum.IsDefined(typeof(OrderEvidenceAuthority), authority)) throw new ArgumentException("Invalid native protection evidence.");
            CommandId = commandId; Target = target; Generation = generation; PositionRevision = positionRevision; Role = role; PositionMode = positionMode; NativeId = nativeId; CoverageQuantity = coverageQuantity; Trigger = trigger; Basis = basis; Guarantee = guarantee; Removed = removed; Authority = authority; SourceTime = sourceTime; ObservedAt = observedAt; Coverage = coverage; TransactionSide = transactionSide; ReduceOnly = reduceOnly; NativeLegManaged = nativeLegManaged; Filled = filled; FinalCumulativeQuantity = finalCumulativeQuantity; ExplicitSlotCleared = explicitSlotCleared; NativePositionBinding = nativePositionBinding;
            // Coverage and transaction side are checked after assignment; a failure still throws,
            // so the instance is never returned.
            if (!Enum.IsDefined(typeof(PositionProtectionCoverage), coverage) || !Enum.IsDefined(typeof(PositionSide), transactionSide)) throw new ArgumentException("Invalid protection evidence metadata.");
        }
        public OrderKey CommandId { get; }
        public PositionKey Target { get; }
        public long Generation { get; }
        public long PositionRevision { get; }
        public PositionProtectionRole Role { get; }
        public TradingPositionMode PositionMode { get; }
        public string NativeId { get; }
        public decimal CoverageQuantity { get; }
        public decimal? Trigger { get; }
        public ProtectionTriggerBasis Basis { get; }
        public ReductionGuarantee Guarantee { get; }
        public bool Removed { get; }
        public OrderEvidenceAuthority Authority { get; }
        public DateTimeOffset? SourceTime { get; }
        public DateTimeOffset ObservedAt { get; }
        public PositionProtectionCoverage Coverage { get; }
        public PositionSide TransactionSide { get; }
        public bool? ReduceOnly { get; }
        public bool NativeLegManaged { get; }
        /// <summary>Cumulative authoritative filled quantity.</summary>
        public decimal Filled { get; }
        public bool FinalCumulativeQuantity { get; }
        public bool ExplicitSlotCleared { get; }
        public string NativePositionBinding { get; }
    }

    public static class PositionProtectionEvidencePolicy
    {
        /// <summary>Exact acknowledgement of an immutable intent, independent of the concrete dispatch envelope.</summary>
        public static bool Matches(PositionProtectionIntent i, PositionProtectionEvidence e, bool legacyFields = false)
        {
            // Identity must agree exactly, except that an older position revision is rejected only
            // within the same generation; evidence from another generation skips that test. Unless
            // legacyFields is set, NativeLegClose evidence must be leg-managed. Any other
            // guarantee must be NativeReduceOnly on OneWay with fixed coverage, ReduceOnly true,
            // binding "BOTH" and the opposite side: a Long target needs Short, and any other
            // target side needs Long.
            if (!e.CommandId.Equals(i.Id) || !e.Target.Equals(i.Target) || e.Role != i.Role || e.PositionMode != i.PositionMode || (e.Generation == i.Generation && e.PositionRevision < i.PositionRevision) ||
                e.Guarantee != i.Guarantee || e.Basis != i.Basis || e.Coverage != i.Coverage || e.Removed != (i.Action == PositionProtectionAction.Remove) ||
                (!legacyFields && (e.Guarantee == ReductionGuarantee.NativeLegClose
                    ? !e.NativeLegManaged
                    : !(e.Guarantee == ReductionGuarantee.NativeReduceOnly && e.PositionMode == TradingPositionMode.OneWay && e.Coverage == PositionProtectionCoverage.FixedQuantity &&
                        e.ReduceOnly == true && e.NativePositionBinding == "BOTH" && e.TransactionSide == (i.Target.Side == PositionSide.Long ? PositionSide.Short : PositionSide.Long))))) return false;
            // For Remove, a slot route needs an explicitly cleared slot, and other routes need the
            // native id the intent named as previous. For Set and Change, the trigger must match
            // exactly, and fixed coverage must equal the intent's quantity, or for CancelReplace
            // must not exceed it.
            if (i.Action == PositionProtectionAction.Remove)
            {
                if (i.Route == PositionProtectionRoute.NativePositionSlot ? !e.ExplicitSlotCleared : e.NativeId != i.PreviousNativeId) return false;
                // A final fill must lie between the previous filled quantity and that plus the
                // previous remaining quantity. With 2 filled and 3 remaining, Filled from 2 to 5
                // passes and 6 fails. The bound is skipped when nothing remained.
                if (e.FinalCumulativeQuantity && i.PreviousRemainingQuantity > 0 && (e.Filled < i.PreviousFilled || e.Filled > i.PreviousRemainingQuantity + i.PreviousFilled)) return false;
            }
            else if (e.Trigger != i.Trigger || (i.Coverage == PositionProtectionCoverage.FixedQuantity && (i.Route == PositionProtectionRoute.CancelReplace ? e.CoverageQuantity > i.CoverageQuantity : e.CoverageQuantity != i.CoverageQuantity)))
                return false;
            // Non-snapshot evidence is timed by its source time, which must not precede the
            // intent's creation and must be strictly later than any floor. Snapshot evidence is
            // timed by its observation time instead.
            if (e.Authority != OrderEvidenceAuthority.AuthoritativeQuery)
                return e.SourceTime.HasValue && e.SourceTime.Value >= i.CreatedAt && (!i.SourceTimeFloor.HasValue || e.SourceTime.Value > i.SourceTimeFloor.Value);
            return e.ObservedAt >= i.CreatedAt;
        }
    }
    }
