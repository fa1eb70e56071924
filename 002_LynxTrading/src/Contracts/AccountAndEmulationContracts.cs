/*
 * Records each step of an account-configuration change as an immutable, validated object that must
 * agree with the step before it. AccountConfigurationCapabilities captures what one position leg's
 * native setting allows and may carry an AccountConfigurationMutationReadiness snapshot of
 * positions and open orders. An AccountConfigurationIntent is built from capabilities and carries
 * exactly one operation's argument. AccountConfigurationEvidence is an observation that Proves an
 * intent took effect, and AccountConfigurationRecord ties an intent to a journal checkpoint plus
 * an optional receipt and evidence. Each constructor checks its link to the earlier object, and
 * timing checks use millisecond values supplied by the caller.
 */
using System;
using Lynx.Trading;

namespace Lynx.Trading.Contracts
{
    /// <summary>Scoped position and order observations that gate an account-configuration mutation.</summary>
    public sealed class AccountConfigurationMutationReadiness
    {
        public AccountConfigurationMutationReadiness(TradingContext context, AccountConfigurationScope scope,
            InstrumentKey? instrument, long generation, long positionRevision, long positionDeadlineMilliseconds,
            long positionObservedMilliseconds, string positionSource, bool positionsComplete, bool flatPositions,
            long orderRevision, long orderDeadlineMilliseconds, long orderObservedMilliseconds, string orderSource,
            bool ordersComplete, bool noOpenOrders, long maximumObservationIntervalMilliseconds,
            string accountType, string productScope, AccountConfigurationAdmissionBasis admissionBasis)
        {
            // Scope must be InstrumentMargin, InstrumentPositionMode or AccountGlobal.
            // AccountGlobal must have no instrument, and the other two need one on the context's
            // venue. Generation and revisions must be positive and observation times non-negative.
            // Each deadline must be strictly later than its observation, sources and provenance
            // must be non-blank, and the interval must be 1 to 5000 milliseconds. Any failure
            // throws the same generic ArgumentException.
            if (!context.IsValid || generation <= 0 || scope is not AccountConfigurationScope.InstrumentMargin
                and not AccountConfigurationScope.InstrumentPositionMode and not AccountConfigurationScope.AccountGlobal ||
                (scope == AccountConfigurationScope.AccountGlobal ? instrument is not null : instrument is null || !context.Accepts(instrument.Value)) ||
                positionRevision <= 0 || orderRevision <= 0 || positionObservedMilliseconds < 0 || orderObservedMilliseconds < 0 ||
                positionDeadlineMilliseconds <= positionObservedMilliseconds || orderDeadlineMilliseconds <= orderObservedMilliseconds ||
                string.IsNullOrWhiteSpace(positionSource) || string.IsNullOrWhiteSpace(orderSource) ||
                string.IsNullOrWhiteSpace(accountType) || string.IsNullOrWhiteSpace(productScope) || !KnownProvenance(accountType) ||
                !KnownProvenance(productScope) || maximumObservationIntervalMilliseconds <= 0 || maximumObservationIntervalMilliseconds > 5000 ||
                !Enum.IsDefined(typeof(AccountConfigurationAdmissionBasis), admissionBasis)) throw new ArgumentException("Invalid scoped mutation observations.");
            Context = context; Scope = scope; Instrument = instrument;
            Generation = generation; PositionRevision = positionRevision; PositionDeadlineMilliseconds = positionDeadlineMilliseconds;
            PositionObservedMilliseconds = positionObservedMilliseconds; PositionSource = positionSource;
            PositionsComplete = positionsComplete; FlatPositions = flatPositions; OrderRevision = orderRevision;
            OrderDeadlineMilliseconds = orderDeadlineMilliseconds; OrderObservedMilliseconds = orderObservedMilliseconds;
            OrderSource = orderSource; OrdersComplete = ordersComplete; NoOpenOrders = noOpenOrders;
            MaximumObservationIntervalMilliseconds = maximumObservationIntervalMilliseconds;
            AccountType = accountType; ProductScope = productScope; AdmissionBasis = admissionBasis;
        }
        /// <summary>
        /// Provenance is rejected when, after trimming and ignoring case, it reads unknown or
        /// unavailable, so " Unknown " fails too.
        /// </summary>
        private static bool KnownProvenance(string value) => !string.Equals(value?.Trim(), "unknown", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value?.Trim(), "unavailable", StringComparison.OrdinalIgnoreCase);
        public TradingContext Context { get; }
        public AccountConfigurationScope Scope { get; }
        public InstrumentKey? Instrument { get; }
        public long Generation { get; }
        public long PositionRevision { get; }
        public long PositionDeadlineMilliseconds { get; }
        public long PositionObservedMilliseconds { get; }
        public string PositionSource { get; }
        /// <summary>
        /// The completeness and flatness flags are stored without checks. False values pass the
        /// constructor and only make Ready return false.
        /// </summary>
        public bool PositionsComplete { get; }
        public bool FlatPositions { get; }
        public long OrderRevision { get; }
        public long OrderDeadlineMilliseconds { get; }
        public long OrderObservedMilliseconds { get; }
        public string OrderSource { get; }
        public bool OrdersComplete { get; }
        public bool NoOpenOrders { get; }
        /// <summary>
        /// Ready applies this bound twice: to the gap between the two observations and to the age
        /// of the older one at now. Example with positions seen at 1000, orders at 1800, bound 1000
        /// and deadlines 3000: the gap of 800 passes; now 2000 gives age 1000 and is ready; now
        /// 2001 gives 1001 and is not; any now before 1800 also fails.
        /// </summary>
        public long MaximumObservationIntervalMilliseconds { get; }
        public string AccountType { get; }
        public string ProductScope { get; }
        /// <summary>
        /// Ready returns false for any basis other than RejectAffectedPositionsOrOrders, whatever
        /// the observations show.
        /// </summary>
        public AccountConfigurationAdmissionBasis AdmissionBasis { get; }
        /// <summary>Returns true only for a policy that positively proves affected positions and orders are absent.</summary>
        public bool Ready(long now) => AdmissionBasis == AccountConfigurationAdmissionBasis.RejectAffectedPositionsOrOrders &&
            PositionsComplete && FlatPositions && OrdersComplete && NoOpenOrders && now >= PositionObservedMilliseconds &&
            now >= OrderObservedMilliseconds && now < PositionDeadlineMilliseconds && now < OrderDeadlineMilliseconds &&
            Math.Max(PositionObservedMilliseconds, OrderObservedMilliseconds) - Math.Min(PositionObservedMilliseconds, OrderObservedMilliseconds) <= MaximumObservationIntervalMilliseconds &&
            now - Math.Min(PositionObservedMilliseconds, OrderObservedMilliseconds) <= MaximumObservationIntervalMilliseconds;
        /// <summary>
        /// Links this snapshot to capabilities by context, generation and scope. For instrument
        /// scopes it compares only the target's instrument, not its side, and AccountGlobal
        /// requires no instrument. The capabilities constructor calls it on itself.
        /// </summary>
        public bool Matches(AccountConfigurationCapabilities capabilities) => capabilities is not null && Context.Equals(capabilities.Target.Context) &&
            Generation == capabilities.Generation && Scope == capabilities.Scope && (Scope == AccountConfigurationScope.AccountGlobal
                ? !Instrument.HasValue : Instrument.HasValue && Instrument.Value.Equals(capabilities.Target.Instrument));
    }

