/*
 * Defines immutable value records that check their inputs in their constructors and throw
 * ArgumentException on the first rule they break, so every instance that exists has already passed
 * validation. Most records carry a generation, a revision and a millisecond deadline together with
 * the facts they report, and the freshness checks compare a caller-supplied now against that
 * deadline. Collections passed in are copied into new lists, checked item by item, and exposed
 * through ReadOnlyCollection wrappers. ExecutionCapabilities and StrategyMarketEvidence also
 * answer queries that combine their stored flags and prices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Lynx.Trading.Contracts
{
    /// <summary>
    /// Snapshot of one position's quantity and mode. Generation and revision must be at least 1,
    /// the deadline may be 0 but not negative, and the quantity is unsigned, so it can be 0 but
    /// never negative.
    /// </summary>
    public sealed class ExecutionPositionObservation
    {
        public PositionKey Target { get; }
        public long Generation { get; }
        public long Revision { get; }
        public long DeadlineMilliseconds { get; }
        public TradingPositionMode PositionMode { get; }
        public decimal Quantity { get; }

        public ExecutionPositionObservation(
            PositionKey target,
            long generation,
            long revision,
            long deadlineMilliseconds,
            TradingPositionMode positionMode,
            decimal quantity)
        {
            // The mode test accepts only OneWay or Hedge, so any other member such as Unknown
            // fails here, and so does a cast integer outside the enum.
            if (!target.IsValid ||
                generation <= 0 ||
                revision <= 0 ||
                deadlineMilliseconds < 0 ||
                quantity < 0m ||
                (positionMode != TradingPositionMode.OneWay && positionMode != TradingPositionMode.Hedge))
            {
                throw new ArgumentException("Invalid position observation.");
            }

            Target = target;
            Generation = generation;
            Revision = revision;
            DeadlineMilliseconds = deadlineMilliseconds;
            PositionMode = positionMode;
            Quantity = quantity;
        }
    }

    /// <summary>
    /// Outcome of sending one command, keyed by the command's OrderKey. Only the key and the two
    /// enum values are checked; the reason, native order id and entry-replace result are stored as
    /// given and may be null.
    /// </summary>
    public sealed class DispatchReceipt
    {
        public OrderKey CommandId { get; }
        public ReceiptStatus Status { get; }
        public ExecutionError Error { get; }
        public string Reason { get; }
        public string NativeOrderId { get; }
        public EntryReplaceResult EntryReplace { get; }

        public DispatchReceipt(
            OrderKey commandId,
            ReceiptStatus status,
            ExecutionError error = ExecutionError.None,
            string reason = null,
            string nativeOrderId = null,
            EntryReplaceResult entryReplace = null)
        {
            // Enum.IsDefined rejects integers cast into ReceiptStatus or ExecutionError that name
            // no member. Error defaults to ExecutionError.None, so a caller reporting success can
            // leave it out.
            if (!commandId.IsValid ||
                !Enum.IsDefined(typeof(ReceiptStatus), status) ||
                !Enum.IsDefined(typeof(ExecutionError), error))
            {
                throw new ArgumentException("Invalid receipt.");
            }

            CommandId = commandId;
            Status = status;
            Error = error;
            Reason = reason;
            NativeOrderId = nativeOrderId;
            EntryReplace = entryReplace;
        }
    }

    /// <summary>
    /// One order event as reported by a source. Its identity is the event id and source, and
    /// CumulativeFilled is a running total rather than a per-trade amount. Two more rules sit on
    /// top of the envelope checks: fills need a native trade id, and the final-quantity flag is
    /// limited to identified cancellations.
    /// </summary>
    public sealed class ExecutionEvent
    {
        public OrderKey Target { get; }
        public long Generation { get; }
        public string NativeOrderId { get; }
        public string EventId { get; }
        public string Source { get; }
        public long? Sequence { get; }
        public DateTimeOffset SourceTime { get; }
        public DateTimeOffset ObservedTime { get; }
        public ExecutionEventKind Kind { get; }
        public decimal CumulativeFilled { get; }
        public string NativeTradeId { get; }
        public bool FinalCumulativeQuantity { get; }

        public ExecutionEvent(
            OrderKey target,
            long generation,
            string eventId,
            string source,
            ExecutionEventKind kind,
            decimal cumulativeFilled,
            DateTimeOffset sourceTime,
            DateTimeOffset observedTime,
            string nativeOrderId = null,
            long? sequence = null,
            string nativeTradeId = null,
            bool finalCumulativeQuantity = false)
        {
            // Sequence is a nullable long, so sequence < 0 is false when it is null. A missing
            // sequence therefore passes, and only a present negative value is rejected.
            if (!target.IsValid ||
                generation <= 0 ||
                string.IsNullOrWhiteSpace(eventId) ||
                string.IsNullOrWhiteSpace(source) ||
                cumulativeFilled < 0m ||
                sequence < 0 ||
                !Enum.IsDefined(typeof(ExecutionEventKind), kind))
            {
                throw new ArgumentException("Invalid event envelope.");
            }

            // A Fill without a trade id throws. The message points callers at a cumulative
            // observation instead, which carries only CumulativeFilled.
            if (kind == ExecutionEventKind.Fill && string.IsNullOrWhiteSpace(nativeTradeId))
            {
                throw new ArgumentException(
                    "Fill requires native trade identity; otherwise use cumulative observation.");
            }

            Target = target;
            Generation = generation;
            EventId = eventId;
            Source = source;
            Kind = kind;
            CumulativeFilled = cumulativeFilled;
            SourceTime = sourceTime;
            ObservedTime = observedTime;
            NativeOrderId = nativeOrderId;
            Sequence = sequence;
            NativeTradeId = nativeTradeId;
            // This check runs after the other properties are set. That is harmless because the
            // exception abandons the half-built object. With the flag set, only Cancelled events
            // that carry a non-blank native order id are accepted. For example, Kind Filled with
            // the flag set throws, and Cancelled with a null native order id throws too.
            if (finalCumulativeQuantity)
            {
                if (kind != ExecutionEventKind.Cancelled ||
                    string.IsNullOrWhiteSpace(nativeOrderId))
                {
                    throw new ArgumentException(
                        "Final cumulative evidence requires an explicitly identified cancelled order.");
                }
            }
            FinalCumulativeQuantity = finalCumulativeQuantity;
        }
    }

    /// <summary>
    /// One readiness channel: an availability flag plus revision, expiry and deadline values. The
    /// constructor runs no checks, so any values, including negative ones, are stored as given.
    /// </summary>
    public sealed class ReadinessFacet
    {
        public bool Available { get; }
        public long Revision { get; }
        public DateTimeOffset ExpiresAt { get; }
        public long DeadlineMilliseconds { get; }

        public ReadinessFacet(
            bool available,
            long revision,
            DateTimeOffset expiresAt,
            long deadlineMilliseconds = 0)
        {
            Available = available;
            Revision = revision;
            ExpiresAt = expiresAt;
            DeadlineMilliseconds = deadlineMilliseconds;
        }

        /// <summary>
        /// Fresh needs Available and a deadline strictly after now. Example: deadline 1000 and now
        /// 999 gives true, while now 1000 gives false. With the default deadline of 0, Fresh is
        /// false for any now of 0 or more.
        /// </summary>
        public bool Fresh(long now)
        {
            return Available && DeadlineMilliseconds > now;
        }
    }

    /// <summary>
    /// Gathers everything about one context and instrument before trading: session flags, five
    /// readiness facets, margin, leverage, position mode and the reservations these facts already
    /// cover. Revision may be 0 here, while generation must be at least 1.
    /// </summary>
    public sealed class PreparationFacts
    {
        public TradingContext Context { get; }
        public InstrumentKey Instrument { get; }
        public long Generation { get; }
        public long Revision { get; }
        public bool TransportReady { get; }
        public bool Entitled { get; }
        public bool RecoveryReady { get; }
        public ReadinessFacet Market { get; }
        public ReadinessFacet Orders { get; }
        public ReadinessFacet Positions { get; }
        public ReadinessFacet Balance { get; }
        public ReadinessFacet Configuration { get; }
        public decimal? AvailableMargin { get; }
        public decimal Leverage { get; }
        public TradingPositionMode PositionMode { get; }

        public IReadOnlyList<OrderKey> CoveredReservations { get; }

        public PreparationFacts(
            TradingContext context,
            InstrumentKey instrument,
            long generation,
            long revision,
            bool transportReady,
            bool entitled,
            bool recoveryReady,
            ReadinessFacet market,
            ReadinessFacet orders,
            ReadinessFacet positions,
            ReadinessFacet balance,
            ReadinessFacet configuration,
            decimal? availableMargin,
            decimal leverage,
            TradingPositionMode positionMode,
            IEnumerable<OrderKey> coveredReservations = null)
        {
            // availableMargin is nullable, so a null margin passes this check and only a known
            // negative value is rejected. Leverage must be strictly positive. The facets are not
            // checked here.
            if (!context.Accepts(instrument) ||
                generation <= 0 ||
                revision < 0 ||
                availableMargin < 0m ||
                leverage <= 0m)
            {
                throw new ArgumentException("Invalid preparation facts.");
            }

            Context = context;
            Instrument = instrument;
            Generation = generation;
            Revision = revision;
            TransportReady = transportReady;
            Entitled = entitled;
            RecoveryReady = recoveryReady;
            Market = market;
            Orders = orders;
            Positions = positions;
            Balance = balance;
            Configuration = configuration;
            AvailableMargin = availableMargin;
            Leverage = leverage;
            PositionMode = positionMode;
            // Reservations are copied so later changes to the caller's sequence cannot reach this
            // object. Passing null leaves an empty list, and duplicates are kept.
            var covered = new List<OrderKey>();
            if (coveredReservations != null)
            {
                foreach (var reservation in coveredReservations)
                {
                    // Each reservation must be valid and its Context must equal this context. A
                    // single reservation from another context aborts the whole construction.
                    if (!reservation.IsValid || !reservation.Context.Equals(context))
                    {
                        throw new ArgumentException("Foreign reservation evidence.");
                    }
                    covered.Add(reservation);
                }
            }
            CoveredReservations = new ReadOnlyCollection<OrderKey>(covered);
        }
    }

    /// <summary>
    /// Write permission for a trading session at a given generation and revision. The deadline may
    /// be 0, but generation and revision must be at least 1.
    /// </summary>
    public sealed class ExecutionSessionPermission
    {
        public TradingContext Context { get; }
        public long Generation { get; }
        public long Revision { get; }
        public long DeadlineMilliseconds { get; }
        public bool TransportReady { get; }
        public bool Authenticated { get; }
        public bool Entitled { get; }

        public ExecutionSessionPermission(
            TradingContext context,
            long generation,
            long revision,
            long deadlineMilliseconds,
            bool transportReady,
            bool authenticated,
            bool entitled)
        {
            if (!context.IsValid || generation <= 0 || revision <= 0 || deadlineMilliseconds < 0)
            {
                throw new ArgumentException("Invalid session permission.");
            }
            Context = context;
            Generation = generation;
            Revision = revision;
            DeadlineMilliseconds = deadlineMilliseconds;
            TransportReady = transportReady;
            Authenticated = authenticated;
            Entitled = entitled;
        }

        /// <summary>
        /// All three flags must be true and now must be strictly before the deadline. Example: with
        /// a deadline of 5000, now 4999 allows writes and now 5000 does not. A deadline of 0
        /// therefore never allows writes for a non-negative now.
        /// </summary>
        public bool AllowsWrite(long now)
        {
            return TransportReady &&
                   Authenticated &&
                   Entitled &&
                   now < DeadlineMilliseconds;
        }
    }

    /// <summary>
    /// Describes what a venue can do for an instrument: order types, close and reduction support,
    /// amend and replace features, and entry sizing rules. Instances come either from the public
    /// constructor, which sets HasEntryRules, or from ForCancelOnly, which sets only the cancel
    /// flags.
    /// </summary>
    public sealed class ExecutionCapabilities
    {
        public bool Limit { get; }
        public bool PostOnlyLimit { get; }
        public bool Market { get; }
        public bool CloseMarket { get; }
        public bool CloseLimit { get; }
        public ReductionGuarantee ReductionGuarantee { get; }
        public bool HedgeReduction { get; }
        public decimal MinimumCloseQuantity { get; }
        public decimal MinimumCloseNotional { get; }
        public bool Cancel { get; }
        public bool CancelByClientId { get; }
        public bool HasEntryRules { get; }
        /// <summary>
        /// The Known accessors return null when HasEntryRules is false. This tells a cancel-only
        /// instance, whose QuantityStep and PriceTick are 0, apart from real sizing rules.
        /// </summary>
        public decimal? KnownQuantityStep { get { return HasEntryRules ? (decimal?)QuantityStep : null; } }
        public decimal? KnownPriceTick { get { return HasEntryRules ? (decimal?)PriceTick : null; } }
        public decimal QuantityStep { get; }
        public decimal PriceTick { get; }
        public decimal MinimumQuantity { get; }
        public decimal MinimumNotional { get; }
        public decimal MaximumNotional { get; }
        public bool AttachedProtection { get; }
        public bool NativeAtomicAmend { get; }
        public bool NativeEntryReplace { get; }
        public bool CancelReplace { get; }
        public bool FinalCancellationQuantity { get; }
        public bool AmendExternal { get; }
        public bool AmendReducing { get; }
        public bool AmendProtection { get; }
        public bool AmendAttachedProtection { get; }

        public IReadOnlyList<ProtectionTriggerBasis> ProtectionBases { get; }

        /// <summary>
        /// Builds an instance with only Cancel, CancelByClientId and an empty ProtectionBases set.
        /// Every other flag keeps its default of false, and every decimal keeps its default of 0.
        /// </summary>
        public static ExecutionCapabilities ForCancelOnly(
            bool cancelByClientId = false,
            bool supported = true)
        {
            return new ExecutionCapabilities(cancelByClientId, supported);
        }

        private ExecutionCapabilities(bool cancelByClientId, bool supported)
        {
            Cancel = supported;
            // Cancel by client id is reported only when cancellation itself is supported. Example:
            // ForCancelOnly(true, false) gives Cancel false and CancelByClientId false.
            CancelByClientId = supported && cancelByClientId;
            // An empty list rather than null, so callers such as SupportsProtection can always
            // iterate it.
            ProtectionBases = new ReadOnlyCollection<ProtectionTriggerBasis>(new List<ProtectionTriggerBasis>());
        }

        public ExecutionCapabilities(
            bool limit,
            bool cancel,
            bool cancelByClientId,
            decimal quantityStep,
            decimal priceTick,
            decimal minimumQuantity,
            decimal minimumNotional,
            decimal maximumNotional,
            bool attachedProtection = false,
            IEnumerable<ProtectionTriggerBasis> protectionBases = null,
            bool market = false,
            bool closeMarket = false,
            bool closeLimit = false,
            ReductionGuarantee reductionGuarantee = ReductionGuarantee.Unsupported,
            bool hedgeReduction = false,
            decimal? minimumCloseQuantity = null,
            decimal? minimumCloseNotional = null,
            bool nativeAtomicAmend = false,
            bool cancelReplace = false,
            bool finalCancellationQuantity = false,
            bool amendExternal = false,
            bool amendReducing = false,
            bool amendProtection = false,
            bool amendAttachedProtection = false,
            bool postOnlyLimit = false,
            bool nativeEntryReplace = false)
        {
            // The step and tick must be positive, the minimums non-negative, and the maximum
            // notional at least the minimum. Equal minimum and maximum notional are accepted.
            if (quantityStep <= 0m || priceTick <= 0m || minimumQuantity < 0m ||
                minimumNotional < 0m || maximumNotional < minimumNotional)
            {
                throw new ArgumentException("Invalid capability rules.");
            }
            HasEntryRules = true;
            Limit = limit;
            Market = market;
            Cancel = cancel;
            CancelByClientId = cancelByClientId;
            QuantityStep = quantityStep;
            PriceTick = priceTick;
            // PostOnlyLimit is forced to false unless plain Limit is supported. For example, limit
            // false with postOnlyLimit true stores false.
            PostOnlyLimit = limit && postOnlyLimit;
            var bases = new List<ProtectionTriggerBasis>();
            // This validation runs after some properties are assigned. That is harmless because a
            // throw discards the object. An explicit close minimum must be non-negative when
            // given.
            if (!Enum.IsDefined(typeof(ReductionGuarantee), reductionGuarantee) ||
                (minimumCloseQuantity.HasValue && minimumCloseQuantity.Value < 0m) ||
                (minimumCloseNotional.HasValue && minimumCloseNotional.Value < 0m))
            {
                throw new ArgumentException("Invalid reduction capability.");
            }
            CloseMarket = closeMarket;
            CloseLimit = closeLimit;
            ReductionGuarantee = reductionGuarantee;
            HedgeReduction = hedgeReduction;
            NativeAtomicAmend = nativeAtomicAmend;
            CancelReplace = cancelReplace;
            FinalCancellationQuantity = finalCancellationQuantity;
            AmendExternal = amendExternal;
            AmendReducing = amendReducing;
            AmendProtection = amendProtection;
            AmendAttachedProtection = amendAttachedProtection;
            NativeEntryReplace = nativeEntryReplace;
            // A missing close minimum falls back to the entry minimum. Example: minimumQuantity
            // 0.01 and no close quantity gives MinimumCloseQuantity 0.01. An explicit 0 is kept as
            // 0, because only null triggers the fallback.
            MinimumCloseQuantity = minimumCloseQuantity ?? minimumQuantity;
            MinimumCloseNotional = minimumCloseNotional ?? minimumNotional;
            MinimumQuantity = minimumQuantity;
            MinimumNotional = minimumNotional;
            MaximumNotional = maximumNotional;
            AttachedProtection = attachedProtection;
            // Bases are de-duplicated and keep the order they first appear in. An undefined enum
            // value aborts construction. Example: Mark, Last, Mark is stored as Mark, Last.
            if (protectionBases != null)
            {
                foreach (var basis in protectionBases)
                {
                    if (!Enum.IsDefined(typeof(ProtectionTriggerBasis), basis))
                    {
                        throw new ArgumentException("Invalid protection capability.");
                    }
                    if (!bases.Contains(basis))
                    {
                        bases.Add(basis);
                    }
                }
            }
            ProtectionBases = new ReadOnlyCollection<ProtectionTriggerBasis>(bases);
        }

        /// <summary>
        /// A null protection means none was requested, so the answer is true. Otherwise the venue
        /// must support attached protection and list the requested trigger basis. Example:
        /// AttachedProtection true with bases [Last] accepts a Last trigger and refuses a Mark
        /// trigger.
        /// </summary>
        public bool SupportsProtection(ProtectionAttachment protection)
        {
            if (protection == null)
            {
                return true;
            }
            if (!AttachedProtection)
            {
                return false;
            }
            foreach (var basis in ProtectionBases)
            {
                if (basis == protection.TriggerBasis)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Three gates apply in order: some reduction guarantee, a mode the venue can reduce in,
        /// then the matching primitive flag. OneWay always passes the mode gate. Hedge passes only
        /// with HedgeReduction, and Unknown never passes.
        /// </summary>
        public bool SupportsClose(ExecutionPrimitive primitive, TradingPositionMode mode)
        {
            if (ReductionGuarantee == ReductionGuarantee.Unsupported)
            {
                return false;
            }
            if (mode != TradingPositionMode.OneWay &&
                (mode != TradingPositionMode.Hedge || !HedgeReduction))
            {
                return false;
            }
            // && binds tighter than ||, so each primitive is paired with its own flag. Example:
            // CloseLimit true and CloseMarket false accepts CloseLimit and refuses CloseMarket.
            // Any other primitive gives false.
            return primitive == ExecutionPrimitive.CloseMarket && CloseMarket ||
                   primitive == ExecutionPrimitive.CloseLimit && CloseLimit;
        }
    }

    /// <summary>
    /// A fixed set of orders to cancel together, captured at a given revision and limited to one
    /// context. Targets keep the order they were given in, and an empty target sequence is
    /// accepted, while a null one is not.
    /// </summary>
    public sealed class BulkCancelScope
    {
        public TradingContext Context { get; }
        public long Generation { get; }
        public long CaptureRevision { get; }
        public bool IncludesProtection { get; }
        public DateTimeOffset ExpiresAt { get; }
        public IReadOnlyList<OrderKey> Targets { get; }
        public long DeadlineMilliseconds { get; }

        public BulkCancelScope(
            TradingContext context,
            long generation,
            long captureRevision,
            bool includesProtection,
            DateTimeOffset expiresAt,
            IEnumerable<OrderKey> targets,
            long deadlineMilliseconds = 0)
        {
            if (!context.IsValid || generation <= 0 || captureRevision < 0 || targets == null)
            {
                throw new ArgumentException("Invalid bulk scope.");
            }
            var list = new List<OrderKey>();
            var seen = new HashSet<OrderKey>();
            foreach (var target in targets)
            {
                // HashSet.Add returns false on a repeat, so a duplicate target throws instead of
                // being skipped silently. This relies on OrderKey equality. A target from another
                // context also throws.
                if (!target.IsValid || !target.Context.Equals(context) || !seen.Add(target))
                {
                    throw new ArgumentException("Invalid bulk target.");
                }
                list.Add(target);
            }

            Context = context;
            Generation = generation;
            CaptureRevision = captureRevision;
            IncludesProtection = includesProtection;
            ExpiresAt = expiresAt;
            Targets = new ReadOnlyCollection<OrderKey>(list);
            // The deadline is checked after the other properties are set, which is harmless
            // because the throw abandons the object. Zero, which is also the default, is allowed.
            if (deadlineMilliseconds < 0)
            {
                throw new ArgumentException("Invalid bulk deadline.");
            }
            DeadlineMilliseconds = deadlineMilliseconds;
        }
    }

    /// <summary>
    /// Persists a command together with an optional checkpoint and an optional receipt. Only the
    /// command is required.
    /// </summary>
    public sealed class JournalRecord
    {
        /// <summary>
        /// The same constant string is returned for every record, whatever it holds.
        /// </summary>
        public string Version { get { return "1.7.0"; } }
        public ExecutionCommand Command { get; }
        public JournalCheckpoint Checkpoint { get; }
        public DispatchReceipt Receipt { get; }

        public JournalRecord(
            ExecutionCommand command,
            JournalCheckpoint checkpoint,
            DispatchReceipt receipt = null)
        {
            Command = command ?? throw new ArgumentNullException("command");
            Checkpoint = checkpoint;
            Receipt = receipt;
        }
    }

    /// <summary>
    /// One exit rule along a single axis, either trailing or decay. The private constructor runs no
    /// checks, so instances come only from the two validated factories, and fields that belong to
    /// the other axis are left at 0.
    /// </summary>
    public sealed class StrategyExitPreset
    {
        public StrategyExitPresetAxis Axis { get; }
        public decimal ActivationPercent { get; }
        public decimal DistancePercent { get; }
        public long DecayDelayMilliseconds { get; }
        public decimal DecayTargetPercent { get; }
        public long DecayDurationMilliseconds { get; }

        private StrategyExitPreset(
            StrategyExitPresetAxis axis,
            decimal activation,
            decimal distance,
            long delay,
            decimal target,
            long duration)
        {
            Axis = axis;
            ActivationPercent = activation;
            DistancePercent = distance;
            DecayDelayMilliseconds = delay;
            DecayTargetPercent = target;
            DecayDurationMilliseconds = duration;
        }

        public static StrategyExitPreset Trailing(
            decimal activationPercent,
            decimal distancePercent)
        {
            // Activation may be 0 to 25 percent inclusive. Distance must be above 0 and at most 25
            // percent. Example: Trailing(0, 0.15) is accepted, while Trailing(0.25, 0) throws.
            if (activationPercent < 0m || activationPercent > 25m ||
                distancePercent <= 0m || distancePercent > 25m)
            {
                throw new ArgumentException("Invalid selected trailing preset.");
            }
            return new StrategyExitPreset(
                StrategyExitPresetAxis.Trailing, activationPercent, distancePercent, 0, 0m, 0);
        }

        public static StrategyExitPreset Decay(
            long delayMilliseconds,
            decimal targetPercent,
            long durationMilliseconds)
        {
            // The delay may be 0, and the target lies in (0, 100] percent. The duration must be at
            // least 1 millisecond, which keeps it usable as a divisor.
            if (delayMilliseconds < 0 || targetPercent <= 0m || targetPercent > 100m ||
                durationMilliseconds <= 0)
            {
                throw new ArgumentException("Invalid selected decay preset.");
            }
            return new StrategyExitPreset(
                StrategyExitPresetAxis.Decay, 0m, 0m,
                delayMilliseconds, targetPercent, durationMilliseconds);
        }
    }

    /// <summary>
    /// The full parameter set for one strategy, with enable flags for trailing and decay next to
    /// their values, plus the chase and timing settings. Every range is checked even when its
    /// feature is switched off, so even disabled values must be legal.
    /// </summary>
    public sealed class StrategySettings
    {
        public StrategyKind Kind { get; }
        public bool Trailing { get; }
        public decimal ActivationPercent { get; }
        public decimal DistancePercent { get; }
        public bool Decay { get; }
        public long DecayDelayMilliseconds { get; }
        public decimal DecayTargetPercent { get; }
        public long DecayDurationMilliseconds { get; }
        public bool ManualTakeProfit { get; }

        public StrategyChaseExecutionPolicy ChasePolicy { get; }
        public decimal ChaseOffsetPercent { get; }
        public decimal ChaseMaximumRisePercent { get; }
        public long ChaseTimeoutMilliseconds { get; }
        public long CadenceMilliseconds { get; }
        public long CommandLifetimeMilliseconds { get; }

        public StrategySettings(
            StrategyKind kind,
            bool trailing = false,
            decimal activationPercent = 0.25m,
            decimal distancePercent = 0.15m,
            bool decay = false,
            long decayDelayMilliseconds = 30000,
            decimal decayTargetPercent = 0.15m,
            long decayDurationMilliseconds = 30000,
            bool manualTakeProfit = false,
            StrategyChaseExecutionPolicy chasePolicy = StrategyChaseExecutionPolicy.NonCrossingGtc,
            decimal chaseOffsetPercent = 0m,
            decimal chaseMaximumRisePercent = 0.15m,
            long chaseTimeoutMilliseconds = 5000,
            long cadenceMilliseconds = 1000,
            long commandLifetimeMilliseconds = 5000)
        {
            // A kind other than Chase must enable trailing, decay, or both. A Chase strategy may
            // enable neither. The chase offset lies in [0, 1] percent, the maximum rise in (0,
            // 25], and every duration must be at least 1, except the decay delay, which may be 0.
            if (!Enum.IsDefined(typeof(StrategyKind), kind) ||
                !Enum.IsDefined(typeof(StrategyChaseExecutionPolicy), chasePolicy) ||
                (kind != StrategyKind.Chase && !trailing && !decay) ||
                activationPercent < 0m || activationPercent > 25m ||
                distancePercent <= 0m || distancePercent > 25m ||
                decayDelayMilliseconds < 0 ||
                decayTargetPercent <= 0m || decayTargetPercent > 100m ||
                decayDurationMilliseconds <= 0 ||
                chaseOffsetPercent < 0m || chaseOffsetPercent > 1m ||
                chaseMaximumRisePercent <= 0m || chaseMaximumRisePercent > 25m ||
                chaseTimeoutMilliseconds <= 0 ||
                cadenceMilliseconds <= 0 ||
                commandLifetimeMilliseconds <= 0)
            {
                throw new ArgumentException("Invalid explicit strategy settings.");
            }
            Kind = kind;
            Trailing = trailing;
            ActivationPercent = activationPercent;
            DistancePercent = distancePercent;
            Decay = decay;
            DecayDelayMilliseconds = decayDelayMilliseconds;
            DecayTargetPercent = decayTargetPercent;
            DecayDurationMilliseconds = decayDurationMilliseconds;
            ManualTakeProfit = manualTakeProfit;
            ChasePolicy = chasePolicy;
            ChaseOffsetPercent = chaseOffsetPercent;
            ChaseMaximumRisePercent = chaseMaximumRisePercent;
            ChaseTimeoutMilliseconds = chaseTimeoutMilliseconds;
            CadenceMilliseconds = cadenceMilliseconds;
            CommandLifetimeMilliseconds = commandLifetimeMilliseconds;
        }
    }

    /// <summary>
    /// A market snapshot for one instrument from a named source. It may carry a two-sided quote, a
    /// last price, a mark price, or any mix of these. The deadline must be strictly positive.
    /// </summary>
    public sealed class StrategyMarketEvidence
    {
        public TradingContext Context { get; }
        public InstrumentKey Instrument { get; }
        public long Generation { get; }
        public long Revision { get; }
        public long DeadlineMilliseconds { get; }
        public string Source { get; }
        public DateTimeOffset ObservedAt { get; }
        public decimal? Bid { get; }
        public decimal? Ask { get; }
        public decimal? BidQuantity { get; }
        public decimal? AskQuantity { get; }
        public decimal? Last { get; }
        public decimal? Mark { get; }

        public StrategyMarketEvidence(
            TradingContext context,
            InstrumentKey instrument,
            long generation,
            long revision,
            long deadlineMilliseconds,
            string source,
            DateTimeOffset observedAt,
            decimal? bid = null,
            decimal? ask = null,
            decimal? bidQuantity = null,
            decimal? askQuantity = null,
            decimal? last = null,
            decimal? mark = null)
        {
            // Bid and ask must be both present or both absent. A present quote needs bid above 0,
            // ask strictly above bid, and both sizes present and positive. Example: bid 100 with
            // ask 100 throws. At least one of bid, last or mark must be present, so an empty
            // snapshot is refused.
            if (!context.Accepts(instrument) || generation <= 0 || revision <= 0 ||
                deadlineMilliseconds <= 0 || string.IsNullOrWhiteSpace(source) ||
                bid.HasValue != ask.HasValue ||
                (bid.HasValue && (bid.Value <= 0m || ask.Value <= bid.Value ||
                                  !bidQuantity.HasValue || !askQuantity.HasValue ||
                                  bidQuantity.Value <= 0m || askQuantity.Value <= 0m)) ||
                (last.HasValue && last.Value <= 0m) ||
                (mark.HasValue && mark.Value <= 0m) ||
                (!bid.HasValue && !last.HasValue && !mark.HasValue))
            {
                throw new ArgumentException("Invalid actual strategy market input.");
            }
            Context = context;
            Instrument = instrument;
            Generation = generation;
            Revision = revision;
            DeadlineMilliseconds = deadlineMilliseconds;
            Source = source;
            ObservedAt = observedAt;
            Bid = bid;
            Ask = ask;
            BidQuantity = bidQuantity;
            AskQuantity = askQuantity;
            Last = last;
            Mark = mark;
        }

        // Both bases select already-actual economic prices. Neither basis invents
        // a bid/ask conversion, synthetic mid, or unrequested fallback basis.
        public decimal? Price(ProtectionTriggerBasis basis)
        {
            switch (basis)
            {
                case ProtectionTriggerBasis.Mark: return Mark;
                case ProtectionTriggerBasis.Last: return Last;
                default: return null;
            }
        }
    }

    /// <summary>
    /// A position snapshot bound to a native position identity. A flat position (quantity 0) must
    /// carry a zero proof that matches it field for field, while an open position must carry an
    /// entry price.
    /// </summary>
    public sealed class StrategyPositionEvidence
    {
        public PositionKey Target { get; }
        public TradingPositionMode PositionMode { get; }
        public long Generation { get; }
        public long PositionRevision { get; }
        public long DeadlineMilliseconds { get; }
        public string NativePositionBinding { get; }
        public decimal Quantity { get; }
        public decimal? ActualEntryPrice { get; }
        public string Source { get; }
        public DateTimeOffset ObservedAt { get; }
        public AuthoritativeZeroPositionEvidence ZeroProof { get; }
        public OrderEvidenceAuthority Authority { get; }
        public DateTimeOffset? SourceTime { get; }

        public StrategyPositionEvidence(
            PositionKey target,
            TradingPositionMode positionMode,
            long generation,
            long positionRevision,
            long deadlineMilliseconds,
            string nativePositionBinding,
            decimal quantity,
            decimal? actualEntryPrice,
            string source,
            DateTimeOffset observedAt,
            AuthoritativeZeroPositionEvidence zeroProof = null,
            OrderEvidenceAuthority authority = OrderEvidenceAuthority.AuthoritativeQuery,
            DateTimeOffset? sourceTime = null)
        {
            // Unknown and undefined modes are both refused. A positive quantity needs a positive
            // entry price, while a zero quantity does not.
            if (!target.IsValid ||
                positionMode == TradingPositionMode.Unknown ||
                !Enum.IsDefined(typeof(TradingPositionMode), positionMode) ||
                generation <= 0 || positionRevision <= 0 ||
                deadlineMilliseconds <= 0 ||
                string.IsNullOrWhiteSpace(nativePositionBinding) ||
                quantity < 0m ||
                (quantity > 0m && (!actualEntryPrice.HasValue || actualEntryPrice.Value <= 0m)) ||
                string.IsNullOrWhiteSpace(source) ||
                (quantity == 0m &&
                 (zeroProof == null ||
                  !zeroProof.Target.Equals(target) ||
                  zeroProof.Generation != generation ||
                  zeroProof.PositionRevision != positionRevision ||
                  zeroProof.PositionMode != positionMode ||
                  zeroProof.NativePositionBinding != nativePositionBinding ||
                  zeroProof.DeadlineMilliseconds < deadlineMilliseconds)))
            {
                throw new ArgumentException("Invalid actual native strategy position.");
            }
            // Evidence from a private event must carry its source time. Other authorities may
            // leave it null. The default authority is AuthoritativeQuery, which needs no source
            // time.
            if (!Enum.IsDefined(typeof(OrderEvidenceAuthority), authority) ||
                (authority == OrderEvidenceAuthority.AuthoritativePrivateEvent && !sourceTime.HasValue))
            {
                throw new ArgumentException("Missing actual private position source time.");
            }
            Target = target;
            PositionMode = positionMode;
            Generation = generation;
            PositionRevision = positionRevision;
            DeadlineMilliseconds = deadlineMilliseconds;
            NativePositionBinding = nativePositionBinding;
            Quantity = quantity;
            ActualEntryPrice = actualEntryPrice;
            Source = source;
            ObservedAt = observedAt;
            ZeroProof = zeroProof;
            Authority = authority;
            SourceTime = sourceTime;
        }
    }
}
