/*
 * The optional gate between fired signals and new charts. While enabled it admits a signal's chart
 * only within the capacity the performance test qualified, with the 35% reserve the test report
 * names: trade rate and 100 ms burst per selected tab, and retained plus required history. Runtime
 * overload always refuses. Refusals are counted and the last one is shown in the test window.
 */
using System;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    public static class FeedCapacityGuard
    {
        private const string EnabledKey = "FeedCapacityGuard.Enabled";
        private static bool? enabled;
        public static bool Enabled => enabled ?? (enabled = PlayerPrefs.GetInt(EnabledKey, 0) != 0).Value;
        public static int Skipped { get; private set; }
        public static string LastReason { get; private set; } = "-";

        /// <summary>Enabling needs a qualified profile for the current settings.</summary>
        public static void SetEnabled(bool value)
        {
            if (value && FeedCalibrationRegistry.Profile == null)
                throw new InvalidOperationException("Run a complete performance test for these settings first.");
            enabled = value;
            PlayerPrefs.SetInt(EnabledKey, value ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>Null admits; otherwise the reason the signal's chart would exceed capacity.</summary>
        public static string Evaluate(FeedCalibrationProfile profile, int macro, int hyper, int retained, int requiredSamples,
            int evaluationCount, int selectedTabs, bool overloaded)
        {
            if (profile == null || !profile.ValidateComplete()) return "uncalibrated";
            if (overloaded) return "runtime_overloaded";
            if (macro < 0 || hyper < 0 || requiredSamples < 0) return "capacity_unknown";
            double rate = 0, burst = 0; long history = 0;
            foreach (var result in profile.Cases)
            {
                if (!profile.IsRecommended(result.Seed, result.Speed)) continue;
                rate = Math.Max(rate, Math.Floor(result.PeakSecond * .65));
                burst = Math.Max(burst, Math.Floor(result.Peak100ms * .65));
                history = Math.Max(history, result.Seed);
            }
            if (rate <= 0) return "no_qualified_capacity";
            int tabs = Math.Max(1, selectedTabs);
            if ((double)macro * tabs > rate) return "rate_exceeds_capacity";
            if ((double)hyper * tabs > burst) return "burst_exceeds_capacity";
            if ((long)Math.Max(0, retained) + requiredSamples > history) return "history_exceeds_capacity";
            return null;
        }

        /// <summary>Returns whether the signal is admitted, counting and remembering a refusal.</summary>
        public static bool Record(string symbol, string detect, string reason)
        {
            if (reason == null) return true;
            Skipped++;
            LastReason = symbol + " · " + (detect ?? "-") + " · " + reason;
            return false;
        }

        /// <summary>
        /// Signals without a cache capacity snapshot (BingX): the observed candidate load stands
        /// for it, its one-second rate must stay under the session's live limit, and the required
        /// history is that rate over the detect's sample window.
        /// </summary>
        public static bool Admit(SignalDetectHit hit, VenueKey venue, int sessionLiveLimit)
        {
            if (!Enabled) return true;
            var load = FeedCapacityObserver.CandidateLoad(hit.Symbol);
            if (load.Item1 >= sessionLiveLimit) return Record(hit.Symbol, hit.DetectName, "session_live_limit");
            int required = (int)Math.Min(int.MaxValue, Math.Ceiling(load.Item1 * Math.Max(1f, hit.SampleSeconds)));
            return Record(hit.Symbol, hit.DetectName, Evaluate(FeedCalibrationRegistry.Profile, load.Item1, load.Item2, 0, required, -1, 1,
                FeedCapacityObserver.RuntimeOverloaded));
        }
    }
}
