/*
 * Computes trailing stop-loss and decaying take-profit prices for one open position, then drives a
 * guarded state machine that plans a change, executes it and confirms it. Plan checks a fresh REST
 * account snapshot and a recent quote, then calls Evaluate. It returns a DynamicExitPlan and keeps
 * it as the only plan that BeginExecution or BeginCrossedExit will accept. MatchesExecution then
 * checks the outgoing command against that plan. CompleteExecution either adopts the confirmed
 * protection and returns to Active, or leaves the strategy in Unknown, ReviewRequired or Stopped.
 */
using System;
using Lynx.Trading;

namespace Lynx.Trading
{
    /// <summary>
    /// Result of one evaluation. Valid is false whenever inputs or outputs were unusable, and then
    /// the prices are the unchanged inputs.
    /// </summary>
    public readonly struct DynamicExitResult
    {
        public readonly float StopLoss; public readonly float TakeProfit; public readonly bool Valid;
        public DynamicExitResult(float sl, float tp, bool valid) { StopLoss = sl; TakeProfit = tp; Valid = valid; }
    }

    public static class DynamicExitPolicy
    {
        /// <summary>
        /// True only for ordinary numbers, so NaN and both infinities are rejected.
        /// </summary>
        static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }

        /// <summary>
        /// Pure calculation on floats. Trailing can only tighten the stop, and decay moves the
        /// take-profit linearly from initialTakeProfit toward a terminal price. A manual
        /// take-profit turns decay off entirely.
        /// </summary>
        public static DynamicExitResult Evaluate(bool isLong, float entry, float best, float mark, float stopLoss, float takeProfit, float initialTakeProfit, float ageSeconds, bool manualTakeProfit, DynamicExitSettings settings)
        {
            var unchanged = new DynamicExitResult(stopLoss, takeProfit, false);
            // Any non-finite or out-of-range core input returns the inputs unchanged with Valid
            // false. Zero stop or take is allowed here and means that leg is absent.
            if (!Finite(entry) || entry <= 0 || !Finite(mark) || mark <= 0 || !Finite(stopLoss) || stopLoss < 0 || !Finite(takeProfit) || takeProfit < 0) return unchanged;
            // Trailing inputs are checked only when trailing is on. The distance must lie in (0,
            // 25] percent.
            if (settings.Trailing) { if (!Finite(best) || best <= 0 || !Finite(settings.ActivationPercent) || settings.ActivationPercent < 0 || !Finite(settings.DistancePercent) || settings.DistancePercent <= 0 || settings.DistancePercent > 25) return unchanged; }
            // Decay inputs are validated only when decay will actually run, so settings for a
            // manual take-profit are ignored.
            if (settings.Decay && !manualTakeProfit) { if (!Finite(initialTakeProfit) || initialTakeProfit <= 0 || !Finite(ageSeconds) || !Finite(settings.DelaySeconds) || settings.DelaySeconds < 0 || !Finite(settings.TargetPercent) || settings.TargetPercent <= 0 || settings.TargetPercent > 100 || !Finite(settings.DurationSeconds) || settings.DurationSeconds <= 0) return unchanged; }
            float sl = stopLoss; float tp = takeProfit;
            if (settings.Trailing)
            {
                // Profit is measured at the best price reached, not at the current mark.
                var profit = isLong ? (best - entry) / entry : (entry - best) / entry;
                // Example for a long: entry 100, best 110 gives profit 0.10, which meets an
                // activation of 5 percent (0.05).
                if (profit >= settings.ActivationPercent * 0.01f)
                {
                    var distance = settings.DistancePercent * 0.01f;
                    // Example for a long: distance 2 percent, best 110, candidate 110 × 0.98 =
                    // 107.8. The 0.0001 floor keeps the factor positive.
                    var candidate = isLong ? best * Math.Max(0.0001f, 1f - distance) : best * (1f + distance);
                    // A long stop only rises and a short stop only falls, and the candidate is
                    // capped at the mark so the stop is never placed beyond the current price.
                    // With mark 108, the long example gives max(oldStop, min(107.8, 108)) = 107.8.
                    sl = isLong ? Math.Max(sl, Math.Min(candidate, mark)) : Math.Min(sl, Math.Max(candidate, mark));
                }
            }
            if (settings.Decay && !manualTakeProfit && ageSeconds >= settings.DelaySeconds)
            {
                // Progress is clamped to [0, 1], so after delay plus duration the target stays at
                // the terminal price. Example: delay 60, duration 600, age 360 gives progress 0.5.
                var progress = Math.Max(0, Math.Min(1, (ageSeconds - settings.DelaySeconds) / settings.DurationSeconds));
                var extreme = settings.TargetPercent * 0.01f;
                // The terminal price is entry moved by TargetPercent in the profitable direction.
                // For a short with 100 percent the factor would be zero, so the 0.0001 floor keeps
                // it positive.
                var terminal = isLong ? entry * (1f + extreme) : entry * Math.Max(0.0001f, 1f - extreme);
                // Linear interpolation. Initial 120 and terminal 102 (entry 100, target 2 percent)
                // at progress 0.5 give 111.
                tp = initialTakeProfit + ((terminal - initialTakeProfit) * progress);
            }
            // A final check catches arithmetic that overflowed to infinity or produced NaN.
            if (!Finite(sl) || !Finite(tp)) return unchanged;
            return new DynamicExitResult(sl, tp, true);
        }
    }

    /// <summary>
    /// Immutable proposal tied to the account revision it was computed from. A StopLoss or
    /// TakeProfit of 0 means that leg does not change.
    /// </summary>
    public sealed class DynamicExitPlan
    {
        public PositionKey Position { get; }
        public TradingPositionMode PositionMode { get; }
        public string ExchangeId { get; }
        public string RunId { get; }
        public long Revision { get; }
        public decimal StopLoss { get; }
        public decimal TakeProfit { get; }
        /// <summary>
        /// True when the new take-profit is already at or beyond the take price. Such a plan must
        /// be carried out as a reduce-only close limit through BeginCrossedExit.
        /// </summary>
        public bool TakeProfitCrossed { get; }
        internal DynamicExitPlan(DynamicExitStrategy state, long revision, decimal sl, decimal tp, bool crossed)
        { Position = state.Position; PositionMode = state.PositionMode; ExchangeId = state.ExchangeId; RunId = state.RunId; Revision = revision; StopLoss = sl; TakeProfit = tp; TakeProfitCrossed = crossed; }
    }

    public sealed class DynamicExitStrategy
    {
        /// <summary>
        /// latestPlan is the single plan Begin* will accept, compared by reference. executingPlan
        /// holds the plan whose command awaits confirmation.
        /// </summary>
        DynamicExitPlan latestPlan, executingPlan;
        /// <summary>
        /// executingStop chooses which protection leg is being changed. executingExit marks a
        /// crossed take-profit close instead of a protection update.
        /// </summary>
        bool executingStop, executingExit;
        /// <summary>
        /// Client order id used to find the close limit in the confirming snapshot.
        /// </summary>
        string executingClient;
        /// <summary>
        /// Stop, take or limit price the command must carry and the account must later show.
        /// </summary>
        decimal executingTarget;
        public PositionKey Position { get; }
        public TradingPositionMode PositionMode { get; }
        public string ExchangeId { get; }
        public string RunId { get; }
        public decimal Quantity { get; }
        public decimal Entry { get; }
        /// <summary>
        /// ExpectedStop and ExpectedTake are the protection prices the account must show. They
        /// change only after CompleteExecution confirms a new value.
        /// </summary>
        public decimal ExpectedStop { get; private set; }
        public decimal ExpectedTake { get; private set; }
        public decimal InitialTake { get; }
        public DynamicExitPriceBasis StopBasis { get; }
        public DynamicExitPriceBasis TakeBasis { get; }
        /// <summary>
        /// Most favourable price seen so far. It starts at Entry or at a restored value.
        /// </summary>
        public decimal Best { get; private set; }
        public long StartedMs { get; }
        public long LastQuoteMs { get; private set; }
        public long LastRevision { get; private set; }
        public DynamicExitSettings Settings { get; }
        public DynamicExitPhase Phase { get; private set; }
        public string Reason { get; private set; }

        /// <summary>
        /// Requires a positive position with an entry price and an exchange id. Every enabled
        /// feature needs existing protection: a stop for trailing and a take-profit for decay.
        /// </summary>
        public DynamicExitStrategy(AccountPosition position, DynamicExitSettings settings, long startedMs, string runId, bool recovered = false, decimal? savedBest = null, decimal? initialTake = null, DynamicExitPriceBasis stopBasis = DynamicExitPriceBasis.Last, DynamicExitPriceBasis takeBasis = DynamicExitPriceBasis.Last, TradingPositionMode positionMode = TradingPositionMode.Unknown)
        {
            if (position == null || string.IsNullOrWhiteSpace(position.ExchangeId) || position.Quantity <= 0 || !(position.EntryPrice > 0) || startedMs <= 0 || string.IsNullOrWhiteSpace(runId) || !(settings.Trailing || settings.Decay) || settings.Trailing && !(position.StopLoss > 0) || settings.Decay && !(position.TakeProfit > 0)) throw new ArgumentException("Strategy requires an exact position and observed protection.");
            if (!Enum.IsDefined(typeof(DynamicExitPriceBasis), stopBasis) || !Enum.IsDefined(typeof(DynamicExitPriceBasis), takeBasis)) throw new ArgumentException("Invalid price basis.");
            if (!Enum.IsDefined(typeof(TradingPositionMode), positionMode)) throw new ArgumentException("Invalid position mode.");
            PositionMode = positionMode;
            StopBasis = stopBasis; TakeBasis = takeBasis;
            Position = position.Key; ExchangeId = position.ExchangeId; Quantity = position.Quantity;
            Entry = position.EntryPrice.Value; ExpectedStop = position.StopLoss.GetValueOrDefault(); ExpectedTake = position.TakeProfit.GetValueOrDefault();
            InitialTake = initialTake ?? ExpectedTake; Best = savedBest ?? Entry; Settings = settings; StartedMs = startedMs; RunId = runId;
            // Checks restored values with a dry Evaluate at mark = Entry and age 0. It also
            // requires Best to be no worse than Entry, so a long's Best cannot be below Entry.
            if (Settings.Decay && InitialTake <= 0 || Best <= 0 || (Position.Side == PositionSide.Long ? Best < Entry : Best > Entry) || !DynamicExitPolicy.Evaluate(Position.Side == PositionSide.Long, (float)Entry, (float)Best, (float)Entry, (float)ExpectedStop, (float)ExpectedTake, (float)InitialTake, 0f, false, settings).Valid) throw new ArgumentException("Invalid strategy settings or saved observations.");
            // A recovered strategy starts in ReviewRequired. Plan acts only in Active, and inside
            // this class only the constructor and CompleteExecution set Active.
            Phase = recovered ? DynamicExitPhase.ReviewRequired : DynamicExitPhase.Active;
            Reason = recovered ? "Saved strategy requires explicit review; no automatic resume." : "Active";
        }

        /// <summary>
        /// Hands the current plan to execution for one protection leg. The snapshot must be the one
        /// the plan was built from and must still show the original position and protection.
        /// </summary>
        public void BeginExecution(DynamicExitPlan plan, bool stop, decimal target, TradingAccountSnapshot snapshot)
        {
            // For a take-profit update the plan must not be crossed, because a crossed target has
            // to go through BeginCrossedExit.
            if (Phase != DynamicExitPhase.Active || plan == null || !ReferenceEquals(plan, latestPlan) || snapshot == null || snapshot.Revision != plan.Revision || !snapshot.Context.Equals(Position.Context) || target <= 0 || !OriginalObserved(snapshot) || (stop ? plan.StopLoss <= 0 : plan.TakeProfit <= 0 || plan.TakeProfitCrossed)) throw new InvalidOperationException("Original current strategy plan required.");
            executingExit = false;
            // Clearing latestPlan makes this plan single-use. A second Begin call with it throws.
            executingPlan = plan; executingStop = stop; executingTarget = target; latestPlan = null; Phase = DynamicExitPhase.Executing;
            Reason = "Protection command awaiting account confirmation.";
        }

        /// <summary>
        /// Starts a reduce-only close of the whole position at the target. It needs a crossed plan
        /// and a client id so the resulting order can be found later.
        /// </summary>
        public void BeginCrossedExit(DynamicExitPlan plan, decimal target, string clientId, TradingAccountSnapshot snapshot)
        {
            if (Phase != DynamicExitPhase.Active || plan == null || !ReferenceEquals(plan, latestPlan) || !plan.TakeProfitCrossed || target <= 0 || string.IsNullOrWhiteSpace(clientId) || snapshot == null || snapshot.Revision != plan.Revision || !OriginalObserved(snapshot)) throw new InvalidOperationException("Original current crossed TP plan required.");
            executingPlan = plan; executingTarget = target; executingExit = true; executingClient = clientId; latestPlan = null; Phase = DynamicExitPhase.Executing;
            Reason = "Reduce-only TP exit awaiting account confirmation.";
        }

        /// <summary>
        /// Checks that a command is exactly the one the executing plan allows: same account,
        /// instrument, side, exchange object and plan revision. A position mode is required only
        /// when the strategy has one. A close must cover the full Quantity at the target price, and
        /// a protection command must carry the target on its leg.
        /// </summary>
        public bool MatchesExecution(TradingCommand command)
        {
            return Phase == DynamicExitPhase.Executing
                && command.Intent.Context.Equals(Position.Context)
                && command.Intent.Instrument.Equals(Position.Instrument)
                && (PositionMode == TradingPositionMode.Unknown || command.ExpectedPositionMode == PositionMode)
                && command.Side == Position.Side
                && command.ExchangeObjectId == ExchangeId
                && command.ExpectedAccountRevision == executingPlan.Revision
                && (executingExit ? command.Kind == TradingCommandKind.CloseLimit && command.Quantity == Quantity && command.Price == executingTarget : command.Kind == (executingStop ? TradingCommandKind.SetStopLoss : TradingCommandKind.SetTakeProfit) && (executingStop ? command.StopLoss : command.TakeProfit) == executingTarget);
        }

        /// <summary>
        /// True only when the REST snapshot shows exactly one open row for this position, with the
        /// same exchange id, quantity and entry. Its protection must also still equal the expected
        /// values.
        /// </summary>
        public bool OriginalObserved(TradingAccountSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Coverage != AccountSnapshotCoverage.RestAccount || !snapshot.Context.Equals(Position.Context)) return false;
            var rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(snapshot.Positions, p => p.Key.Equals(Position) && p.Quantity > 0));
            return rows.Length == 1 && rows[0].ExchangeId == ExchangeId && rows[0].Quantity == Quantity && rows[0].EntryPrice == Entry && rows[0].StopLoss.GetValueOrDefault() == ExpectedStop && rows[0].TakeProfit.GetValueOrDefault() == ExpectedTake;
        }

        /// <summary>
        /// Settles an executing command. Only an accepted outcome with a fresh REST snapshot newer
        /// than the plan revision can succeed. Any other evidence moves the strategy to Unknown or
        /// ReviewRequired and never straight back to Active.
        /// </summary>
        public void CompleteExecution(TradingCommandOutcome outcome, TradingAccountSnapshot snapshot, bool fresh)
        {
            if (Phase != DynamicExitPhase.Executing) throw new InvalidOperationException("No executing strategy command.");
            if (outcome == TradingCommandOutcome.Unknown) { MarkUnknown(); return; }
            if (outcome != TradingCommandOutcome.Confirmed) { RequireReview("Command rejected; explicit review required."); return; }
            // Open rows for this position, or an empty array when the snapshot is missing or for
            // another account.
            var rows = snapshot == null || !snapshot.Context.Equals(Position.Context) ? Array.Empty<AccountPosition>() : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(snapshot.Positions, p => p.Key.Equals(Position) && p.Quantity > 0));
            if (executingExit)
            {
                if (!fresh || snapshot == null || snapshot.Coverage != AccountSnapshotCoverage.RestAccount || !snapshot.Context.Equals(Position.Context) || snapshot.Revision <= executingPlan.Revision) { MarkUnknown(); return; }
                // A flat position means the close completed or was overtaken. The strategy stops,
                // and fills are not handled here.
                if (rows.Length == 0) { Stop("Original position flat after reduce-only exit; fills are accounted separately."); return; }
                // Looks for the close limit: open status, same client id, quantity and price, and
                // reducing the position. With no position mode that means an explicit ReduceOnly,
                // otherwise PositionOrderPolicy decides.
                var orders = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(snapshot.Orders, o => o.Instrument.Equals(Position.Instrument) && o.ClientId == executingClient && o.OrderType == "LIMIT" && (o.NativeStatus == "NEW" || o.NativeStatus == "PARTIALLY_FILLED") && (PositionMode == TradingPositionMode.Unknown ? o.ReduceOnly == true : PositionOrderPolicy.Reduces(PositionMode, Position.Side, ExchangeId, o.Position, o.Side, o.ReduceOnly)) && o.Quantity == Quantity && o.Price == executingTarget && o.FilledQuantity >= 0 && o.FilledQuantity <= Quantity));
                // The position must be unchanged apart from a quantity that has not grown, and
                // exactly one matching order must exist. Anything else is treated as uncertain.
                if (rows.Length != 1 || rows[0].ExchangeId != ExchangeId || rows[0].EntryPrice != Entry || rows[0].Quantity > Quantity || orders.Length != 1) { MarkUnknown(); return; }
                // Even a confirmed close limit pauses automation instead of resuming, because the
                // position may now be partly filled.
                RequireReview("Reduce-only TP LIMIT observed; automation paused. Reconcile exit before restart.");
                return;
            }
            // The changed leg must now equal the target and the other leg must be unchanged.
            // Example: a stop update to 107.8 needs the stop at 107.8 and the take still at
            // ExpectedTake.
            if (!fresh || snapshot == null || snapshot.Coverage != AccountSnapshotCoverage.RestAccount || !snapshot.Context.Equals(Position.Context) || snapshot.Revision <= executingPlan.Revision || rows.Length != 1 || rows[0].ExchangeId != ExchangeId || rows[0].Quantity != Quantity || rows[0].EntryPrice != Entry || rows[0].StopLoss.GetValueOrDefault() != (executingStop ? executingTarget : ExpectedStop) || rows[0].TakeProfit.GetValueOrDefault() != (executingStop ? ExpectedTake : executingTarget)) { MarkUnknown(); return; }
            // Adopts the confirmed prices as the new expectations and records the revision, so
            // later snapshots may not go backwards.
            ExpectedStop = rows[0].StopLoss.GetValueOrDefault(); ExpectedTake = rows[0].TakeProfit.GetValueOrDefault(); LastRevision = snapshot.Revision;
            executingPlan = null; Phase = DynamicExitPhase.Active; Reason = "Protection confirmed in original account.";
        }

        /// <summary>
        /// Stop, RequireReview and MarkUnknown leave Active, after which Plan returns null. They
        /// also leave executingPlan set.
        /// </summary>
        public void Stop(string reason) { Phase = DynamicExitPhase.Stopped; Reason = reason; }
        public void RequireReview(string reason) { Phase = DynamicExitPhase.ReviewRequired; Reason = reason; }
        public void MarkUnknown() { Phase = DynamicExitPhase.Unknown; Reason = "Uncertain command; never resend automatically."; }

        /// <summary>
        /// Builds the next plan from a fresh account and a fresh quote. takeMark, if given, is used
        /// only for the crossed test. Returning null without a reason change means simply nothing
        /// to do this time.
        /// </summary>
        public DynamicExitPlan Plan(TradingAccountSnapshot snapshot, bool accountFresh, string runId, decimal mark, long quoteMs, long nowMs, decimal? takeMark = null)
        {
            if (Phase != DynamicExitPhase.Active) return null;
            if (runId != RunId) { RequireReview("Strategy belongs to another runtime session."); return null; }
            // The quote must be at most 2000 ms old and not in the future. A null takeMark passes,
            // because a lifted comparison with null is false.
            if (snapshot == null || !snapshot.Context.Equals(Position.Context) || !accountFresh || snapshot.Coverage != AccountSnapshotCoverage.RestAccount || mark <= 0 || takeMark <= 0 || quoteMs <= 0 || nowMs < quoteMs || nowMs - quoteMs > 2000 || nowMs < StartedMs || snapshot.Revision < LastRevision) return null;
            var rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(snapshot.Positions, p => p.Key.Equals(Position) && p.Quantity > 0));
            // No open row means the position closed, so the strategy stops.
            if (rows.Length == 0) { Stop("Original position is flat."); return null; }
            var row = rows.Length == 1 ? rows[0] : null;
            // Several rows, or any change to quantity, entry, exchange id or protection, needs
            // review instead of a new plan.
            if (row == null || row.ExchangeId != ExchangeId || row.Quantity != Quantity || row.EntryPrice != Entry || row.StopLoss.GetValueOrDefault() != ExpectedStop || row.TakeProfit.GetValueOrDefault() != ExpectedTake) { RequireReview("Position or protection changed; review original strategy."); return null; }
            // Quotes must strictly advance, so a repeated or older quote produces nothing.
            if (quoteMs <= LastQuoteMs) return null;
            // Drops any earlier plan once a newer quote is accepted, even if no new plan results.
            latestPlan = null;
            var best = Position.Side == PositionSide.Long ? Math.Max(Best, mark) : Math.Min(Best, mark);
            var ev = DynamicExitPolicy.Evaluate(Position.Side == PositionSide.Long, (float)Entry, (float)best, (float)mark, (float)ExpectedStop, (float)ExpectedTake, (float)InitialTake, (nowMs - StartedMs) / 1000f, false, Settings);
            if (!ev.Valid) return null;
            decimal sl, tp;
            // Converting float to decimal throws OverflowException outside decimal's range. That
            // case yields no plan.
            try { sl = (decimal)ev.StopLoss; tp = (decimal)ev.TakeProfit; } catch (OverflowException) { return null; }
            // State advances only after a valid, convertible result.
            Best = best; LastQuoteMs = quoteMs; LastRevision = snapshot.Revision;
            // Compared as floats so a value equal to the expected one after the float round trip
            // counts as unchanged and is sent as 0.
            sl = ev.StopLoss == (float)ExpectedStop ? 0 : sl; tp = ev.TakeProfit == (float)ExpectedTake ? 0 : tp;
            if (sl == 0 && tp == 0) return null;
            // Example: a long with tp 111 and takeMark 112 is crossed. A plan is returned only
            // when at least one leg changed.
            return latestPlan = new DynamicExitPlan(this, snapshot.Revision, sl, tp, tp > 0 && (Position.Side == PositionSide.Long ? (takeMark ?? mark) >= tp : (takeMark ?? mark) <= tp));
        }
    }
}
