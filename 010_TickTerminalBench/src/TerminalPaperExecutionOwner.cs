/*
 * Owns one paper-trading execution lane. The constructor refuses a non-Paper context, a missing
 * order-notional ceiling, stale instrument rules and a ledger checkpoint newer than the clock,
 * then builds the backend, transport, readiness view and lane around them. Each instrument keeps a
 * rule revision and a local monotonic deadline in a gate-locked map, and market frames and cached
 * strategy evidence count only while inside that deadline. Tick must be called repeatedly: it
 * fences the owner if the clock runs backwards, renews a one-second session permission and starts
 * at most one round-robin strategy step every 250 ms. StopAndDrainAsync ends all of this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;

// The paper owner and its readiness view are internal; the tests drive them as the terminal does.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Lynx.Tests")]

namespace TickTerminalBench
{
    internal sealed class TerminalPaperExecutionOwner
    {
        /// <summary>
        /// Holds the last accepted rule revision for an instrument and the local monotonic time
        /// when those rules stop being fresh. Instruments restored from the ledger start at zero
        /// for both, so any accepted revision, which is always positive, replaces them.
        /// </summary>
        private sealed class RuleProof
        {
            public long Revision;
            public long Deadline;
        }

        /// <summary>
        /// Guards rules, strategyMarkets, lastClock, stopping, clockFenced and draining. Transport
        /// and lane calls are made outside it.
        /// </summary>
        private readonly object gate = new object();
        private readonly IExecutionClock clock;
        private readonly PaperExecutionTransport transport;
        private readonly PaperTerminalReadiness readiness;
        private readonly Dictionary<InstrumentKey, RuleProof> rules = new Dictionary<InstrumentKey, RuleProof>();
        private readonly Dictionary<InstrumentKey, StrategyMarketEvidence> strategyMarkets =
            new Dictionary<InstrumentKey, StrategyMarketEvidence>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly decimal maximumOrderNotional;
        /// <summary>
        /// Incremented atomically on every Tick, so each permission handed to the lane carries a
        /// higher revision than the one before.
        /// </summary>
        private long permissionRevision;
        /// <summary>
        /// Highest clock reading accepted by Tick; any later reading below it means the clock
        /// stepped backwards.
        /// </summary>
        private long lastClock;
        /// <summary>
        /// Earliest clock time at which Tick may start another strategy step, which limits steps to
        /// one per 250 ms.
        /// </summary>
        private long nextStrategyStep;
        /// <summary>
        /// Round-robin position over unfinished strategies. It is masked to a non-negative value
        /// before the modulo, so an int overflow still yields a valid index.
        /// </summary>
        private int strategyCursor;
        /// <summary>
        /// The in-flight strategy step. Tick starts no new step until it completes, and DrainAsync
        /// awaits it.
        /// </summary>
        private Task strategyStep;
        private Task draining;
        private bool stopping;
        /// <summary>
        /// Set on the first backwards clock reading and never cleared. From then on, registration,
        /// deadline lookups and cached market reads refuse, and Tick only sends disarmed
        /// permissions.
        /// </summary>
        private bool clockFenced;

        public TerminalExecutionLane Lane { get; }
        public TradingContext Context { get { return Lane.Context; } }
        public long Generation { get { return Lane.Generation; } }
        public string SessionId { get { return transport.SimulationSessionId; } }
        public PaperAccountSettings Settings { get; }
        public bool RecoveryDisarmed { get { return transport.RecoveryDisarmed; } }

        public bool TryArmRestoredSession()
        {
            return transport.TryArmRestoredSession();
        }

        public bool AuthorizeRestoredMarketLifetime(
            InstrumentKey instrument,
            string source,
            string lifetime)
        {
            return transport.AuthorizeRestoredMarketLifetime(instrument, source, lifetime);
        }

        public IReadOnlyList<InstrumentKey> Instruments
        {
            get
            {
                lock (gate) { return rules.Keys.ToArray(); }
            }
        }

        public TerminalPaperExecutionOwner(
            TradingContext context,
            long generation,
            IExecutionClock clock,
            PaperAccountSettings settings,
            PublicDecimalInstrumentRules initialRule,
            long publicNow,
            IExecutionJournal journal,
            string sessionId,
            IPaperLedgerStore ledger = null)
        {
            if (context.Mode != TradingMode.Emulation) throw new ArgumentException("Paper cannot own a Real account.");
            if (settings == null || !settings.MaximumOrderNotional.HasValue) throw new ArgumentException("Declare the simulated order risk ceiling before starting Paper execution.");
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            Settings = settings;
            maximumOrderNotional = settings.MaximumOrderNotional.Value;
            lastClock = clock.MonotonicMilliseconds;
            // Rules are validated before the ledger is loaded or any backend exists, so stale or
            // unusable rules throw before anything is allocated except the cancellation source.
            var captured = CaptureRules(context, initialRule, publicNow);
            var restored = ledger?.Load();
            // A null ledger or a missing checkpoint counts as clock zero and passes.
            if ((restored?.ClockMilliseconds ?? 0) > clock.MonotonicMilliseconds)
                throw new ArgumentException("Paper session clock precedes its durable checkpoint.");
            transport = new PaperExecutionTransport(new PaperExecutionBackend(
                context,
                clock,
                generation,
                settings,
                new[] { captured },
                sessionId,
                ledger));
            readiness = new PaperTerminalReadiness(transport, clock);
            // If the lane cannot be built, the readiness view and the cancellation source are
            // disposed before the exception is rethrown.
            try
            {
                Lane = new TerminalExecutionLane(
                    transport,
                    transport,
                    transport,
                    readiness,
                    journal,
                    clock,
                    generation,
                    () => { });
            }
            catch
            {
                readiness.Dispose();
                stop.Dispose();
                throw;
            }
            // The captured instrument receives its real revision and deadline.
            rules.Add(captured.Instrument, new RuleProof
            {
                Revision = initialRule.Revision,
                Deadline = Deadline(initialRule, publicNow)
            });
            // Instruments the transport already knows, such as those restored from a ledger, get
            // an empty proof. They appear in Instruments, but their zero deadline fails freshness
            // checks until fresh rules are registered.
            foreach (var restoredRule in transport.RegisteredInstrumentRules)
                if (!rules.ContainsKey(restoredRule.Instrument))
                    rules.Add(restoredRule.Instrument, new RuleProof());
        }

        /// <summary>
        /// Converts the public deadline into local monotonic time by adding the time remaining to
        /// the current clock. For example, a local clock of 10,000, a public deadline of 5,000 and
        /// publicNow of 3,000 give 12,000. Overflow throws OverflowException.
        /// </summary>
        private long Deadline(PublicDecimalInstrumentRules value, long publicNow)
        {
            return checked(clock.MonotonicMilliseconds + value.DeadlineMilliseconds - publicNow);
        }

        private PaperInstrumentRules CaptureRules(
            TradingContext context,
            PublicDecimalInstrumentRules value,
            long publicNow)
        {
            // Rejects null rules, instruments the context does not accept, closed trading, an
            // observation time after publicNow, a deadline already reached, and non-positive
            // revisions. The notional ceiling always comes from the settings, never from the
            // public rules.
            if (value == null || !context.Accepts(value.Instrument) || !value.TradingAvailable ||
                publicNow < value.ObservedMilliseconds || publicNow >= value.DeadlineMilliseconds || value.Revision <= 0)
                throw new ArgumentException("Fresh public rules for the captured instrument are required.");
            return new PaperInstrumentRules(
                value.Instrument,
                value.QuantityStep,
                value.PriceTick,
                value.MinimumQuantity,
                value.MinimumNotional,
                maximumOrderNotional,
                value.MaximumLimitQuantity,
                value.MaximumMarketQuantity);
        }

        public bool TryRegisterInstrument(PublicDecimalInstrumentRules value, long publicNow)
        {
            PaperInstrumentRules captured;
            // A validation failure is reported as false rather than thrown.
            try { captured = CaptureRules(Context, value, publicNow); }
            catch (ArgumentException) { return false; }
            lock (gate)
            {
                if (stopping || clockFenced || clock.MonotonicMilliseconds < lastClock) return false;
                if (rules.TryGetValue(captured.Instrument, out var known))
                {
                    // An older revision is refused. The same revision is not sent to the transport
                    // again; the call only reports whether the existing proof is still fresh.
                    if (value.Revision < known.Revision) return false;
                    if (value.Revision == known.Revision) return known.Deadline > clock.MonotonicMilliseconds;
                }
            }

            // If the transport refuses the rules, the instrument's proof is removed and both the
            // session permission and readiness are invalidated. A refused refresh therefore also
            // drops rules that were accepted earlier.
            if (!transport.TryRegisterInstrument(captured))
            {
                lock (gate) { rules.Remove(captured.Instrument); }
                Lane.InvalidateSessionPermission();
                readiness.Invalidate(false);
                return false;
            }
            // Checked again under the gate because another registration may have stored an equal
            // or newer revision while the transport call ran. In that case the stored proof is
            // kept and its freshness is returned.
            lock (gate)
            {
                if (stopping) return false;
                if (rules.TryGetValue(captured.Instrument, out var accepted) &&
                    accepted.Revision >= value.Revision)
                    return accepted.Deadline > clock.MonotonicMilliseconds;
                rules[captured.Instrument] = new RuleProof
                {
                    Revision = value.Revision,
                    Deadline = Deadline(value, publicNow)
                };
            }
            return true;
        }

        /// <summary>
        /// Fails after a stop, a clock fence or a backwards read, or for an unknown instrument. For
        /// a known but expired instrument, the stale deadline is still written out while the method
        /// returns false.
        /// </summary>
        public bool TryGetRuleDeadline(InstrumentKey instrument, out long deadline)
        {
            lock (gate)
            {
                deadline = 0;
                if (stopping || clockFenced || clock.MonotonicMilliseconds < lastClock ||
                    !rules.TryGetValue(instrument, out var rule)) return false;
                deadline = rule.Deadline;
                return deadline > clock.MonotonicMilliseconds;
            }
        }

        public bool ObserveMarket(PaperMarketFrame frame)
        {
            // A frame is refused unless it matches this context and generation, ends no later than
            // the instrument's rule deadline, and is accepted by the transport. Only then is it
            // offered to the lane as strategy evidence, and it is cached only if the lane accepts
            // it.
            if (frame == null || !frame.Context.Equals(Context) || frame.Generation != Generation ||
                !TryGetRuleDeadline(frame.Instrument, out var ruleDeadline) ||
                frame.DeadlineMilliseconds > ruleDeadline ||
                !transport.ObserveMarket(frame)) return false;
            var evidence = new StrategyMarketEvidence(
                Context,
                frame.Instrument,
                Generation,
                frame.Revision,
                frame.DeadlineMilliseconds,
                frame.Source,
                frame.ObservedAt,
                frame.Bid,
                frame.Ask,
                frame.BidQuantity,
                frame.AskQuantity,
                frame.Last,
                frame.Mark);
            if (!Lane.ObserveStrategyMarket(evidence)) return false;
            CacheAcceptedStrategyMarket(evidence);
            return true;
        }

        private void CacheAcceptedStrategyMarket(StrategyMarketEvidence evidence)
        {
            // All checks are repeated under the gate because a stop, a clock fence or a rule
            // change may have happened since ObserveMarket checked. Expired evidence, and evidence
            // that outlives its rules, is dropped.
            lock (gate)
            {
                var now = clock.MonotonicMilliseconds;
                if (stopping || clockFenced || now < lastClock ||
                    evidence.DeadlineMilliseconds <= now ||
                    !rules.TryGetValue(evidence.Instrument, out var rule) ||
                    rule.Deadline < evidence.DeadlineMilliseconds) return;
                // Only a strictly newer revision replaces the cached evidence; equal or older
                // revisions are ignored.
                if (strategyMarkets.TryGetValue(evidence.Instrument, out var current) &&
                    current.Revision >= evidence.Revision) return;
                strategyMarkets[evidence.Instrument] = evidence;
            }
        }

        public bool TryGetStrategyMarket(
            InstrumentKey instrument,
            out StrategyMarketEvidence evidence)
        {
            evidence = null;
            lock (gate)
            {
                var now = clock.MonotonicMilliseconds;
                // Returns cached evidence only while both it and its rules are unexpired, it ends
                // no later than the rules, and the transport has not disarmed recovery.
                if (stopping || clockFenced || now < lastClock || RecoveryDisarmed ||
                    !rules.TryGetValue(instrument, out var rule) ||
                    rule.Deadline <= now ||
                    !strategyMarkets.TryGetValue(instrument, out var accepted) ||
                    accepted.DeadlineMilliseconds <= now ||
                    accepted.DeadlineMilliseconds > rule.Deadline) return false;
                evidence = accepted;
                return true;
            }
        }

        public PaperAccountSnapshot GetAccount(InstrumentKey instrument) { return readiness.GetAccount(instrument); }
        public bool HasObservedOrders(InstrumentKey instrument) { return readiness.HasObservedOrders(instrument); }
        /// <summary>
        /// True when no instruments are known, because All over an empty set is true.
        /// </summary>
        public bool HasCurrentValuation { get { return Instruments.All(readiness.HasCurrentValuation); } }

        public void Tick(bool armed)
        {
            long now = clock.MonotonicMilliseconds;
            bool rollbackObserved = false;
            lock (gate)
            {
                if (stopping) return;
                // The first backwards reading fences the owner, and rollbackObserved makes
                // readiness be invalidated only once, outside the lock. While fenced, lastClock
                // stays frozen.
                if (now < lastClock && !clockFenced)
                {
                    clockFenced = true;
                    rollbackObserved = true;
                }
                if (!clockFenced) lastClock = now;
                // A caller's armed request is overridden to false while fenced or while the
                // transport has disarmed recovery.
                armed &= !clockFenced && !transport.RecoveryDisarmed;
            }
            if (rollbackObserved) readiness.Invalidate(true);
            // Sent on every Tick, including disarmed ones. The permission expires 1000 ms after
            // this tick's clock reading.
            Lane.UpdateSessionPermission(new ExecutionSessionPermission(
                Context,
                Generation,
                Interlocked.Increment(ref permissionRevision),
                checked(now + 1000),
                true,
                true,
                armed));
            Lane.Tick();
            // No step starts while disarmed, while the previous step is still running, or before
            // the 250 ms spacing has passed.
            if (!armed || (strategyStep != null && !strategyStep.IsCompleted) || now < nextStrategyStep) return;
            var unfinished = Lane.SnapshotStrategies().Where(TerminalExchangeSessions.ContractStrategyUnfinished).ToArray();
            if (unfinished.Length == 0) return;
            nextStrategyStep = checked(now + 250);
            // For example, a cursor of 5 with 3 unfinished strategies selects index 2. The cursor
            // and the spacing have already advanced even if this view is then skipped.
            var view = unfinished[(strategyCursor++ & int.MaxValue) % unfinished.Length];
            if (view.Phase == StrategyPhase.Completed) return;
            strategyStep = StepAsync(view);
        }

        /// <summary>
        /// Every paper market frame raises the position revision, so the target's stale current
        /// protection is read again from the paper exchange before the step, as the live owners
        /// recover theirs. Cancellation from stopping is swallowed. Any other failure invalidates
        /// strategy market data for the target instrument. Either way the returned task never
        /// faults, so DrainAsync's await of it does not throw.
        /// </summary>
        private async Task StepAsync(StrategyView view)
        {
            try
            {
                foreach (var protection in Lane.SnapshotProtection())
                    if (protection.IsCurrent && protection.Intent.Target.Equals(view.Target) &&
                        protection.Status == PositionProtectionStatus.Stale)
                        await Lane.RecoverProtectionAsync(protection.Intent.Id, stop.Token).ConfigureAwait(false);
                await Lane.StepStrategyAsync(view, stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch { Lane.InvalidateStrategyMarket(view.Target.Instrument); }
        }

        public Task StopAndDrainAsync()
        {
            lock (gate)
            {
                // Repeated calls return the same drain task. Setting stopping and cancelling under
                // the gate makes Tick, registration and lookups refuse from this point on.
                if (draining != null) return draining;
                stopping = true;
                stop.Cancel();
                draining = DrainAsync();
                return draining;
            }
        }

        private async Task DrainAsync()
        {
            // DrainAsync is started inside the lock; yielding makes its body run after the caller
            // has released the gate.
            await Task.Yield();
            try
            {
                // Revokes the permission first, then waits for the already cancelled step, then
                // drains the lane. The finally block disposes the readiness view and the
                // cancellation source even if draining fails.
                Lane.InvalidateSessionPermission();
                if (strategyStep != null) await strategyStep.ConfigureAwait(false);
                await Lane.StopAndDrainAsync().ConfigureAwait(false);
            }
            finally { readiness.Dispose(); stop.Dispose(); }
        }
    }
}
