/*
 * Runs locally persisted exit strategies, a trailing stop and a decaying take-profit, for open
 * futures positions, with at most one strategy per position key. Each strategy moves through
 * phases (Reviewed, ProtectedOpen, Executing, Stopped, Unknown). Every start, plan and write is
 * refused unless the account snapshot is fresh, the session is armed and permitted, nothing is
 * pending, and the position, position mode and SL/TP trigger basis still match what was recorded.
 * Each change to the strategy list is saved to the journal before the caller continues. The same
 * class also pre-loads entry settings for a symbol, checks one-shot entry evidence against the
 * order draft, and records a filled market entry so its initial risk can be looked up later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

using Lynx.Trading;

namespace TickTerminalBench.BingX {
public sealed partial class BingXSession : IDisposable {
    /// <summary>
    /// Starts a fresh strategy only when no unreviewed one exists for the key. It throws on every
    /// refusal instead of returning null, so the caller cannot mistake a refusal for success.
    /// </summary>
    public DynamicExitStrategy StartDynamicExit(
            PositionKey key, string positionId,
            DynamicExitSettings settings, long nowMs) {
        // A non-positive nowMs or a key from a different trading context than the snapshot counts
        // as a stale account.
        if (Busy || !Armed || Permission?.Invoke() != true
            || !RecoveryReady || Pending != null
            || dynamicExitJournalFailed || !AccountFresh
            || !key.Context.Equals(AccountSnapshot.Context)
            || nowMs <= 0L) throw new InvalidOperationException(
                "Fresh enabled original account required.");
        // The position must match on key and exchange id and still hold a positive quantity.
        // Exactly one such position is required below.
        var matches = AccountSnapshot.Positions.Where(p =>
            p.Key.Equals(key) && p.ExchangeId == positionId
            && p.Quantity > 0m).ToArray();
        // The 256 cap counts reviewed entries too, because the reviewed entry for this key is
        // removed only later. A full journal therefore refuses even a replacement.
        if (matches.Length != 1 || dynamicExits.Any(s =>
                s.Position.Equals(key) && s.Phase !=
                    DynamicExitPhase.ReviewRequired)
            || dynamicExits.Count >= 256)
            throw new InvalidOperationException(
                "Exact position required; existing strategy must be reviewed first.");
        // Because of short-circuiting, Positions.Single runs only when a LIMIT order exists on the
        // symbol. Any such order in the same protection scope blocks automation until it is
        // reconciled.
        if (Orders.Any(o =>
                o.Symbol == key.Instrument.Symbol && o.Type == "LIMIT"
                && SameProtectionScope(o,
                    Positions.Single(p => p.Id == positionId))))
            throw new InvalidOperationException(
                "Reconcile the selected-side LIMIT before automation.");
        // ProtectionBasis can throw on an ambiguous SL/TP order. This happens before the list is
        // touched, so a failure leaves the journal unchanged.
        var state = new DynamicExitStrategy(
            matches[0], settings, nowMs, dynamicExitRun,
            stopBasis: ProtectionBasis(matches[0], true),
            takeBasis: ProtectionBasis(matches[0], false),
            positionMode: ObservedPositionMode);
        // Only the reviewed predecessor is dropped, and only after the new state was built, so the
        // invariant of one strategy per key holds.
        dynamicExits.RemoveAll(s => s.Position.Equals(key)
            && s.Phase == DynamicExitPhase.ReviewRequired);
        dynamicExits.Add(state);
        SaveDynamicExits();
        return state;
    }
    /// <summary>
    /// Turns on trailing (trailing true) or decay (trailing false) for a position. The half that
    /// was not requested is taken from a still-active strategy, or from the preset. If the same
    /// execution already runs the requested half, the existing strategy is returned unchanged.
    /// </summary>
    internal DynamicExitStrategy EnableDynamicExit(PositionKey key,
            string positionId, DynamicExitSettings preset,
            bool trailing, long nowMs, bool restart = false) {
        // Trace stage for the gating checks. It is disposed by hand further down so that later
        // stages are timed on their own.
        using var marketStage = OrderCommandTrace.MeasureStage("S02");
        if (Busy || !Armed || Permission?.Invoke() != true
            || !RecoveryReady || Pending != null
            || dynamicExitJournalFailed || !AccountFresh)
            throw new InvalidOperationException(
                "Fresh enabled original account required.");
        // SingleOrDefault throws if the journal ever holds two strategies for one key. This
        // enforces the one-per-key invariant.
        var existing = dynamicExits.SingleOrDefault(s =>
            s.Position.Equals(key));
        var matches = AccountSnapshot.Positions.Where(p =>
            p.Key.Equals(key) && p.ExchangeId == positionId
            && p.Quantity > 0m).ToArray();
        // A live strategy bound to a different exchange position id must be reviewed before it can
        // be rebound.
        if (matches.Length != 1 || (existing != null
            && existing.ExchangeId != positionId
            && existing.Phase != DynamicExitPhase.ReviewRequired))
            throw new InvalidOperationException(
                "Review the original position identity first.");
        if (Orders.Any(o => o.Symbol == key.Instrument.Symbol
                && o.Type == "LIMIT" && SameProtectionScope(o,
                    Positions.Single(p => p.Id == positionId))))
            throw new InvalidOperationException(
                "Reconcile the existing exit LIMIT before starting automation.");
        // ProtectedOpen means the existing strategy still guards this same open position. Its
        // settings, start time and best price may carry over.
        var sameExecution = existing != null
            && existing.Phase == DynamicExitPhase.Active;
        // Allowed cases are: no strategy, a Reviewed one, a ProtectedOpen one, or a Stopped one
        // when restart is set. Executing and Unknown always throw here.
        if (existing != null && existing.Phase != DynamicExitPhase.ReviewRequired && !sameExecution
            && !(restart && existing.Phase == DynamicExitPhase.Stopped))
            throw new InvalidOperationException(
                "Review strategy explicitly; reconcile Unknown before stopping it.");
        // The demotion to review is saved before throwing, so the strategy stays blocked after the
        // exception.
        if (sameExecution
            && (existing.PositionMode != ObservedPositionMode
                || !existing.OriginalObserved(AccountSnapshot)
                || !StrategyBasisObserved(existing))) {
            existing.RequireReview(
                "Observed position or protection changed; explicit restart required.");
            SaveDynamicExits();
            throw new InvalidOperationException(
                "Position changed; review strategy first.");
        }
        marketStage?.Dispose();
        // Re-enabling a half that is already on does nothing and persists nothing. It only reports
        // the local result to the trace.
        if (sameExecution && !restart
            && (trailing ? existing.Settings.Trailing
                : existing.Settings.Decay)) {
            OrderCommandTrace.StagePoint("S08",
                trailing
                    ? "original_local_trailing_already_active; no native ACK"
                    : "original_local_decay_already_active; no native ACK");
            OrderCommandTrace.CurrentProfile?.Result("LOCAL_ALREADY_ACTIVE");
            return existing;
        }
        using var projectionStage = OrderCommandTrace.MeasureStage("S03");
        // Example: a ProtectedOpen strategy runs decay only and trailing is requested.
        // enableTrailing becomes true from the request and enableDecay stays true from the
        // existing strategy, so both run.
        var enableTrailing = trailing
            || (existing != null
                && existing.Phase != DynamicExitPhase.ReviewRequired
                && existing.Settings.Trailing);
        var enableDecay = !trailing
            || (existing != null
                && existing.Phase != DynamicExitPhase.ReviewRequired
                && existing.Settings.Decay);
        // Supplies the values for the half that was not requested. These come from the existing
        // strategy only when continuing without restart; otherwise the preset supplies both
        // halves.
        var current = sameExecution && !restart ? existing!.Settings : preset;
        // The requested half always takes the preset's values, replacing any earlier ones.
        var settings = new DynamicExitSettings(enableTrailing,
            trailing ? preset.ActivationPercent : current.ActivationPercent,
            trailing ? preset.DistancePercent : current.DistancePercent,
            enableDecay,
            !trailing ? preset.DelaySeconds : current.DelaySeconds,
            !trailing ? preset.TargetPercent : current.TargetPercent,
            !trailing ? preset.DurationSeconds : current.DurationSeconds);
        // Keeps the decay start time and initial take so the decay schedule continues. Example:
        // decay began at 1000 ms and trailing is enabled at 5000 ms; StartedMs stays 1000.
        var preserveDecay = sameExecution && !restart
            && existing!.Settings.Decay;
        // The trailing best price is carried over only when trailing was already active in the
        // same execution, so the trailing reference is not reset.
        var state = new DynamicExitStrategy(matches[0], settings,
            preserveDecay ? existing!.StartedMs : nowMs, dynamicExitRun,
            savedBest: sameExecution && !restart && existing!.Settings.Trailing
                ? existing.Best : null,
            initialTake: preserveDecay ? existing!.InitialTake : null,
            stopBasis: ProtectionBasis(matches[0], true),
            takeBasis: ProtectionBasis(matches[0], false),
            positionMode: ObservedPositionMode);
        projectionStage?.Dispose();
        using (OrderCommandTrace.MeasureStage("S04")) {
            // The cap applies only when adding an entry. Replacing an existing one does not grow
            // the list.
            if (existing == null && dynamicExits.Count >= 256)
                throw new InvalidOperationException(
                    "Strategy journal is full.");
        }
        using var snapshotPublish = OrderCommandTrace.MeasureStage("S08");
        // The old strategy is replaced in place by the rebuilt one, and the journal and recovery
        // report are refreshed.
        if (existing != null) dynamicExits.Remove(existing);
        dynamicExits.Add(state);
        SaveDynamicExits();
        BuildRecoveryReport();
        snapshotPublish?.Dispose();
        OrderCommandTrace.StagePoint("S08",
            trailing
                ? "original_local_trailing_persisted; not native SL modification"
                : "original_local_decay_persisted; not native TP modification");
        OrderCommandTrace.CurrentProfile?.Result("LOCAL_ACTIVATED");
        return state;
    }
    /// <summary>
    /// Stops automation but leaves the exchange SL/TP in place. Single throws if no strategy exists
    /// for the key. Stopping during Executing is refused so the command outcome can still be
    /// matched to the strategy.
    /// </summary>
    internal void StopDynamicExit(PositionKey key) {
        if (Busy || Pending != null || !AccountFresh
            || dynamicExitJournalFailed
            || !AccountSnapshot.Context.Equals(key.Context))
            throw new InvalidOperationException(
                "Refresh and reconcile pending commands before stopping automation.");
        var state = dynamicExits.Single(s => s.Position.Equals(key));
        if (state.Phase == DynamicExitPhase.Executing)
            throw new InvalidOperationException(
                "Wait for the protection command outcome.");
        state.Stop("Stopped by user; existing exchange SL/TP retained.");
        SaveDynamicExits();
        BuildRecoveryReport();
    }

    /// <summary>
    /// Quietly does nothing unless the strategy is ProtectedOpen and the session is idle. Otherwise
    /// it demotes the strategy so that only an explicit restart resumes it.
    /// </summary>
    internal void PauseDynamicExitBinding(PositionKey key) {
        var state = dynamicExits.SingleOrDefault(
            item => item.Position.Equals(key));
        if (state?.Phase != DynamicExitPhase.Active || Busy
            || Pending != null) return;
        state.RequireReview(
            "Original chart closed or account binding changed; explicit restart required.");
        SaveDynamicExits();
    }

    /// <summary>
    /// Reports which price feed the position's existing stop (stop true) or take-profit drives.
    /// With no positive SL/TP, last trade is used. Otherwise exactly one reducing STOP_MARKET or
    /// TAKE_PROFIT_MARKET order on the instrument must exist.
    /// </summary>
    private DynamicExitPriceBasis ProtectionBasis(AccountPosition position, bool stop) {
        decimal? protection = stop ? position.StopLoss : position.TakeProfit;
        if (!protection.HasValue || protection.Value <= 0m)
            return DynamicExitPriceBasis.Last;
        var matches = AccountSnapshot.Orders.Where(o => {
            return o.Instrument.Equals(position.Key.Instrument)
                && PositionOrderPolicy.Reduces(ObservedPositionMode,
                        position.Key.Side, position.ExchangeId,
                        o.Position, o.Side, o.ReduceOnly)
                && o.OrderType == (stop ? "STOP_MARKET" : "TAKE_PROFIT_MARKET");
        }).ToArray();
        // Example: two matching reducing orders, or a trigger other than the two known ones, makes
        // the basis ambiguous, and this throws.
        if (matches.Length != 1 || !(matches[0].TriggerBy is "CONTRACT_PRICE" or "MARK_PRICE"))
            throw new InvalidOperationException(
                "Ambiguous strategy protection basis.");
        return matches[0].TriggerBy == "MARK_PRICE"
            ? DynamicExitPriceBasis.Mark
            : DynamicExitPriceBasis.Last;
    }

    /// <summary>
    /// Returns true when the position is absent, including a null snapshot, and leaves that case to
    /// other checks. For each enabled half, the current basis must equal the recorded one;
    /// ProtectionBasis may throw here.
    /// </summary>
    private bool StrategyBasisObserved(DynamicExitStrategy state) {
        var position = AccountSnapshot?.Positions.FirstOrDefault(
            x => x.Key.Equals(state.Position) && x.ExchangeId == state.ExchangeId);
        return position == null || (
            (!state.Settings.Trailing || ProtectionBasis(position, true) == state.StopBasis)
            && (!state.Settings.Decay || ProtectionBasis(position, false) == state.TakeBasis));
    }
    /// <summary>
    /// DynamicPrice and DynamicPriceTime pick the price and its timestamp from the same feed, mark
    /// or last trade, so staleness is judged on the price actually used.
    /// </summary>
    internal decimal DynamicPrice(DynamicExitPriceBasis basis)
        => basis == DynamicExitPriceBasis.Mark ? MarkPrice : Price;
    internal long DynamicPriceTime(DynamicExitPriceBasis basis)
        => basis == DynamicExitPriceBasis.Mark ? markQuoteMs : dynamicQuoteMs;
    internal long DynamicQuoteMs => dynamicQuoteMs;
    /// <summary>
    /// Refreshes the clock, contract rules, last-trade quote and mark quote, all inside a single
    /// Run call: the step prices a disabled leg from the mark.
    /// </summary>
    internal Task<BingXOperationResult> ReadDynamicExitMarket(
        string symbol)
        => Run(async () => { await SyncClock(); await Rules(symbol);
            await Quote(symbol, 2000);
            await MarkQuote(symbol, 2000); }, false, false);

    /// <summary>
    /// Moves the strategy into execution against the current snapshot. For a take-profit move (stop
    /// false), it also stamps the protection input time.
    /// </summary>
    internal void BeginDynamicExit(
        DynamicExitPlan plan, bool stop, decimal target) {
        if (Busy || !Armed || Permission?.Invoke() != true
            || !RecoveryReady || Pending != null || !AccountFresh)
            throw new InvalidOperationException(
                "Fresh original enabled account required.");
        var state = dynamicExits.Single(s => s.Position.Equals(plan.Position));
        if (state.PositionMode != ObservedPositionMode
            || plan.PositionMode != ObservedPositionMode
            || !state.OriginalObserved(AccountSnapshot))
            throw new InvalidOperationException(
                "Original strategy position changed.");
        state.BeginExecution(plan, stop, target, AccountSnapshot!);
        SaveDynamicExits();
        if (!stop) SetProtectionInput(clock.ElapsedMilliseconds);
    }

    /// <summary>
    /// Records the command price and the client id derived from its intent. This lets the later
    /// outcome be tied to this exact crossed exit.
    /// </summary>
    internal void BeginDynamicCrossedExit(
        DynamicExitPlan plan, TradingCommand command) {
        if (Busy || !Armed || Permission?.Invoke() != true
            || !RecoveryReady || Pending != null || !AccountFresh)
            throw new InvalidOperationException(
                "Fresh enabled original account required.");
        var state = dynamicExits.Single(s => s.Position.Equals(plan.Position));
        if (state.PositionMode != ObservedPositionMode
            || command.ExpectedPositionMode != ObservedPositionMode)
            throw new InvalidOperationException(
                "Strategy position mode changed.");
        state.BeginCrossedExit(plan, command.Price,
            BingXExecutionAdapter.ClientId(command.Intent), AccountSnapshot!);
        SaveDynamicExits();
    }

    /// <summary>
    /// Clears the protection input before anything else. An outcome that leaves the phase Unknown
    /// disarms the whole session, so no further automated write happens until it is re-armed.
    /// </summary>
    internal void CompleteDynamicExit(
        DynamicExitPlan plan, TradingCommandOutcome outcome) {
        ClearProtectionInput();
        var state = dynamicExits.Single(s => s.Position.Equals(plan.Position));
        state.CompleteExecution(outcome, AccountSnapshot, AccountFresh);
        SaveDynamicExits();
        if (state.Phase == DynamicExitPhase.Unknown) Armed = false;
    }
    /// <summary>
    /// Final check just before a command is sent. A command that matches no strategy passes. For
    /// each matching strategy, every condition below must hold, or the write is refused.
    /// </summary>
    internal void ValidateDynamicExitWrite(TradingCommand command) {
        foreach (var state in dynamicExits.Where(
                s => s.MatchesExecution(command))) {
            // Mark-price triggers need a fresh mark quote for the same symbol. A NativeModify
            // needs its order still open, and its price must not be beyond the current take-basis
            // price: for a long at 100, a price of 101 throws. The quote must be no more than 2000
            // ms old and not in the future.
            if (state.PositionMode == ObservedPositionMode
                && state.MatchesExecution(command)
                && state.OriginalObserved(AccountSnapshot)
                && StrategyBasisObserved(state)
                && (command.ProtectionTriggerBy != "MARK_PRICE"
                    || (MarkFresh && markSymbol == command.Intent.Instrument.Symbol))
                && (command.Kind != TradingCommandKind.MoveLimit
                    || Orders.Any(o => o.Id == command.ExchangeObjectId))
                && (command.Kind != TradingCommandKind.MoveLimit
                    || !(state.Position.Side == PositionSide.Long
                        ? DynamicPrice(state.TakeBasis) < command.Price
                        : DynamicPrice(state.TakeBasis) > command.Price))
                && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    >= dynamicQuoteMs
                && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    - dynamicQuoteMs <= 2000L)
                continue;
            throw new InvalidOperationException(
                "Strategy position or protection changed before write.");
        }
    }
    /// <summary>
    /// Single throws if the plan's position has no strategy.
    /// </summary>
    internal void ReviewDynamicExit(DynamicExitPlan plan, string reason) {
        dynamicExits.Single(s => s.Position.Equals(plan.Position))
            .RequireReview(reason);
        SaveDynamicExits();
    }

    /// <summary>
    /// Called with each price update and returns a plan only when the strategy decides to act. Null
    /// means do nothing.
    /// </summary>
    public DynamicExitPlan? PlanDynamicExit(PositionKey key, decimal mark,
            long quoteMs, long nowMs, decimal? takeMark = null) {
        var state = dynamicExits.SingleOrDefault(s => s.Position.Equals(key));
        if (state == null || dynamicExitJournalFailed) return null;
        // A pending command is checked before Busy or Armed. This way the strategy is marked
        // Unknown even while the session is disarmed.
        if (Pending != null) {
            state.MarkUnknown();
            SaveDynamicExits();
            return null;
        }
        if (Busy || !Armed || Permission?.Invoke() != true
            || !RecoveryReady) return null;
        if (state.PositionMode != ObservedPositionMode) {
            state.RequireReview(
                "Strategy position mode changed or legacy mode is unknown; explicit restart required.");
            SaveDynamicExits();
            return null;
        }
        if (!StrategyBasisObserved(state)) {
            state.RequireReview(
                "Protection price basis changed; explicit restart required.");
            SaveDynamicExits();
            return null;
        }
        // Saves only if the best price, the phase or the plan changed. This avoids a journal write
        // on every update.
        var previousBest = state.Best;
        var previousPhase = state.Phase;
        var plan = state.Plan(AccountSnapshot!, AccountFresh, dynamicExitRun,
            mark, quoteMs, nowMs, takeMark);
        if (state.Best != previousBest || state.Phase != previousPhase
            || plan != null) SaveDynamicExits();
        return plan;
    }
    /// <summary>
    /// The pre-loaded entry setup counts only for the same symbol and the same snapshot object, and
    /// only for less than 15 monotonic seconds. A negative age is rejected.
    /// </summary>
    private bool WarmEntryCurrent(string symbol)
        => symbol == warmEntrySymbol && ReferenceEquals(warmEntryAccount, AccountSnapshot)
            && warmEntryLeverage != null && AccountFresh
            && TradingAccountSnapshot.MonotonicSeconds - warmEntryAt >= 0d
            && TradingAccountSnapshot.MonotonicSeconds - warmEntryAt < 15d;

    /// <summary>
    /// Pre-loads the clock, rules, quote, margin mode and leverage for a symbol. The leverage field
    /// is cleared first, so a failure midway leaves no valid cache.
    /// </summary>
    internal Task<BingXOperationResult> WarmEntryConfiguration(string symbol) => Run(async () => {
        if (Pending != null || !Connected || !AccountFresh) return;
        symbol = BingXProtocol.Symbol(symbol);
        if (WarmEntryCurrent(symbol)) return;
        warmEntryLeverage = null;
        await EntryClock(); await EntryRules(symbol); await Quote(symbol, 15_000);
        // Margin mode is checked only in hedge mode.
        if (Hedge) await VerifyEntryMarginMode(symbol, false);
        var leverage = await Request(HttpMethod.Get,
            "/openApi/swap/v2/trade/leverage", Params("symbol", symbol), true);
        // The leverage reply is validated before any cache field is set.
        ValidateLeverageRead(leverage);
        warmEntrySymbol = symbol; warmEntryAccount = AccountSnapshot;
        warmEntryLeverage = leverage;
        warmEntryAt = TradingAccountSnapshot.MonotonicSeconds;
    }, true, false);
    /// <summary>
    /// Resyncs when no server anchor exists yet or the last sync is at least 60 s old.
    /// </summary>
    private async Task EntryClock() {
        if (serverAnchor <= 0 || clock.ElapsedMilliseconds - lastClockSync >= 60_000) await SyncClock();
    }
    /// <summary>
    /// Cached rules are reused for under 300000 ms (Item2 is the time they were cached), and
    /// Contract is restored from the cache. Otherwise the rules are fetched again.
    /// </summary>
    private async Task EntryRules(string symbol) {
        if (entryRules.TryGetValue(symbol, out var cached)
                && clock.ElapsedMilliseconds - cached.Item2 >= 0
                && clock.ElapsedMilliseconds - cached.Item2 < 300_000) {
            Contract = cached.Item1;
            return;
        }
        await Rules(symbol);
    }
    /// <summary>
    /// Captures the snapshot and contract object identities, together with the command and its
    /// preparation time. ConsumeEntryEvidence later requires all of them to be unchanged.
    /// </summary>
    private void RememberEntryEvidence(TradingCommand command) {
        entryPreparedAt = TradingAccountSnapshot.MonotonicSeconds;
        preparedAccount = AccountSnapshot;
        preparedContract = Contract;
        entryEvidence = new(command, entryPreparedAt);
    }
    /// <summary>
    /// One-shot: the evidence is cleared before any check, so a failed attempt cannot be retried
    /// with it. Market drafts also need a fresh quote for their own symbol; limit drafts do not.
    /// </summary>
    private bool ConsumeEntryEvidence(BingXOrderDraft draft) {
        var evidence = entryEvidence;
        entryEvidence = null;
        if (evidence == null || draft.PreparedCommand == null
            || !ReferenceEquals(preparedAccount, AccountSnapshot)
            || !ReferenceEquals(preparedContract, Contract)
            || !AccountFresh
            || (!draft.Limit && (!QuoteFresh || quoteSymbol != draft.Symbol))
            || serverAnchor <= 0
            || clock.ElapsedMilliseconds - lastClockSync >= 60_000) return false;
        var command = draft.PreparedCommand.Value;
        // Every draft field must equal the prepared command exactly. Any difference rejects the
        // draft.
        if (draft.Symbol != command.Intent.Instrument.Symbol
            || draft.ClientId != BingXExecutionAdapter.ClientId(command.Intent)
            || draft.Long != (command.Side == PositionSide.Long)
            || draft.Limit != (command.Kind == TradingCommandKind.LimitEntry)
            || draft.Quantity != command.Quantity
            || draft.Price != command.Price || draft.Stop != command.StopLoss
            || draft.Take != command.TakeProfit
            || draft.ExpectedLeverage != command.ExpectedLeverage
            || draft.ExpectedPositionMode != command.ExpectedPositionMode) return false;
        return evidence.TryConsume(command, AccountSnapshot!.Revision,
            TradingAccountSnapshot.MonotonicSeconds);
    }
    /// <summary>
    /// The key is symbol plus "|" plus exchange id, in the live context only. It returns null once
    /// the position quantity differs from the quantity recorded at entry, so the value no longer
    /// applies after an add or a partial close.
    /// </summary>
    internal decimal? InitialEntryRisk(AccountPosition? p)
        => p == null
            || !p.Key.Context.Equals(new TradingContext(Connection, TradingMode.Real))
            || !initialEntryRisks.TryGetValue(
                p.Key.Instrument.Symbol + "|" + p.ExchangeId,
                out var values) || values.Quantity != p.Quantity
            ? null : values.RiskAmount;
    /// <summary>
    /// Clears the earlier observation first, then keeps a copy of the order only for a filled
    /// market entry. The order's symbol, client id and order id must match the pending command.
    /// </summary>
    private void RememberMarketEntryObservation(
            XElement order, BingXPending? pending) {
        observedMarketEntry = null;
        observedMarketAccount = null;
        if (pending?.Entry != true || pending.EntryType != "MARKET"
            || AccountSnapshot == null || !AccountFresh
            || BingXProtocol.Text(order, "status") != "FILLED"
            || BingXProtocol.Text(order, "symbol") != pending.Symbol
            || BingXProtocol.Text(order, "clientOrderId") != pending.ClientId
            || string.IsNullOrEmpty(OrderId(order))
            || (!string.IsNullOrEmpty(pending.OrderId)
                && OrderId(order) != pending.OrderId)) return;
        observedMarketEntry = new XElement(order);
        observedMarketAccount = AccountSnapshot;
        // Risk is the quantity times the signed distance from entry to stop. Example: a long of
        // quantity 2 entered at 100 with stop 95 gives 5 × 2 = 10. A stop on the wrong side gives
        // a distance of zero or less and is not recorded.
        if (decimal.TryParse(pending.EntryStop,
                NumberStyles.Float,
                CultureInfo.InvariantCulture, out var stop) && stop > 0m) {
            var positions = AccountSnapshot.Positions.Where(p =>
                p.Key.Instrument.Symbol == pending.Symbol
                && p.Key.Side == pending.Direction
                && p.Quantity == BingXProtocol.Decimal(order, "executedQty")
                && p.EntryPrice == BingXProtocol.Decimal(order, "avgPrice")).ToArray();
            if (positions.Length == 1) {
                var p = positions[0];
                var distance = (p.EntryPrice!.Value - stop)
                    * (p.Key.Side == PositionSide.Long ? 1m : -1m);
                if (distance > 0m)
                    initialEntryRisks[p.Key.Instrument.Symbol + "|" + p.ExchangeId]
                        = (p.Quantity, p.Quantity * distance);
            }
        }
        // The observation time is set whenever an order was stored, even when no risk was
        // recorded.
        observedMarketAt = TradingAccountSnapshot.MonotonicSeconds;
    }
    /// <summary>
    /// Uses the stored fill only if it is at most 5 s old, on the same snapshot object, and matches
    /// the row's mode, symbol, client id and optional order id. It hands back a copy so the stored
    /// element cannot be changed.
    /// </summary>
    private bool TryMarketEntryObservation(EntryPreset row, out XElement order) {
        order = null!;
        var age = TradingAccountSnapshot.MonotonicSeconds - observedMarketAt;
        if (observedMarketEntry == null
            || !ReferenceEquals(observedMarketAccount, AccountSnapshot)
            || !AccountFresh || age < 0 || age > 5d
            || row.Mode != ObservedPositionMode
            || BingXProtocol.Text(observedMarketEntry, "symbol") != row.Symbol
            || BingXProtocol.Text(observedMarketEntry, "clientOrderId") != row.ClientId
            || (row.OrderId != null
                && row.OrderId != OrderId(observedMarketEntry))) return false;
        order = new XElement(observedMarketEntry);
        return true;
    }
    /// <summary>
    /// For each side, current leverage must be a whole number of at least 1. Maximum must be a
    /// whole number from current up to 1000, and available volume must not be negative. Example: 10
    /// with a maximum of 125 passes; 10.5 throws FormatException.
    /// </summary>
    private static void ValidateLeverageRead(XElement data) {
        foreach (var side in new[] { "Long", "Short" }) {
            var current = BingXProtocol.Decimal(data, side == "Long"
                ? "longLeverage" : "shortLeverage");
            var maximum = BingXProtocol.Decimal(data, "max" + side + "Leverage");
            var available = BingXProtocol.Decimal(data, "available" + side + "Vol");
            if (current < 1m || current != decimal.Truncate(current)
                || maximum < current || maximum > 1000m
                || maximum != decimal.Truncate(maximum) || available < 0m)
                throw new FormatException(
                    "Invalid leverage observation.");
        }
    }
}
}
