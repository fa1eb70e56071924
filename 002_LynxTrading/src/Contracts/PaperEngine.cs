/*
 * Defines immutable inputs for emulated (paper) trading decisions and for protective stop orders
 * on positions. A PaperMarketFrame, a PaperAccountSnapshot and the position, order and protection
 * inventories are bundled into a PaperExecutionSnapshot as the inputs of one decision.
 * PaperLedgerCheckpoint holds a serialized ledger state. PositionProtectionCapabilities describes
 * which protective create, amend and remove routes a venue offers, and PositionProtectionIntent
 * captures one requested protective command. Most constructors check their arguments and throw
 * ArgumentException on the first broken rule, and no type has setters, so holders can rely on
 * those rules afterwards.
 */
using System;
using System.Collections.Generic;

namespace Lynx.Trading.Contracts
{
    /// <summary>Actual emulation market snapshot.</summary>
    public sealed class PaperMarketFrame
    {
        /// <summary>
        /// Only emulation frames are accepted. Optional values are checked only when supplied. In
        /// C# a lifted comparison such as quoteRevision &lt;= 0L with a null left side yields
        /// false, so null revisions, last and mark pass and are then defaulted or kept null below.
        /// </summary>
        public PaperMarketFrame(TradingContext context, InstrumentKey instrument, long generation, long revision, long deadlineMilliseconds, string source, string lifetimeId, long clockMilliseconds, DateTimeOffset observedAt, decimal bid, decimal ask, decimal bidQuantity, decimal askQuantity, decimal? last = null, decimal? mark = null, decimal? tradePrice = null, decimal? tradeQuantity = null, PositionSide aggressorSide = PositionSide.Unknown, long? quoteRevision = null, long? tradeRevision = null)
        {
            // Rejects the frame when any rule fails: positive generation and revision, a clock
            // that is not negative, and a deadline strictly after the clock. Source and lifetime
            // id must be non-blank, the book strictly uncrossed (bid 100 with ask 100 fails, ask
            // 100.5 passes) and both quantities positive. A trade print is all or nothing: a trade
            // price needs a positive trade quantity and a Long or Short aggressor, and without a
            // trade the aggressor must stay Unknown.
            if (context.Mode != TradingMode.Emulation || !context.Accepts(instrument) || generation <= 0 || revision <= 0 || quoteRevision <= 0L || tradeRevision <= 0L || deadlineMilliseconds <= clockMilliseconds || clockMilliseconds < 0 ||
                String.IsNullOrWhiteSpace(source) || String.IsNullOrWhiteSpace(lifetimeId) || bid <= 0 || ask <= bid || bidQuantity <= 0 || askQuantity <= 0 ||
                last <= 0 || mark <= 0 || (tradePrice.HasValue != tradeQuantity.HasValue) || (tradePrice.HasValue && (tradePrice.Value <= 0 || tradeQuantity.Value <= 0 || (aggressorSide != PositionSide.Long && aggressorSide != PositionSide.Short))) ||
                (!tradePrice.HasValue && aggressorSide != PositionSide.Unknown)) throw new ArgumentException("Invalid actual paper market frame.");
            Context = context;
            Instrument = instrument;
            Generation = generation;
            Revision = revision;
            // An absent quote revision falls back to the frame revision: for revision 7 and
            // quoteRevision null, QuoteRevision becomes 7. TradeRevision below works the same way.
            QuoteRevision = quoteRevision ?? revision;
            TradeRevision = tradeRevision ?? revision;
            DeadlineMilliseconds = deadlineMilliseconds;
            Source = source;
            LifetimeId = lifetimeId;
            ClockMilliseconds = clockMilliseconds;
            ObservedAt = observedAt;
            Bid = bid;
            Ask = ask;
            BidQuantity = bidQuantity;
            AskQuantity = askQuantity;
            Last = last;
            Mark = mark;
            TradePrice = tradePrice;
            TradeQuantity = tradeQuantity;
            AggressorSide = aggressorSide;
        }
        public TradingContext Context { get; }
        public InstrumentKey Instrument { get; }
        public long Generation { get; }
        public long Revision { get; }
        public long QuoteRevision { get; }
        public long TradeRevision { get; }
        /// <summary>
        /// Always strictly greater than ClockMilliseconds, as the constructor enforces.
        /// </summary>
        public long DeadlineMilliseconds { get; }
        public string Source { get; }
        public string LifetimeId { get; }
        /// <summary>Clock-event milliseconds; distinct from wall-clock observation metadata.</summary>
        public long ClockMilliseconds { get; }
        public DateTimeOffset ObservedAt { get; }
        public decimal Bid { get; }
        public decimal Ask { get; }
        public decimal BidQuantity { get; }
        public decimal AskQuantity { get; }
        /// <summary>
        /// Null when not supplied, and positive when present; Mark follows the same rule.
        /// </summary>
        public decimal? Last { get; }
        public decimal? Mark { get; }
        /// <summary>
        /// TradePrice, TradeQuantity and AggressorSide are either all present, with a Long or Short
        /// aggressor, or all absent, with Unknown.
        /// </summary>
        public decimal? TradePrice { get; }
        public decimal? TradeQuantity { get; }
        public PositionSide AggressorSide { get; }
    }

