/*
 * One passed outcome learned into a capacity profile: the trade rate, burst, retained trades and
 * history the chart carried while every frame stayed within budget.
 */
using System;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class FeedCapacityEvidence
    {
        public string Id;
        public int Tps, Burst, Retained, History;
    }
}
