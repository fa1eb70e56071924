/*
 * Keeps a smoothed mean of recent trade sizes as a volume benchmark. Update takes the tick list
 * and a clock in seconds and averages the finite positive sizes of non-aggregated ticks within 15
 * minutes of the newest one. It then moves Mean toward that average by a time-weighted blend whose
 * step size is bounded.
 */
using System;
using UnityEngine;

namespace TickTerminalBench
{
    sealed class TradeVolumeNormalizer
    {
        public float Mean { get; private set; }
        public int SampleCount { get; private set; }
        private double lastUpdate = double.NegativeInfinity;

        public void Update(System.Collections.Generic.IReadOnlyList<MarketTick> ticks, double now)
        {
            // Calls less than a second apart are ignored; the first call always passes because
            // lastUpdate starts at negative infinity.
            if (now - lastUpdate < 1.0) return;
            double elapsed = double.IsNegativeInfinity(lastUpdate) ? 0.0 : Math.Max(0.0, now - lastUpdate);
            lastUpdate = now;

            // The newest retained event defines the observation window.  Ignore synthetic chart bars
            // and never derive dates from Unity's runtime clock; replay/backtest data has its own timebase.
            long latestMs = 0;
            for (int i = 0; i < ticks.Count; i++) if (!ticks[i].IsAggregated && ticks[i].TimeMs > latestMs) latestMs = ticks[i].TimeMs;
            const long fifteenMinutesMs = 15L * 60L * 1000L;
            double sum = 0.0;
            int sampling = 0;
            for (int i = 0; i < ticks.Count; i++)
            {
                MarketTick tick = ticks[i];
                if (tick.IsAggregated || tick.TimeMs <= 0 || tick.TimeMs < latestMs - fifteenMinutesMs) continue;
                if (tick.Size <= 0f || float.IsNaN(tick.Size) || float.IsInfinity(tick.Size)) continue;
                sum += tick.Size;
                sampling++;
            }
            SampleCount = sampling;
            // With no usable ticks Mean drops to 0, so the next non-empty window seeds it afresh
            // instead of blending.
            if (sampling == 0) { Mean = 0f; return; }

            float observed = (float)(sum / sampling);
            if (Mean <= 0f) { Mean = observed; return; }

            // Exchange trade-size distributions are heavy tailed.  A 20-second EMA prevents one
            // whale print from changing the benchmark, while the 1.1^seconds band bounds how far
            // the mean may move per update.
            float weight = (float)(1.0 - Math.Exp(-Math.Min(elapsed, 5.0) / 20.0));
            float target = Mean + (observed - Mean) * weight;
            float maximumStep = (float)Math.Pow(1.1, Math.Min(elapsed, 5.0));
            Mean = Math.Max(Mean / maximumStep, Math.Min(Mean * maximumStep, target));
        }
    }
}
