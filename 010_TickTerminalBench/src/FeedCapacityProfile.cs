/*
 * The observed capacity envelope of one render context: up to 32 passed outcomes, saved as JSON
 * by the capacity observer. A forecast is inside the envelope only when one piece of evidence
 * covered at least the candidate's rate, burst, retained trades and history together.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class FeedCapacityProfile
    {
        public string Context;
        public List<FeedCapacityEvidence> Evidence = new List<FeedCapacityEvidence>();

        /// <summary>Keeps the newest 32; evidence with an id already held is ignored.</summary>
        public void Add(FeedCapacityEvidence evidence)
        {
            if (evidence == null || Evidence.Exists(item => item.Id == evidence.Id)) return;
            Evidence.Add(evidence);
            if (Evidence.Count > 32) Evidence.RemoveRange(0, Evidence.Count - 32);
        }

        public string Forecast(int tps, int burst, int retained, int history)
        {
            if (Evidence.Count == 0) return "no_observed_evidence";
            foreach (var item in Evidence)
                if (tps <= item.Tps && burst <= item.Burst && retained <= item.Retained && history <= item.History)
                    return "within_observed_envelope";
            return "outside_observed_envelope";
        }
    }
}
