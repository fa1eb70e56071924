/*
 * Tracks the lowest price seen after an anchor and turns it into a drop depth and a fee-adjusted
 * reward-to-risk multiple for an entry that targets the anchor.
 */
using System;

namespace TickTerminalBench
{
    public sealed class ManualDumpMeasure
    {
        public double Low { get; private set; } = Double.NaN;
        public long LowTime { get; private set; }
        public long LastLowChanged { get; private set; }
        public readonly long AnchorTime;
        public readonly double AnchorPrice;

        public ManualDumpMeasure(long time, double price)
        {
            AnchorTime = time;
            AnchorPrice = price;
        }

        /// <summary>
        /// Ignores points before the anchor and non-finite or non-positive prices; historical
        /// points date a new low by their own time, live ones by observedAt.
        /// </summary>
        public void Observe(long time, double price, long observedAt, bool historical)
        {
            if (time < AnchorTime || !Double.IsFinite(price) || price <= 0) return;
            if (Double.IsNaN(Low) || price < Low)
            {
                Low = price;
                LowTime = time;
                LastLowChanged = historical ? time : observedAt;
            }
        }

        public double Depth
        {
            // Percent drop from anchor to low, never negative: anchor 100 and low 92 give 8.
            get { return Double.IsNaN(Low) || AnchorPrice <= 0 ? 0 : Math.Max(0, (AnchorPrice - Low) / AnchorPrice * 100d); }
        }

        public double Target { get { return AnchorPrice; } }

        public bool TryRewardRisk(long now, double entry, double stop, out double multiple,
            double feeRate = 0)
        {
            multiple = 0;
            // Requires the low to be unchanged for at least 1000 time units and stop < entry <
            // anchor.
            if (Double.IsNaN(Low) || Low >= AnchorPrice || now - LastLowChanged < 1000 ||
                !Double.IsFinite(entry) || !Double.IsFinite(stop) || stop <= 0 ||
                entry <= stop || entry >= Target) return false;
            if (!Double.IsFinite(feeRate) || feeRate < 0 || feeRate >= 1) return false;
            // Example: target 100, entry 95, stop 93, feeRate 0.001 give reward 4.805, risk 2.188,
            // multiple about 2.2.
            double reward = Target - entry - feeRate * (entry + Target);
            double risk = entry - stop + feeRate * (entry + stop);
            if (reward <= 0 || risk <= 0) return false;
            multiple = reward / risk;
            return Double.IsFinite(multiple) && multiple > 0;
        }
    }
}