    /// <summary>Immutable engine account snapshot. TruthAvailable:false represents truth not supplied.</summary>
    public sealed class PaperAccountSnapshot
    {
        /// <summary>
        /// Stores every argument as given, without checks. The deadline argument becomes
        /// DeadlineMilliseconds, and marginReady defaults to true.
        /// </summary>
        public PaperAccountSnapshot(TradingContext context, long generation, long revision, long deadline, decimal balance, decimal equity, decimal available, decimal reserved, decimal realized, decimal fees, bool truthAvailable, bool marginReady = true)
        { Context = context; Generation = generation; Revision = revision; DeadlineMilliseconds = deadline; Balance = balance; Equity = equity; AvailableMargin = available; ReservedMargin = reserved; RealizedPnl = realized; FeesPaid = fees; TruthAvailable = truthAvailable; MarginReady = marginReady; }
        public TradingContext Context { get; }
        public long Generation { get; }
        public long Revision { get; }
        public long DeadlineMilliseconds { get; }
        public decimal Balance { get; }
        public decimal Equity { get; }
        public decimal AvailableMargin { get; }
        public decimal ReservedMargin { get; }
        public decimal RealizedPnl { get; }
        public decimal FeesPaid { get; }
        public bool TruthAvailable { get; }
        public bool MarginReady { get; }
    }

    /// <summary>Source inputs for a Paper decision.</summary>
    public sealed class PaperExecutionSnapshot
    {
        /// <summary>
        /// Keeps the references it is given; only the strategy positions are copied.
        /// </summary>
        public PaperExecutionSnapshot(PaperMarketFrame market, PreparationFacts facts, PaperAccountSnapshot account, ExecutionPositionSnapshot positions, IEnumerable<StrategyPositionEvidence> strategyPositions, ObservedOrderInventory orders, ProtectionObservationInventory protection)
        {
            Market = market;
            Facts = facts;
            Account = account;
            Positions = positions;
            // Copies the sequence into a new read-only list, so later changes to the caller's
            // collection are not seen. A null sequence becomes an empty list rather than a null
            // property.
            StrategyPositions = new System.Collections.Generic.List<StrategyPositionEvidence>(strategyPositions ?? Array.Empty<StrategyPositionEvidence>()).AsReadOnly();
            Orders = orders;
            Protection = protection;
        }
        public PaperMarketFrame Market { get; }
        public PreparationFacts Facts { get; }
        public PaperAccountSnapshot Account { get; }
        public ExecutionPositionSnapshot Positions { get; }
        public IReadOnlyList<StrategyPositionEvidence> StrategyPositions { get; }
        public ObservedOrderInventory Orders { get; }
        public ProtectionObservationInventory Protection { get; }
    }

    /// <summary>Paper ledger state checkpoint.</summary>
    public sealed class PaperLedgerCheckpoint
    {
        /// <summary>
        /// Serialized ledger state. It is cloned on the way in and on every read, so no caller can
        /// change the checkpoint's bytes.
        /// </summary>
        private readonly byte[] state;
        public PaperLedgerCheckpoint(TradingContext context, string sessionId, long revision, long clockMilliseconds, string transactionId, string stateVersion, byte[] state)
        {
            // Accepts only a valid emulation context, a non-blank session id of at most 64
            // characters, a positive revision and a non-negative clock. It also needs a non-blank
            // transaction id of at most 128 characters, a stateVersion of exactly "1.0.0" and a
            // state of 1 to 16,777,216 bytes.
            if (!context.IsValid || context.Mode != TradingMode.Emulation || String.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 64 || revision <= 0 || clockMilliseconds < 0 ||
                String.IsNullOrWhiteSpace(transactionId) || transactionId.Length > 128 || stateVersion != "1.0.0" || state == null || state.Length == 0 || state.Length > 16777216) throw new ArgumentException("Invalid Paper checkpoint.");
            Context = context; SessionId = sessionId; Revision = revision; ClockMilliseconds = clockMilliseconds; TransactionId = transactionId; StateVersion = stateVersion; this.state = (byte[])state.Clone();
        }
        /// <summary>
        /// Returns a fresh copy on each call, so changing the result leaves the stored state
        /// untouched.
        /// </summary>
        public byte[] CopyState() => (byte[])state.Clone();
        public TradingContext Context { get; }
        public string SessionId { get; }
        public string StateVersion { get; }
        public long Revision { get; }
        public long ClockMilliseconds { get; }
        public string TransactionId { get; }
    }

