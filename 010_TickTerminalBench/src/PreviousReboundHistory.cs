/*
 * Virtual outcomes of past signals, the "previous rebound" history the entry indicators score.
 * Each signal opens a virtual long at its last price with the policy's take-profit and stop-loss
 * percents; sampled prices of the same instrument (one observation scope: instrument, sampling
 * method and source) close it as SUCCESS at the target, FAILURE at the stop, TIMEOUT past the
 * virtual lifetime, or INVALID when the data stream broke. Closed outcomes are raised through
 * Closed (DecisionRuntime appends them to a file) and read back with Import. Evaluate turns the
 * instrument's recent outcomes under the same policy into a 0..100 prior: successes against a
 * neutral prior of HistoryPriorSamples, moved by the previous comparable outcome and the streak.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lynx.Trading;

namespace TickTerminalBench
{
    public sealed class PreviousReboundHistory
    {
        private const int MaxOutcomes = 5000;

        public sealed class ObservationScope
        {
            public InstrumentKey Instrument { get; }
            public string Method { get; }
            public string Source { get; }

            public ObservationScope(InstrumentKey instrument, string method, string source)
            {
                Instrument = instrument;
                Method = method ?? string.Empty;
                Source = source ?? string.Empty;
            }

            internal string Key => Instrument.Venue.Exchange + "|" + Instrument.Venue.Environment + "|" + Instrument.Symbol + "|" + Method + "|" + Source;
        }

        [Serializable]
        public sealed class Outcome
        {
            public string key, symbol, method, source, detect, policy, result, reason;
            public long openedAt, closedAt, deadline;
            public double entry, target, stop, exit, signalPercent, signalVelocity;
        }

        public event Action<Outcome> Closed;

        private readonly object gate = new object();
        private readonly List<Outcome> open = new List<Outcome>();
        private readonly List<Outcome> closed = new List<Outcome>();

        /// <summary>The policy text that outcomes are grouped by, e.g. "tp=1.5;sl=1;max=900".</summary>
        public static string Policy(double takeProfit, double stopLoss, double virtualSeconds)
        {
            return "tp=" + takeProfit.ToString("0.####", CultureInfo.InvariantCulture) +
                ";sl=" + stopLoss.ToString("0.####", CultureInfo.InvariantCulture) +
                ";max=" + virtualSeconds.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public void OpenSignal(ObservationScope scope, string detect, long openedAt, double price, double takeProfit, double stopLoss,
            double virtualSeconds, double signalPercent, double signalVelocity)
        {
            if (scope == null || !scope.Instrument.IsValid || !(price > 0) || !(takeProfit > 0) || !(stopLoss > 0) || !(virtualSeconds > 0)) return;
            var row = new Outcome
            {
                key = scope.Key, symbol = scope.Instrument.Symbol, method = scope.Method, source = scope.Source, detect = detect ?? string.Empty,
                policy = Policy(takeProfit, stopLoss, virtualSeconds), openedAt = openedAt, deadline = openedAt + (long)(virtualSeconds * 1000d),
                entry = price, target = price * (1d + takeProfit / 100d), stop = price * (1d - stopLoss / 100d),
                signalPercent = signalPercent, signalVelocity = signalVelocity
            };
            lock (gate) open.Add(row);
        }

        /// <summary>A sampled price closes the scope's open signals that reached their target or stop.</summary>
        public void Observe(ObservationScope scope, long now, double price)
        {
            if (scope == null || !(price > 0)) return;
            string key = scope.Key;
            CloseWhere(row => row.key == key && now >= row.openedAt && (price >= row.target || price <= row.stop || now > row.deadline),
                row => price >= row.target ? "SUCCESS" : price <= row.stop ? "FAILURE" : "TIMEOUT", now, price, "observed");
        }

        public void Invalidate(ObservationScope scope, long now, string reason)
        {
            if (scope == null) return;
            string key = scope.Key;
            CloseWhere(row => row.key == key, row => "INVALID", now, 0d, reason);
        }

        /// <summary>Invalidates the venue's open signals, or with expiredOnly only those past their lifetime.</summary>
        public void InvalidateVenue(VenueKey venue, long now, string reason, bool expiredOnly, string method, string source)
        {
            string prefix = venue.Exchange + "|" + venue.Environment + "|";
            CloseWhere(row => row.key.StartsWith(prefix, StringComparison.Ordinal) && row.method == method && row.source == source && (!expiredOnly || now > row.deadline),
                row => "INVALID", now, 0d, reason);
        }

        /// <summary>Signals past their lifetime without a price that decided them end as TIMEOUT.</summary>
        public void ExpireObservations(long now, string method, string source)
        {
            CloseWhere(row => row.method == method && row.source == source && now > row.deadline, row => "TIMEOUT", now, 0d, "expired");
        }

        public void Import(Outcome row)
        {
            if (row == null || string.IsNullOrEmpty(row.key) || string.IsNullOrEmpty(row.result)) return;
            lock (gate) Remember(row);
        }

        /// <summary>
        /// The prior for a new signal of the scope under the policy, from decided outcomes (SUCCESS,
        /// FAILURE, TIMEOUT as a failure) of the last HistoryAgeHours. An outcome whose signal depth
        /// is within half of the given depth is comparable.
        /// </summary>
        public DecisionIndicators.History Evaluate(ObservationScope scope, long now, string policy, double depth, double velocity,
            DecisionSettings settings, double neutralScore, int minimumSamples)
        {
            var history = new DecisionIndicators.History { Score = neutralScore };
            if (scope == null || settings == null) return history;
            string key = scope.Key;
            long since = now - (long)(settings.HistoryAgeHours * 3600000d);
            int successes = 0, samples = 0, streak = 0;
            Outcome latest = null, comparable = null;
            lock (gate)
            {
                for (int i = closed.Count - 1; i >= 0; i--)
                {
                    Outcome row = closed[i];
                    if (row.key != key || row.policy != policy || row.closedAt < since || row.closedAt > now || row.result == "INVALID") continue;
                    bool success = row.result == "SUCCESS";
                    if (latest == null) latest = row;
                    if (comparable == null && depth > 0 && Math.Abs(row.signalPercent - depth) <= depth * 0.5d) comparable = row;
                    if (streak == samples && (success == (latest.result == "SUCCESS"))) streak++;
                    samples++;
                    if (success) successes++;
                }
            }
            history.Samples = samples;
            if (samples == 0 || samples < minimumSamples) return history;
            double prior = settings.HistoryPriorSamples;
            double score = (successes * 100d + prior * neutralScore) / (samples + prior);
            if (comparable != null) score += comparable.result == "SUCCESS" ? settings.PreviousSuccessWeight : -settings.PreviousFailureWeight;
            bool winning = latest.result == "SUCCESS";
            history.Streak = winning ? streak : -streak;
            score += (winning ? 1 : -1) * settings.StreakWeight * Math.Min(streak - 1, 3);
            history.Score = Math.Max(0d, Math.Min(100d, score));
            history.Reliability = samples / (samples + prior);
            history.PreviousOutcomeAge = (now - latest.closedAt) / 1000d;
            history.PreviousSignalOutcome = latest.result;
            history.PreviousComparableOutcome = comparable?.result ?? "UNKNOWN";
            history.Source = "VIRTUAL_" + scope.Source;
            history.Scope = "INSTRUMENT";
            return history;
        }

        private void CloseWhere(Func<Outcome, bool> match, Func<Outcome, string> result, long now, double price, string reason)
        {
            var done = new List<Outcome>();
            lock (gate)
            {
                for (int i = open.Count - 1; i >= 0; i--)
                {
                    Outcome row = open[i];
                    if (!match(row)) continue;
                    open.RemoveAt(i);
                    row.result = result(row);
                    row.closedAt = now;
                    row.exit = price;
                    row.reason = reason ?? string.Empty;
                    Remember(row);
                    done.Add(row);
                }
            }
            foreach (Outcome row in done) Closed?.Invoke(row);
        }

        private void Remember(Outcome row)
        {
            closed.Add(row);
            if (closed.Count > MaxOutcomes) closed.RemoveRange(0, closed.Count - MaxOutcomes);
        }
    }
}
