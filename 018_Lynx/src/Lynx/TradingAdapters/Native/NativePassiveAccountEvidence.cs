/*
 * Holds immutable results of a passive account read: position legs grouped into a scoped snapshot
 * and paired with an account observation. Only this assembly can construct them, because the
 * constructors are internal.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;

namespace Lynx.TradingAdapters.Native
{
    /// <summary>
    /// A single position leg; ExplicitNativeZero keeps whatever the caller passed about the venue
    /// reporting zero, separately from a Quantity of 0.
    /// </summary>
    public sealed class NativePassivePositionLeg
    {
        public PositionKey Target { get; }
        public string NativePositionBinding { get; }
        public decimal Quantity { get; }
        /// <summary>
        /// Entry price and unrealised PnL are nullable, so a missing value is not reported as zero.
        /// </summary>
        public decimal? ActualEntryPrice { get; }
        public decimal? UnrealizedPnl { get; }
        public bool ExplicitNativeZero { get; }
        internal NativePassivePositionLeg(PositionKey target, string binding, decimal quantity, decimal? entry,
            decimal? pnl, bool zero)
        {
            Target = target;
            NativePositionBinding = binding;
            Quantity = quantity;
            ActualEntryPrice = entry;
            UnrealizedPnl = pnl;
            ExplicitNativeZero = zero;
        }
    }

    public sealed class NativePassivePositionSnapshot
    {
        public TradingContext Context { get; }
        public InstrumentKey Instrument { get; }
        public long Generation { get; }
        public long Revision { get; }
        public DateTimeOffset ObservedAt { get; }
        /// <summary>
        /// ObservedMilliseconds and DeadlineMilliseconds come from the start and deadline arguments
        /// of the constructor.
        /// </summary>
        public long ObservedMilliseconds { get; }
        public long DeadlineMilliseconds { get; }
        public string Source { get; }
        public TradingPositionMode? PositionMode { get; }
        public bool CompleteScopedSnapshot { get; }
        public IReadOnlyList<NativePassivePositionLeg> Legs { get; }
        internal NativePassivePositionSnapshot(TradingContext context, InstrumentKey instrument, long generation,
            long revision, DateTimeOffset observed, long start, long deadline, string source,
            TradingPositionMode? mode, IEnumerable<NativePassivePositionLeg> legs)
        {
            Context = context;
            Instrument = instrument;
            Generation = generation;
            Revision = revision;
            ObservedAt = observed;
            ObservedMilliseconds = start;
            DeadlineMilliseconds = deadline;
            Source = source;
            PositionMode = mode;
            // Every snapshot built through this constructor reports itself as complete; the flag
            // has no other setter.
            CompleteScopedSnapshot = true;
            // The legs are copied into a new list, so later changes to the caller's sequence do
            // not change the snapshot.
            Legs = new List<NativePassivePositionLeg>(legs).AsReadOnly();
        }
    }

    public sealed class NativePassiveAccountSnapshot
    {
        public NativeAccountObservation Account { get; }
        public NativePassivePositionSnapshot Positions { get; }
        internal NativePassiveAccountSnapshot(NativeAccountObservation account,
            NativePassivePositionSnapshot positions)
        {
            Account = account;
            Positions = positions;
        }
    }
}