    /// <summary>
    /// Describes what a venue offers for protective orders: the routes for create, amend and
    /// remove, the position modes, the reduction guarantee, the price and quantity increments and
    /// the trigger bases. Supports combines these into one yes-or-no answer for each action, mode
    /// and basis.
    /// </summary>
    public sealed class PositionProtectionCapabilities
    {
        /// <summary>
        /// Distinct supported trigger bases; duplicates in supportedBases collapse to one entry. An
        /// empty set makes Supports false for every basis.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<ProtectionTriggerBasis> bases;

        /// <param name="set">Native position-bound creation exists.</param>
        /// <param name="change">Native amendment exists.</param>
        /// <param name="remove">Native removal exists.</param>
        /// <param name="oneWay">The adapter/selected account can manage OneWay protection.</param>
        /// <param name="hedge">The adapter/selected account can manage Hedge protection.</param>
        /// <param name="guarantee">Reduction guarantee offered by the venue.</param>
        /// <param name="triggerTick">Positive native trigger-price increment.</param>
        /// <param name="quantityStep">Positive native quantity increment.</param>
        /// <param name="supportedBases">Supported trigger-basis identities.</param>
        public PositionProtectionCapabilities(
            bool set,
            bool change,
            bool remove,
            bool oneWay,
            bool hedge,
            ReductionGuarantee guarantee,
            decimal triggerTick,
            decimal quantityStep,
            IEnumerable<ProtectionTriggerBasis> supportedBases)
        {
            // The guarantee must be a defined enum value, both increments positive and the basis
            // sequence non-null; an empty sequence is allowed.
            if (!Enum.IsDefined(typeof(ReductionGuarantee), guarantee) || triggerTick <= 0m || quantityStep <= 0m || supportedBases == null) throw new ArgumentException("Invalid protection capabilities.");
            Set = set; Change = change; Remove = remove; OneWay = oneWay; Hedge = hedge; Guarantee = guarantee; TriggerTick = triggerTick; QuantityStep = quantityStep;
            // This flag form always assumes fixed-quantity coverage and maps each enabled flag to
            // the native conditional route for its action, leaving FinalCancellationQuantity
            // false. The route-based constructor overwrites these values afterwards.
            Coverage = PositionProtectionCoverage.FixedQuantity;
            SetRoute = set ? PositionProtectionRoute.NativeConditionalCreate : PositionProtectionRoute.Unsupported;
            ChangeRoute = change ? PositionProtectionRoute.NativeConditionalAmend : PositionProtectionRoute.Unsupported;
            RemoveRoute = remove ? PositionProtectionRoute.NativeConditionalCancel : PositionProtectionRoute.Unsupported;
            bases = new HashSet<ProtectionTriggerBasis>();
            foreach (ProtectionTriggerBasis identity in supportedBases)
            {
                // Each basis is checked as it is read, so an undefined value anywhere in the
                // sequence aborts construction.
                if (!Enum.IsDefined(typeof(ProtectionTriggerBasis), identity)) throw new ArgumentException("Invalid trigger basis.");
                bases.Add(identity);
            }
        }

