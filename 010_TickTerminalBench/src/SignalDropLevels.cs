/*
 * Measures how far price has fallen from a reference high chosen before a signal. Initialize must
 * run first. It clears Levels and takes the highest valid tick between the start time and the
 * signal time, with the earliest tick winning ties. A later swing scan can replace it with a lower
 * confirmed swing high, and one Level is then seeded from ticks up to the signal. Observe passes
 * only ticks at or after the signal time to every level and advances LastTimeMs.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    public sealed class SignalDropLevels
    {
        public readonly List<Level> Levels = new List<Level>(7);
        public long SignalTimeMs { get; private set; }
        public long LastTimeMs { get; private set; }
        public bool PartialHistory { get; private set; }

        /// <summary>
        /// A tick counts only with a positive time and a positive, non-infinite price; a NaN price
        /// fails the comparison.
        /// </summary>
        private static bool Valid(MarketTick tick)
        {
            return tick.TimeMs > 0 && tick.Price > 0f && !float.IsInfinity(tick.Price);
        }

        public void Initialize(MarketTickRenderSnapshot ticks, long startTimeMs,
            long signalTimeMs)
        {
            Levels.Clear();
            SignalTimeMs = signalTimeMs;
            LastTimeMs = signalTimeMs;
            MarketTick first = default;
            long firstTime = long.MaxValue;
            float minPrice = float.MaxValue;
            for (int i = 0; i < ticks.Count; i++)
            {
                MarketTick tick = ticks[i];
                if (!Valid(tick) || tick.TimeMs < startTimeMs || tick.TimeMs > signalTimeMs) continue;
                firstTime = Math.Min(firstTime, tick.TimeMs);
                minPrice = Math.Min(minPrice, tick.Price);
                // first starts as default with price 0, so the first valid tick always replaces
                // it; later ticks win on a higher price, or on an equal price with an earlier
                // time.
                if (tick.Price > first.Price || (tick.Price == first.Price && tick.TimeMs < first.TimeMs))
                    first = tick;
            }
            // History counts as partial when the earliest qualifying tick is more than one second
            // after the start, or when no tick qualifies at all.
            PartialHistory = firstTime > startTimeMs + 1000L;
            // With no qualifying tick, Levels stays empty.
            if (!Valid(first)) return;

            // Swings must reverse by a tenth of the window range: high 100 and low 80 give 2. A
            // flat window gives 0, which skips the scan and keeps the first tick as High.
            float threshold = (first.Price - minPrice) * 0.1f;
            MarketTick high = first, highExtreme = first, low = first;
            float lowExtreme = first.Price;
            bool lowSearch = false;
            for (int i = 0; i < ticks.Count && threshold > 0f; i++)
            {
                MarketTick tick = ticks[i];
                if (!Valid(tick) || tick.TimeMs > signalTimeMs || tick.TimeMs < first.TimeMs) continue;
                // Skips the reference tick itself and any tick sharing its millisecond that is
                // drawn no later.
                if (tick.TimeMs == first.TimeMs && tick.VisualIndex <= first.VisualIndex) continue;
                // Before the switch, the scan tracks the running low and waits for a rebound of at
                // least the threshold; that tick opens a rally.
                if (!lowSearch)
                {
                    lowExtreme = Math.Min(lowExtreme, tick.Price);
                    if (tick.Price - lowExtreme >= threshold)
                    {
                        lowSearch = true;
                        highExtreme = tick;
                    }
                    continue;
                }
                // The rally peak is tracked until price falls the threshold below it. That
                // confirms a swing high, which replaces high only if lower. With threshold 2, 100,
                // 90, 93, 95, 92 confirms 95.
                if (tick.Price > highExtreme.Price) highExtreme = tick;
                if (highExtreme.Price - tick.Price < threshold) continue;
                if (highExtreme.Price < high.Price) high = highExtreme;
                lowSearch = false;
                lowExtreme = tick.Price;
            }
            var level = new Level(high);
            // Level.Observe drops ticks before High, so Low starts at the lowest point reached
            // between High and the signal.
            for (int i = 0; i < ticks.Count; i++)
                if (ticks[i].TimeMs <= signalTimeMs) level.Observe(ticks[i]);
            Levels.Add(level);
        }

        public void Observe(MarketTickRenderSnapshot ticks)
        {
            for (int i = 0; i < ticks.Count; i++)
            {
                MarketTick tick = ticks[i];
                if (!Valid(tick) || tick.TimeMs < SignalTimeMs) continue;
                LastTimeMs = Math.Max(LastTimeMs, tick.TimeMs);
                foreach (Level level in Levels) level.Observe(tick);
            }
        }

        public sealed class Level
        {
            public readonly MarketTick High;
            public MarketTick Low { get; private set; }
            public double DropPercent => 100d * (High.Price - Low.Price) / High.Price;

            public Level(MarketTick high) { High = high; Low = high; }

            public void Observe(MarketTick tick)
            {
                if (!Valid(tick)) return;
                // A tick qualifies if it is later than High, or in the same millisecond with a
                // visual index not below High's; only a lower price moves Low.
                bool newHigh = tick.TimeMs > High.TimeMs ||
                    (tick.TimeMs == High.TimeMs && tick.VisualIndex >= High.VisualIndex);
                if (newHigh && tick.Price < Low.Price) Low = tick;
            }
        }
    }
}