    /// <summary>Observed current position leg's exactly supported native position-configuration domain.</summary>
    public sealed class AccountConfigurationCapabilities
    {
        public AccountConfigurationCapabilities(PositionKey target, TradingPositionMode mode, AccountConfigurationScope scope,
            string nativeBinding, long generation, long revision, long deadlineMilliseconds, string source,
            bool leverage, decimal minimumLeverage, decimal maximumLeverage, decimal leverageStep, bool marginMode = false,
            bool positionMode = false, AccountConfigurationMutationReadiness? mutationReadiness = null,
            TradingMarginMode currentMarginMode = TradingMarginMode.Unknown)
        {
            // InstrumentShared scope is allowed only with one-way mode. Leverage bounds are
            // checked only when leverage is supported: minimum positive, maximum not below
            // minimum, step positive. Otherwise the numbers are stored unchecked.
            if (!target.IsValid || mode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(TradingPositionMode), mode) ||
                !Enum.IsDefined(typeof(AccountConfigurationScope), scope) || scope == AccountConfigurationScope.InstrumentShared &&
                mode != TradingPositionMode.OneWay || string.IsNullOrWhiteSpace(nativeBinding) || generation <= 0 || revision <= 0 ||
                deadlineMilliseconds <= 0 || string.IsNullOrWhiteSpace(source) || leverage && (minimumLeverage <= 0 || maximumLeverage < minimumLeverage || leverageStep <= 0))
                throw new ArgumentException("Invalid actual configuration limits.");
            // Properties are assigned before the second check because
            // mutationReadiness.Matches(this) reads Target, Generation and Scope from this object;
            // checking earlier would compare against unset values.
            Target = target; PositionMode = mode; Scope = scope; NativeBinding = nativeBinding; Generation = generation; Revision = revision;
            DeadlineMilliseconds = deadlineMilliseconds; Source = source; Leverage = leverage; MinimumLeverage = minimumLeverage;
            MaximumLeverage = maximumLeverage; LeverageStep = leverageStep; MarginMode = marginMode; PositionModeMutation = positionMode;
            MutationReadiness = mutationReadiness; CurrentMarginMode = currentMarginMode;
            // The leverage test relies on the numeric order of AccountConfigurationScope: leverage
            // is refused for InstrumentMargin and every later value. Margin-mode changes need
            // InstrumentMargin or AccountGlobal, and position-mode changes need
            // InstrumentPositionMode or AccountGlobal. A readiness snapshot must match this
            // object, and since its own scope is limited to three values, having one also limits
            // Scope.
            if (!Enum.IsDefined(typeof(TradingMarginMode), currentMarginMode) || leverage && scope >= AccountConfigurationScope.InstrumentMargin || marginMode &&
                scope != AccountConfigurationScope.InstrumentMargin && scope != AccountConfigurationScope.AccountGlobal ||
                positionMode && scope != AccountConfigurationScope.InstrumentPositionMode && scope != AccountConfigurationScope.AccountGlobal ||
                mutationReadiness is not null && !mutationReadiness.Matches(this)) throw new ArgumentException("Operation does not match native configuration extent.");
        }
        public PositionKey Target { get; }
        public TradingPositionMode PositionMode { get; }
        public AccountConfigurationScope Scope { get; }
        public string NativeBinding { get; }
        public long Generation { get; }
        public long Revision { get; }
        public long DeadlineMilliseconds { get; }
        public string Source { get; }
        public bool Leverage { get; }
        public decimal MinimumLeverage { get; }
        public decimal MaximumLeverage { get; }
        public decimal LeverageStep { get; }
        public bool MarginMode { get; }
        public bool PositionModeMutation { get; }
        public TradingMarginMode CurrentMarginMode { get; }
        public AccountConfigurationMutationReadiness? MutationReadiness { get; }
        /// <summary>
        /// SetMarginMode and SetPositionMode need a readiness snapshot whose basis is
        /// RejectAffectedPositionsOrOrders, so a null snapshot gives false. Margin mode also needs
        /// a known current margin mode. Only the basis is checked here, not Ready's timing.
        /// SetLeverage depends on the Leverage flag alone, and any other operation gives false.
        /// </summary>
        public bool Supports(AccountConfigurationOperation operation) => operation switch
        {
            AccountConfigurationOperation.SetMarginMode => MarginMode && CurrentMarginMode != TradingMarginMode.Unknown &&
                MutationReadiness?.AdmissionBasis == AccountConfigurationAdmissionBasis.RejectAffectedPositionsOrOrders,
            AccountConfigurationOperation.SetLeverage => Leverage,
            _ => operation == AccountConfigurationOperation.SetPositionMode && PositionModeMutation &&
                MutationReadiness?.AdmissionBasis == AccountConfigurationAdmissionBasis.RejectAffectedPositionsOrOrders
        };
        /// <summary>
        /// Accepts values on the step grid that starts at MinimumLeverage, using an exact decimal
        /// remainder. With minimum 1, maximum 20 and step 0.5: 2.5 leaves remainder 0 and passes,
        /// 2.2 leaves 0.2 and fails, and 20.5 is above the maximum.
        /// </summary>
        public bool AllowsLeverage(decimal value) => Leverage && value >= MinimumLeverage && value <= MaximumLeverage &&
            (value - MinimumLeverage) % LeverageStep == 0;
    }

    /// <summary>One idempotent position-configuration intent.</summary>
    public sealed class AccountConfigurationIntent
    {
        public AccountConfigurationIntent(OrderKey id, AccountConfigurationCapabilities capabilities,
            long positionRevision, long deadlineMilliseconds, DateTimeOffset createdAt, AccountConfigurationOperation operation,
            decimal? requestedLeverage = null, TradingMarginMode? requestedMarginMode = null,
            TradingPositionMode? requestedPositionMode = null)
        {
            // Capabilities is null-checked first because the next check reads its Target.
            Capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
            // The id must share context and instrument with the capabilities' target; OrderKey has
            // no side, so the leg is not compared. Each operation allows only its own argument: a
            // positive leverage for SetLeverage, a defined non-Unknown margin mode for
            // SetMarginMode, and a defined non-Unknown position mode for any other defined
            // operation, with the other arguments null. Supports and AllowsLeverage are not called
            // here.
            if (!id.IsValid || !id.Context.Equals(capabilities.Target.Context) || !id.Instrument.Equals(capabilities.Target.Instrument) ||
                positionRevision <= 0 || deadlineMilliseconds <= 0 || !Enum.IsDefined(typeof(AccountConfigurationOperation), operation) ||
                (operation == AccountConfigurationOperation.SetLeverage && (requestedLeverage is null || requestedLeverage <= 0 || requestedMarginMode is not null || requestedPositionMode is not null)) ||
                (operation == AccountConfigurationOperation.SetMarginMode && (requestedLeverage is not null || requestedMarginMode is null ||
                    requestedMarginMode == TradingMarginMode.Unknown || !Enum.IsDefined(typeof(TradingMarginMode), requestedMarginMode.Value) || requestedPositionMode is not null)) ||
                (operation != AccountConfigurationOperation.SetLeverage && operation != AccountConfigurationOperation.SetMarginMode && (requestedLeverage is not null || requestedMarginMode is not null ||
                    requestedPositionMode is null || requestedPositionMode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(TradingPositionMode), requestedPositionMode.Value))))
                throw new ArgumentException("Invalid explicit configuration request.");
            Id = id; PositionRevision = positionRevision; DeadlineMilliseconds = deadlineMilliseconds; CreatedAt = createdAt;
            Operation = operation; RequestedLeverage = requestedLeverage; RequestedMarginMode = requestedMarginMode; RequestedPositionMode = requestedPositionMode;
        }
        public OrderKey Id { get; }
        /// <summary>
        /// Target, Generation and PositionMode are read through Capabilities, so they always agree
        /// with the snapshot the intent was built from.
        /// </summary>
        public PositionKey Target => Capabilities.Target;
        public long Generation => Capabilities.Generation;
        public TradingPositionMode PositionMode => Capabilities.PositionMode;
        public long PositionRevision { get; }
        public long DeadlineMilliseconds { get; }
        public DateTimeOffset CreatedAt { get; }
        public AccountConfigurationOperation Operation { get; }
        public decimal? RequestedLeverage { get; }
        public TradingMarginMode? RequestedMarginMode { get; }
        public TradingPositionMode? RequestedPositionMode { get; }
        public AccountConfigurationCapabilities Capabilities { get; }
    }

    /// <summary>Observation identifying and concretely matching a configuration mutation.</summary>
    public sealed class AccountConfigurationEvidence
    {
        public AccountConfigurationEvidence(OrderKey commandId, PositionKey target, long generation, long revision,
            long deadlineMilliseconds, TradingPositionMode positionMode, AccountConfigurationScope scope,
            string nativeBinding, decimal? actualLegLeverage, decimal? actualLongLeverage, decimal? actualShortLeverage, TradingMarginMode actualMarginMode,
            string source, OrderEvidenceAuthority authority, DateTimeOffset? sourceTime, DateTimeOffset observedAt, decimal? actualSharedLeverage = null)
        {
            // Lifted comparisons such as actualLegLeverage <= 0 are false for null, so each
            // leverage may be absent but must be positive when present.
            if (!commandId.IsValid || !target.IsValid || !commandId.Context.Equals(target.Context) || !commandId.Instrument.Equals(target.Instrument) ||
                generation <= 0 || revision <= 0 || deadlineMilliseconds <= 0 || positionMode == TradingPositionMode.Unknown || !Enum.IsDefined(typeof(TradingPositionMode), positionMode) ||
                !Enum.IsDefined(typeof(AccountConfigurationScope), scope) || string.IsNullOrWhiteSpace(nativeBinding) || actualLegLeverage <= 0 || actualLongLeverage <= 0 || actualShortLeverage <= 0 ||
                !Enum.IsDefined(typeof(TradingMarginMode), actualMarginMode) || string.IsNullOrWhiteSpace(source) || !Enum.IsDefined(typeof(OrderEvidenceAuthority), authority))
                throw new ArgumentException("Invalid actual configuration evidence.");
            // InstrumentShared again requires one-way mode, as in capabilities, and a shared
            // leverage that is present must be positive.
            if ((scope == AccountConfigurationScope.InstrumentShared && positionMode != TradingPositionMode.OneWay) ||
                actualSharedLeverage <= 0)
                throw new ArgumentException("Invalid shared native setting.");
            CommandId = commandId; Target = target; Generation = generation; Revision = revision; DeadlineMilliseconds = deadlineMilliseconds;
            PositionMode = positionMode; Scope = scope; NativeBinding = nativeBinding; ActualLegLeverage = actualLegLeverage;
            ActualLongLeverage = actualLongLeverage; ActualShortLeverage = actualShortLeverage; ActualSharedLeverage = actualSharedLeverage;
            ActualMarginMode = actualMarginMode; Source = source; Authority = authority; SourceTime = sourceTime; ObservedAt = observedAt;
        }
        public OrderKey CommandId { get; }
        public PositionKey Target { get; }
        public long Generation { get; }
        public long Revision { get; }
        public long DeadlineMilliseconds { get; }
        public TradingPositionMode PositionMode { get; }
        public AccountConfigurationScope Scope { get; }
        public string NativeBinding { get; }
        public decimal? ActualLegLeverage { get; }
        public decimal? ActualLongLeverage { get; }
        public decimal? ActualShortLeverage { get; }
        public decimal? ActualSharedLeverage { get; }
        public TradingMarginMode ActualMarginMode { get; }
        public string Source { get; }
        public OrderEvidenceAuthority Authority { get; }
        public DateTimeOffset? SourceTime { get; }
        public DateTimeOffset ObservedAt { get; }
        /// <summary>
        /// Needs the same command id and target leg, plus the scope and native binding of the
        /// intent's capabilities; generation, revision, authority and times are not compared.
        /// Margin-mode and leverage proofs also require the same position mode as the intent. For
        /// leverage, InstrumentLeg compares the leg value, InstrumentShared compares the shared
        /// value, and any other scope needs long and short both equal. For example, a request of 10
        /// with long 10 and short 20 fails. A null value never equals the request.
        /// </summary>
        public bool Proves(AccountConfigurationIntent intent) => CommandId.Equals(intent.Id) && Target.Equals(intent.Target) && Scope == intent.Capabilities.Scope && NativeBinding == intent.Capabilities.NativeBinding && (intent.Operation switch
        {
            AccountConfigurationOperation.SetPositionMode => intent.RequestedPositionMode == PositionMode,
            AccountConfigurationOperation.SetMarginMode => PositionMode == intent.PositionMode && ActualMarginMode == intent.RequestedMarginMode,
            AccountConfigurationOperation.SetLeverage => PositionMode == intent.PositionMode && (Scope == AccountConfigurationScope.PositionLeg
                ? ActualLegLeverage == intent.RequestedLeverage : Scope == AccountConfigurationScope.InstrumentShared ? ActualSharedLeverage == intent.RequestedLeverage
                : ActualLongLeverage == intent.RequestedLeverage && ActualShortLeverage == intent.RequestedLeverage),
            _ => false
        });
    }

    /// <summary>Fully idempotent account-configuration command state.</summary>
    public sealed class AccountConfigurationRecord
    {
        public AccountConfigurationRecord(AccountConfigurationIntent intent, JournalCheckpoint checkpoint,
            DispatchReceipt? receipt = null, AccountConfigurationEvidence? evidence = null)
        {
            Intent = intent ?? throw new ArgumentNullException(nameof(intent));
            // Checkpoint must be a defined JournalCheckpoint. A receipt must carry the intent's
            // command id, and evidence must prove the intent, so a record never pairs an intent
            // with another command's results. Receipt and evidence may each be absent at any
            // checkpoint.
            if (!Enum.IsDefined(typeof(JournalCheckpoint), checkpoint) || receipt is not null && !receipt.CommandId.Equals(intent.Id) || evidence is not null && !evidence.Proves(intent))
                throw new ArgumentException("Invalid configuration record.");
            Checkpoint = checkpoint; Receipt = receipt; Evidence = evidence;
        }
        public AccountConfigurationIntent Intent { get; }
        public JournalCheckpoint Checkpoint { get; }
        public DispatchReceipt? Receipt { get; }
        public AccountConfigurationEvidence? Evidence { get; }
    }
}