        /// <summary>Complete capability model with explicit create/amend/remove routes.</summary>
        public PositionProtectionCapabilities(
            TradingPositionMode mode,
            ReductionGuarantee guarantee,
            PositionProtectionCoverage coverage,
            decimal triggerTick,
            decimal quantityStep,
            IEnumerable<ProtectionTriggerBasis> supportedBases,
            PositionProtectionRoute setRoute,
            PositionProtectionRoute changeRoute,
            PositionProtectionRoute removeRoute,
            bool finalCancellationQuantity = false)
            : this(
                setRoute != PositionProtectionRoute.Unsupported,
                changeRoute != PositionProtectionRoute.Unsupported,
                removeRoute != PositionProtectionRoute.Unsupported,
                mode == TradingPositionMode.OneWay,
                mode == TradingPositionMode.Hedge,
                guarantee,
                triggerTick,
                quantityStep,
                supportedBases)
        {
            // Runs after the chained constructor has derived the flags: a route is enabled when it
            // is not Unsupported. A mode other than OneWay or Hedge leaves both mode flags false,
            // so Supports then answers false for every mode. Undefined coverage or route values
            // are rejected here.
            if (!Enum.IsDefined(typeof(PositionProtectionCoverage), coverage) || !Enum.IsDefined(typeof(PositionProtectionRoute), setRoute) || !Enum.IsDefined(typeof(PositionProtectionRoute), changeRoute) || !Enum.IsDefined(typeof(PositionProtectionRoute), removeRoute)) throw new ArgumentException("Invalid protection routes.");
            // Replaces the fixed-quantity coverage and the derived native routes from the chained
            // constructor with the explicit values.
            Coverage = coverage; SetRoute = setRoute; ChangeRoute = changeRoute; RemoveRoute = removeRoute; FinalCancellationQuantity = finalCancellationQuantity;
        }

        public bool Set { get; }
        public bool Change { get; }
        public bool Remove { get; }
        public bool OneWay { get; }
        public bool Hedge { get; }
        public ReductionGuarantee Guarantee { get; }
        public decimal TriggerTick { get; }
        public decimal QuantityStep { get; }
        public PositionProtectionCoverage Coverage { get; }
        public PositionProtectionRoute SetRoute { get; }
        public PositionProtectionRoute ChangeRoute { get; }
        public PositionProtectionRoute RemoveRoute { get; }
        /// <summary>
        /// Only the route-based constructor can set this to true; Supports needs it before it
        /// allows Change through CancelReplace.
        /// </summary>
        public bool FinalCancellationQuantity { get; }
        /// <summary>
        /// Change maps to ChangeRoute, Set to SetRoute, and every other action to RemoveRoute.
        /// Supports uses this route. It requires a listed basis, the flag for the given mode and a
        /// route other than Unsupported. The guarantee must be NativeLegClose, or NativeReduceOnly
        /// on OneWay with fixed coverage and no slot route. A NativePositionSlot route then needs
        /// NativeWholePosition coverage. Other routes need fixed coverage and the native route for
        /// the action, or for Change a CancelReplace with FinalCancellationQuantity, a native
        /// create and a native cancel.
        /// </summary>
        public PositionProtectionRoute RouteFor(PositionProtectionAction action)
            => action == PositionProtectionAction.Change ? ChangeRoute : action == PositionProtectionAction.Set ? SetRoute : RemoveRoute;
        /// <summary>Native capability of the exact selected account mode and exact route.</summary>
        public bool Supports(PositionProtectionAction action, TradingPositionMode mode, ProtectionTriggerBasis basis)
            => bases.Contains(basis) &&
               ((mode == TradingPositionMode.OneWay && OneWay) || (mode == TradingPositionMode.Hedge && Hedge)) &&
               RouteFor(action) != PositionProtectionRoute.Unsupported &&
               (Guarantee == ReductionGuarantee.NativeLegClose ||
                (Guarantee == ReductionGuarantee.NativeReduceOnly && mode == TradingPositionMode.OneWay && Coverage == PositionProtectionCoverage.FixedQuantity && RouteFor(action) != PositionProtectionRoute.NativePositionSlot)) &&
               (RouteFor(action) == PositionProtectionRoute.NativePositionSlot
                   ? Coverage == PositionProtectionCoverage.NativeWholePosition
                   : Coverage == PositionProtectionCoverage.FixedQuantity &&
                     ((action == PositionProtectionAction.Set && RouteFor(action) == PositionProtectionRoute.NativeConditionalCreate) ||
                      (action == PositionProtectionAction.Remove && RouteFor(action) == PositionProtectionRoute.NativeConditionalCancel) ||
                      (action == PositionProtectionAction.Change && (RouteFor(action) == PositionProtectionRoute.NativeConditionalAmend || (RouteFor(action) == PositionProtectionRoute.CancelReplace && FinalCancellationQuantity && SetRoute == PositionProtectionRoute.NativeConditionalCreate && RemoveRoute == PositionProtectionRoute.NativeConditionalCancel)))));
    }

