/*
 * Summarises recent trade ticks for chart labels: base volume, quote volume and a per-second trade
 * rate over a 30 second window. Only valid, non-aggregated ticks from the last 15 minutes count.
 * Compact formats large numbers with k, M, B or T suffixes. The rebuild policy is a separate gate
 * that allows a history rebuild only when all its conditions hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    internal readonly struct CanvasFeedMetrics
    {
        public readonly double BaseVolume;
        public readonly double QuoteVolume;
        public readonly double TradesMA30s;
        public readonly int Samples;
        public readonly long OldestMs;

        private CanvasFeedMetrics(double volume, double quote, int rate, int samples, long oldest)
        {
            BaseVolume = volume;
            QuoteVolume = quote;
            // rate counts trades within the last 30 s, so this is trades per second; 45 trades
            // give 1.5.
            TradesMA30s = rate / 30.0;
            Samples = samples;
            OldestMs = oldest;
        }

        /// <summary>Executable replacement for one-second/cumulative aggregate semantics. Non-finite or non-positive details are rejected; every valid detail contributes size and size * price.</summary>
        public static CanvasFeedMetrics Calculate(IReadOnlyList<MarketTick> ticks, long nowMs, bool syntheticTime = false)
        {
            double volume = 0d, quote = 0d;
            int rate = 0, samples = 0;
            // Starts at nowMs, so OldestMs equals nowMs when no tick qualifies.
            long oldest = nowMs;
            if (ticks == null) return new CanvasFeedMetrics(volume, quote, rate, samples, oldest);
            for (int i = 0; i < ticks.Count; i++)
            {
                MarketTick tick = ticks[i];
                // Without a millisecond time, synthetic mode scales Time from seconds to ms;
                // otherwise 0 marks the tick as unusable.
                long eventMs = tick.TimeMs > 0 ? tick.TimeMs : (syntheticTime ? (long)(tick.Time * 1000f) : 0L);
                // Skips aggregated ticks, ticks after nowMs and ticks older than 900000 ms before
                // it; a zero time passes only in synthetic mode.
                if (tick.IsAggregated || (!syntheticTime && eventMs <= 0) || eventMs > nowMs || eventMs < nowMs - 900000L) continue;
                if (tick.Size <= 0f || float.IsNaN(tick.Size) || float.IsInfinity(tick.Size) || tick.Price <= 0f || float.IsNaN(tick.Price) || float.IsInfinity(tick.Price)) continue;
                volume += tick.Size; quote += (double)tick.Size * tick.Price; samples++; oldest = Math.Min(oldest, eventMs);
                // Strictly inside the last 30000 ms, so a tick exactly 30 s old adds volume but
                // not rate.
                if (eventMs > nowMs - 30000L) rate++;
            }
            return new CanvasFeedMetrics(volume, quote, rate, samples, oldest);
        }

        public static string Compact(double value)
        {
            string[] suffixes = { "", "k", "M", "B", "T" };
            int index = 0;
            // Divides by 1000 until below 1000 or out of suffixes, so 5e15 ends as "5000T".
            while (Math.Abs(value) >= 1000d && index < suffixes.Length - 1) { value /= 1000d; index++; }
            string text = value.ToString("0.##", CultureInfo.InvariantCulture);
            // When rounding to two decimals reaches 1000, the value moves up one suffix: 999996
            // becomes 999.996 k, formats as "1000" and is shown as "1M".
            return double.Parse(text, CultureInfo.InvariantCulture) >= 1000d && index < suffixes.Length - 1 ? (value / 1000d).ToString("0.##", CultureInfo.InvariantCulture) + suffixes[index + 1] : text + suffixes[index];
        }
    }
    public static class ProgressiveHistoryRebuildPolicy
    {
        /// <summary>
        /// All four must hold, so any queued trade still waiting holds the rebuild back.
        /// </summary>
        public static bool ShouldRebuild(
            bool rebuildPending,
            int queuedTrades,
            bool sessionValid,
            bool frameBudgetAvailable)
            => rebuildPending && queuedTrades <= 0 && sessionValid && frameBudgetAvailable;
    }
}
