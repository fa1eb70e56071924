/*
 * Derives exit indicators for a single open position, answering WAIT with a reason unless the
 * account view, lease generation, binding revision and chart-session trades all agree and are
 * recent. Valid calls keep or rebuild per-position state: the scope identity, the first observed
 * take-profit, and the best price since observation began. That state feeds
 * DecisionIndicators.Evaluate, and the resulting snapshot is stamped with where its target and
 * extrema came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lynx.ChartData.Contracts;
using Lynx.Trading;

namespace TickTerminalBench
{
    /// <summary>Explicit-chart/on-demand exit indicators from an immutable generation and original session.</summary>
    public sealed class ScopedExitIndicators
    {
        public sealed class Result
        {
            public InstrumentKey Instrument;
            public TradingContext? Context;
            public int ChartSessionId;
            public long Generation, BindingRevision, AccountRevision, ObservedFrom;
            public bool HasPosition;
            public string ExchangePositionId;
            public string TargetBasis, ExtremaBasis;
            public DecisionIndicators.Snapshot Snapshot;
            /// <summary>
            /// Stays true only while instrument, session, generation, binding, the view's context
            /// and revision, and the fresh flag all still match, and the snapshot is no more than
            /// 1600 old; any newer account revision makes it stale.
            /// </summary>
            public bool IsCurrent(InstrumentKey instrument, int session, long now, TabAccountView view, bool fresh, long generation, long binding) => Instrument.Equals(instrument) && ChartSessionId == session && Generation == generation && BindingRevision == binding && view != null && Context.HasValue && Context.Value.Equals(view.Snapshot.Context) && view.Instrument.Equals(instrument) && fresh && AccountRevision == view.Snapshot.Revision && Snapshot != null && now >= Snapshot.observedAt && now - Snapshot.observedAt < 1600;
        }
        DecisionIndicators engine = new DecisionIndicators();
        TradingContext? context;
        InstrumentKey instrument;
        int session;
        /// <summary>
        /// revision and lastTime come from the previous accepted call; observedFrom marks when the
        /// current scope began and limits which ticks count toward best.
        /// </summary>
        long generation, binding, revision, lastTime, observedFrom;
        AccountPosition position;
        /// <summary>
        /// This is the most favourable price seen since observedFrom: the highest for a long and
        /// the lowest for a short, starting from the entry price.
        /// </summary>
        double best;
        decimal? firstTarget;
        public void Reset() { engine = new DecisionIndicators(); context = default; position = null; firstTarget = null; best = 0; revision = lastTime = observedFrom = 0; }
        static bool SamePosition(AccountPosition a, AccountPosition b) => a != null && b != null && a.Key.Equals(b.Key) && a.ExchangeId == b.ExchangeId && a.EntryPrice == b.EntryPrice && a.Quantity == b.Quantity && a.OpenedAt == b.OpenedAt;

        public Result Evaluate(InstrumentKey key, int chartSession, long now, TabAccountView view, bool fresh, long leaseGeneration, long bindingRevision,
            DumpIndicatorsV3.Snapshot dump, IReadOnlyList<DumpIndicatorsV3.Trade> ticks, DecisionIndicators.History history, DecisionSettings settings, double costs, bool complete)
        {
            var r = new Result { Instrument = key, ChartSessionId = chartSession, Context = view?.Snapshot.Context, Generation = leaseGeneration,
                BindingRevision = bindingRevision, AccountRevision = view?.Snapshot.Revision ?? 0, HasPosition = view?.Positions.Count > 0 };
            string reason = null;
            double age = view == null ? double.PositiveInfinity : TradingAccountSnapshot.MonotonicSeconds - view.Snapshot.ObservedAt;
            // The gates run in order, so only the first failing reason is reported. The account
            // age must be at least 0 and under 20, with RealOnly mode and IndependentRecovery
            // coverage.
            if (view == null || !fresh || age < 0 || age >= 20 || !view.Instrument.Equals(key) || !view.Snapshot.Context.Accepts(key) ||
                view.Snapshot.Context.Mode != TradingMode.Real || view.Snapshot.Coverage != AccountSnapshotCoverage.RestAccount || leaseGeneration <= 0)
                reason = "Waiting for the original fresh account binding";
            else if (view.Positions.Count != 1) reason = view.Positions.Count == 0 ? "No position on this account instrument" : "Ambiguous position scope";
            else if (!complete || dump == null || !dump.Instrument.Equals(key) || dump.ChartSessionId != chartSession || dump.symbol != key.Symbol ||
                     now < dump.observedAt || now - dump.observedAt >= 1600 || ticks == null || ticks.Count == 0 || ticks[ticks.Count - 1].Time > now || now - ticks[ticks.Count - 1].Time > 1500)
                reason = "Waiting for complete original chart/session trades";
            if (reason != null) { Reset(); r.Snapshot = Wait(key, now, reason); return r; }

            var p = view.Positions[0];
            // A null OpenedAt passes this check, because null is neither 0 nor greater than now.
            // The opened time then falls back to observedFrom.
            bool verifiedPosition = !string.IsNullOrEmpty(p.ExchangeId) && p.EntryPrice > 0m &&
                    (p.Key.Side == PositionSide.Long || p.Key.Side == PositionSide.Short) && !(p.OpenedAt > now) && p.OpenedAt != 0;
            if (!verifiedPosition)
            {
                Reset(); r.Snapshot = Wait(key, now, "Invalid position identity or entry"); return r;
            }
            // The scope is kept only if everything matches the previous call, the revision has not
            // gone back, and at most 2500 has passed since lastTime. Otherwise all accumulated
            // state restarts from this call.
            if (!(context.HasValue && context.Value.Equals(view.Snapshot.Context) && instrument.Equals(key) && session == chartSession && generation == leaseGeneration &&
                  binding == bindingRevision && SamePosition(position, p) && view.Snapshot.Revision >= revision && now >= lastTime && now - lastTime <= 2500))
            {
                Reset(); context = view.Snapshot.Context; instrument = key; session = chartSession; generation = leaseGeneration; binding = bindingRevision;
                // The take-profit is captured once, when the scope starts, so later account
                // changes to it do not move the target.
                position = p; observedFrom = now; best = (double)p.EntryPrice; firstTarget = p.TakeProfit > 0 ? p.TakeProfit : (decimal?)null;
            }
            revision = view.Snapshot.Revision; lastTime = now;
            // For example, a long entered at 10.0 with ticks at 10.4 and 10.2 gets best 10.4.
            // Non-finite and non-positive prices are skipped.
            foreach (var t in ticks) if (t.Time >= observedFrom && t.Time <= now && DecisionSettings.Finite(t.Price) && t.Price > 0)
                best = p.Key.Side == PositionSide.Long ? Math.Max(best, t.Price) : Math.Min(best, t.Price);
            r.ObservedFrom = observedFrom; r.ExchangePositionId = p.ExchangeId;
            r.TargetBasis = firstTarget.HasValue ? "FIRST_OBSERVED_ACCOUNT_TP" : "UNAVAILABLE"; r.ExtremaBasis = "OBSERVED_SINCE_CONTEXT; lifetime extrema unverified";
            if (!firstTarget.HasValue) { r.Snapshot = Wait(key, now, "Initial target unavailable; no settings fallback"); return r; }

            long opened = p.OpenedAt ?? observedFrom;
            // The identity joins every scope component, so a change to any of them gives the
            // engine a different position identity.
            string identity = $"{key}|{view.Snapshot.Context.Connection.ProfileId}|{view.Snapshot.Context.Mode}|{leaseGeneration}|{bindingRevision}|{chartSession}|{p.ExchangeId}|{observedFrom}";
            r.Snapshot = engine.Evaluate(key.Symbol, now, dump, ticks, history, settings, costs,
                new DecisionIndicators.Position(identity, opened, p.Key.Side == PositionSide.Long, (double)p.EntryPrice, (double)firstTarget.Value, best));
            r.Snapshot.targetSource = r.TargetBasis; r.Snapshot.positionMetricsComplete = false;
            r.Snapshot.confidenceExplanation += " Observed account TP; initial TP and lifetime extrema unverified.";
            r.Snapshot.exitExplanation = r.Snapshot.exitExplanation?.Replace("INITIAL_POSITION_TP_FALLBACK", r.TargetBasis);
            // An invalid engine result is still returned, but it is shown as NEUTRAL at 50, the
            // same as Wait.
            if (!r.Snapshot.valid) { r.Snapshot.confidenceStatus = "NEUTRAL"; r.Snapshot.displayedConfidence = 50; }
            return r;
        }
        static DecisionIndicators.Snapshot Wait(InstrumentKey key, long now, string reason) => new DecisionIndicators.Snapshot { symbol = key.Symbol, mode = "POSITION", observedAt = now, status = "WAIT", confidenceStatus = "NEUTRAL", displayedConfidence = 50, valid = false, positionMetricsComplete = false, reason = reason, history = new DecisionIndicators.History() };
    }
}