    /// <summary>
    /// One captured protective command against a position: what to set, change or remove, on which
    /// route, with which workflow ids and with which prior order state. Every rule is checked in
    /// the constructor, so a constructed intent is consistent before
    /// PositionProtectionEvidencePolicy.Matches compares evidence against it.
    /// </summary>
    public sealed class PositionProtectionIntent
    {
        /// <summary>
        /// Checks run in two passes. The second pass runs after the properties are assigned, but a
        /// failure still throws, so no partly checked instance reaches the caller.
        /// </summary>
        public PositionProtectionIntent(
            OrderKey id,
            PositionKey target,
            long generation,
            long positionRevision,
            decimal coverageQuantity,
            TradingPositionMode positionMode,
            PositionProtectionRole role,
            PositionProtectionAction action,
            decimal? trigger,
            ProtectionTriggerBasis basis,
            string previousNativeId,
            long deadlineMilliseconds,
            DateTimeOffset createdAt,
            DateTimeOffset? sourceTimeFloor,
            decimal triggerTick,
            decimal quantityStep,
            PositionProtectionRoute route = PositionProtectionRoute.Unsupported,
            PositionProtectionCoverage coverage = PositionProtectionCoverage.FixedQuantity,
            ReductionGuarantee guarantee = ReductionGuarantee.NativeLegClose,
            OrderKey? parentId = null,
            OrderKey? cancelCommandId = null,
            OrderKey? replacementCommandId = null,
            decimal previousRemainingQuantity = 0m,
            decimal previousFilled = 0m,
            ProtectionTriggerBasis? previousBasis = null,
            ProtectionCommandPurpose purpose = ProtectionCommandPurpose.ManagePosition,
            ProtectionObservation observedProtection = null,
            AuthoritativeZeroPositionEvidence zeroProof = null)
        {
            // Id and target must be valid and share context and instrument, and coverage may be
            // zero only for RemoveFlatOrphan. Remove carries no trigger, while Set and Change need
            // a positive one. Set needs a null or empty previous native id, so a whitespace id
            // fails. Change and Remove need a non-blank one unless the route is
            // NativePositionSlot. Cancel and replacement ids belong only to CancelReplace. That
            // route also needs Change, no parent, a positive previous remaining quantity and three
            // distinct ids.
            if (!id.IsValid || !target.IsValid || !id.Context.Equals(target.Context) || !id.Instrument.Equals(target.Instrument) || generation <= 0 || positionRevision <= 0 || coverageQuantity < 0 || (coverageQuantity == 0 && purpose != ProtectionCommandPurpose.RemoveFlatOrphan) || deadlineMilliseconds <= 0 || triggerTick <= 0 || quantityStep <= 0 ||
                !Enum.IsDefined(typeof(PositionProtectionRole), role) || !Enum.IsDefined(typeof(PositionProtectionAction), action) || !Enum.IsDefined(typeof(ProtectionTriggerBasis), basis) ||
                (action == PositionProtectionAction.Remove ? trigger.HasValue : !trigger.HasValue || trigger.Value <= 0) || (action == PositionProtectionAction.Set ? !String.IsNullOrEmpty(previousNativeId) : route != PositionProtectionRoute.NativePositionSlot && String.IsNullOrWhiteSpace(previousNativeId)) ||
                positionMode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(TradingPositionMode), positionMode) || !Enum.IsDefined(typeof(PositionProtectionRoute), route) ||
                !Enum.IsDefined(typeof(PositionProtectionCoverage), coverage) || !Enum.IsDefined(typeof(ReductionGuarantee), guarantee) ||
                previousRemainingQuantity < 0 || previousFilled < 0 || (previousBasis.HasValue && !Enum.IsDefined(typeof(ProtectionTriggerBasis), previousBasis.Value)) ||
                (parentId.HasValue && parentId.Value.Equals(id)) || (route != PositionProtectionRoute.CancelReplace && (cancelCommandId.HasValue || replacementCommandId.HasValue)) ||
                (route == PositionProtectionRoute.CancelReplace && (action != PositionProtectionAction.Change || parentId.HasValue || !cancelCommandId.HasValue || !replacementCommandId.HasValue || previousRemainingQuantity <= 0 || cancelCommandId.Value.Equals(id) || replacementCommandId.Value.Equals(id) || cancelCommandId.Value.Equals(replacementCommandId.Value))))
                throw new ArgumentException("Invalid captured protection intent.");
            // Each workflow id that is present must be valid and belong to the same context and
            // instrument as the command id; absent ones are skipped.
            foreach (OrderKey? workflowId in new[] { parentId, cancelCommandId, replacementCommandId })
            {
                if (workflowId.HasValue && (!workflowId.Value.IsValid || !workflowId.Value.Context.Equals(id.Context) || !workflowId.Value.Instrument.Equals(id.Instrument)))
                    throw new ArgumentException("Foreign protection workflow identity.");
            }
            Id = id; Target = target; Generation = generation; PositionRevision = positionRevision; CoverageQuantity = coverageQuantity; PositionMode = positionMode; Role = role; Action = action;
            Trigger = trigger; Basis = basis; PreviousNativeId = previousNativeId; DeadlineMilliseconds = deadlineMilliseconds; CreatedAt = createdAt;
            SourceTimeFloor = sourceTimeFloor; TriggerTick = triggerTick; QuantityStep = quantityStep; Route = route; Coverage = coverage; Guarantee = guarantee; ParentId = parentId;
            // A missing previous basis defaults to the current basis, so PreviousBasis always has
            // a value.
            CancelCommandId = cancelCommandId; ReplacementCommandId = replacementCommandId; PreviousRemainingQuantity = previousRemainingQuantity; PreviousFilled = previousFilled; PreviousBasis = previousBasis ?? basis;
            // Observed protection, when supplied, must describe the same target, role and mode,
            // and must not be removed. RemoveFlatOrphan also needs a Remove action, zero coverage,
            // an observation and a zero-position proof. The proof must agree on target,
            // generation, position revision, mode and native position binding. ManagePosition must
            // come without a proof.
            if (!Enum.IsDefined(typeof(ProtectionCommandPurpose), purpose) ||
                (observedProtection != null && (!observedProtection.Identity.Target.Equals(target) ||
                    observedProtection.Identity.Role != role || observedProtection.Identity.PositionMode != positionMode ||
                    observedProtection.Removed)) ||
                (purpose == ProtectionCommandPurpose.RemoveFlatOrphan && (action != PositionProtectionAction.Remove || coverageQuantity != 0 || observedProtection == null || zeroProof == null || !zeroProof.Target.Equals(target) || zeroProof.Generation != generation ||
                    zeroProof.PositionRevision != positionRevision || zeroProof.PositionMode != positionMode || zeroProof.NativePositionBinding != observedProtection.Identity.NativePositionBinding)) ||
                (purpose == ProtectionCommandPurpose.ManagePosition && zeroProof != null))
                throw new ArgumentException("Invalid observed/zero command capture.");
            Purpose = purpose; ObservedProtection = observedProtection; ZeroProof = zeroProof;
        }
        public OrderKey Id { get; }
        public PositionKey Target { get; }
        public long Generation { get; }
        public long PositionRevision { get; }
        public decimal CoverageQuantity { get; }
        public TradingPositionMode PositionMode { get; }
        public PositionProtectionRole Role { get; }
        public PositionProtectionAction Action { get; }
        public decimal? Trigger { get; }
        public ProtectionTriggerBasis Basis { get; }
        public string PreviousNativeId { get; }
        /// <summary>
        /// Only required to be positive; it is not compared with any clock here.
        /// </summary>
        public long DeadlineMilliseconds { get; }
        public DateTimeOffset CreatedAt { get; }
        public DateTimeOffset? SourceTimeFloor { get; }
        public decimal TriggerTick { get; }
        public decimal QuantityStep { get; }
        public PositionProtectionRoute Route { get; }
        public PositionProtectionCoverage Coverage { get; }
        public ReductionGuarantee Guarantee { get; }
        public OrderKey? ParentId { get; }
        public OrderKey? CancelCommandId { get; }
        /// <summary>Cancel-replace operations have independent cancel and replacement command identities. Other routes must leave this empty.</summary>
        public OrderKey? ReplacementCommandId { get; }
        /// <summary>
        /// Used with PreviousFilled by Matches to bound the final filled quantity on removal;
        /// CancelReplace requires it to be positive.
        /// </summary>
        public decimal PreviousRemainingQuantity { get; }
        public decimal PreviousFilled { get; }
        public ProtectionTriggerBasis PreviousBasis { get; }
        /// <summary>Managed refresh by default; RemoveFlatOrphan requires exact proof, zero quantity and a remove action.</summary>
        public ProtectionCommandPurpose Purpose { get; }
        public ProtectionObservation ObservedProtection { get; }
        public AuthoritativeZeroPositionEvidence ZeroProof { get; }
    }
}
