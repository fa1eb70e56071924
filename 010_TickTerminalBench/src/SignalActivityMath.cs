/*
 * Keeps a short time-ordered series of prices and day volumes per symbol and derives scam risk and
 * dump quality percentages from it. SymbolSeries merges samples that share a time, trims old
 * samples from the front, and answers window queries by scanning backward from the newest sample.
 * CopySamples downsamples a window for detection. CalculateSignalMetrics weighs the drop from the
 * recent high, the distance below a moving average, day volume and the signed delta into the two
 * scores.
 */
namespace TickTerminalBench
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One monotonic quote bin for a watched symbol. Stores the latest flow value in that bin
    /// so every lookback covers the same time range regardless of state-machine tick cadence.
    /// </summary>
    readonly struct SymbolSample
    {
        public readonly long Time;
        public readonly float Price, DayVolumeMln;
        public SymbolSample(long time, float price, float dayVolumeMln) { Time = time; Price = price; DayVolumeMln = dayVolumeMln; }
    }

    /// <summary>
    /// Queries assume samples arrive in nondecreasing time, because backward scans stop at the
    /// first sample older than the window.
    /// </summary>
    sealed class SymbolSeries
    {
        readonly List<SymbolSample> samples = new List<SymbolSample>(512);
        public int Count => samples.Count;
        public long FirstTime => samples.Count > 0 ? samples[0].Time : 0;
        public SymbolSample Last => samples[samples.Count - 1];

        public void Add(long time, float price, float dayVolumeMln)
        {
            if (samples.Count > 0 && samples[samples.Count - 1].Time == time)
            {
                // Keep the latest value in that second.
                samples[samples.Count - 1] = new SymbolSample(time, price, dayVolumeMln);
                return;
            }

            samples.Add(new SymbolSample(time, price, dayVolumeMln));
        }

        /// <summary>
        /// Removes the whole leading run older than minTime in a single RemoveRange call, so the
        /// list stays sorted.
        /// </summary>
        public void Prune(long minTime)
        {
            int remove = 0;
            while (remove < samples.Count && samples[remove].Time < minTime) remove++;
            if (remove > 0) samples.RemoveRange(0, remove);
        }

        public bool TryGetAverageRange(long startTime, float seconds, out float average)
        {
            // The window runs from startTime to startTime plus ceil(seconds), both ends inclusive.
            // For example, start 100 with 2.5 seconds averages the samples timed 100 through 103.
            long end = startTime + ActivityMath.CeilToInt(seconds);
            float sum = 0f;
            int count = 0;
            for (int i = samples.Count - 1; i >= 0; i--)
            {
                SymbolSample s = samples[i];
                if (s.Time > end) continue;
                if (s.Time < startTime) break;
                sum += s.Price;
                count++;
            }

            average = count > 0 ? sum / count : 0f;
            return count > 0;
        }

        public bool TryGetMinRange(long from, long to, out float low)
        {
            low = 0f;
            // This fails unless the series spans the whole window: the first sample must be at or
            // before from, and the last at or after to.
            if (samples.Count == 0 || FirstTime > from || Last.Time < to) return false;
            for (int i = samples.Count - 1; i >= 0; i--)
            {
                SymbolSample s = samples[i];
                if (s.Time < from) break;
                // Include the current bar close so a short local dump can become its own low.
                if (s.Time <= to && s.Price > 0f)
                    low = low == 0f ? s.Price : Math.Min(low, s.Price);
            }
            // Non-positive prices are ignored, so a window holding only such prices also fails.
            return low > 0f;
        }

        /// <summary>
        /// A price tied with the minimum still counts as lowest, and an empty window returns true.
        /// </summary>
        public bool IsLowestSince(float price, long minTime)
        {
            for (int i = samples.Count - 1; i >= 0; i--)
            {
                SymbolSample s = samples[i];
                if (s.Time < minTime) break;
                if (s.Price < price) return false;
            }
            return true;
        }

        public bool TryGetMaxSince(long minTime, out float high)
        {
            high = 0f;
            bool found = false;
            for (int i = samples.Count - 1; i >= 0; i--)
            {
                SymbolSample s = samples[i];
                if (s.Time < minTime) break;
                high = found ? ActivityMath.Max(high, s.Price) : s.Price;
                found = true;
            }
            return found;
        }

        public SignalDetectSample[] CopySamples(long startTime, long endTime, int maxItems)
        {
            if (samples.Count <= 0 || maxItems <= 0) return Array.Empty<SignalDetectSample>();
            var indexes = new List<SymbolSample>(ActivityMath.Min(samples.Count, maxItems));
            for (int i = 0; i < samples.Count; i++)
            {
                SymbolSample sample = samples[i];
                if (sample.Time >= startTime && sample.Time <= endTime && sample.Price > 0f)
                    indexes.Add(sample);
            }
            if (indexes.Count <= 0) return Array.Empty<SignalDetectSample>();

            // The stride is ceil(count / maxItems), and the newest sample is appended if the
            // stride skipped it, so the result can hold maxItems + 1 entries. For example, 11
            // samples with maxItems 4 give stride 3, which picks 0, 3, 6 and 9 and then adds 10.
            int stride = Math.Max(1, ActivityMath.CeilToInt((float)indexes.Count / maxItems));
            var source = new List<SignalDetectSample>(ActivityMath.Min(indexes.Count, maxItems));
            for (int sourceIndex = 0; sourceIndex < indexes.Count; sourceIndex += stride)
            {
                SymbolSample sample = indexes[sourceIndex];
                // Sample times are multiplied by 1000 to fill the TimeMs field of
                // SignalDetectSample.
                source.Add(new SignalDetectSample(sample.Time * 1000L, sample.Price, sample.DayVolumeMln));
            }
            SymbolSample last = indexes[indexes.Count - 1];
            SignalDetectSample lastSource = new SignalDetectSample(last.Time * 1000L, last.Price, last.DayVolumeMln);
            if (source.Count == 0 || source[source.Count - 1].TimeMs != lastSource.TimeMs)
                source.Add(lastSource);
            return source.ToArray();
        }
    }

    readonly struct SignalMetricSnapshot
    {
        public readonly float ScamRiskPercent, DumpQualityPercent;
        public SignalMetricSnapshot(float scamRiskPercent, float dumpQualityPercent) { ScamRiskPercent = scamRiskPercent; DumpQualityPercent = dumpQualityPercent; }
    }

    /// <summary>Readable copies of the existing Scam Risk and Dump Quality formulas.</summary>
    static class SignalActivityMath
    {
        internal static SignalMetricSnapshot CalculateSignalMetrics(SymbolSeries series, SymbolSample latest, long now, float maxTime, float maSeconds, float deltaPercent)
        {
            float high = latest.Price;
            // The out argument replaces the preset value, so high is 0 when no sample is found.
            // The drop then comes from a negative deltaPercent instead.
            series.TryGetMaxSince(now - (long)ActivityMath.Max(1f, maxTime), out high);
            float backFromHighPercent = high > 0f ? ActivityMath.Max(0f, (high - latest.Price) / high * 100f) : ActivityMath.Abs(ActivityMath.Min(0f, deltaPercent));

            float average = latest.Price;
            // The reference window starts max(2 × maSeconds, maSeconds + 1) back, and the current
            // window starts max(1, maSeconds) back. Each spans ceil(maSeconds), and a failed
            // lookup yields 0.
            series.TryGetAverageRange(now - (long)ActivityMath.Max(maSeconds * 2f, maSeconds + 1f), maSeconds, out average);
            float currentAverage = latest.Price;
            series.TryGetAverageRange(now - (long)ActivityMath.Max(1f, maSeconds), maSeconds, out currentAverage);
            float distanceFromMaPercent = average > 0f ? ActivityMath.Max(0f, (currentAverage - latest.Price) / average * 100f) : 0f;

            float drawdownRisk = ActivityMath.Clamp01(backFromHighPercent / 6f);
            float maRisk = ActivityMath.Clamp01(distanceFromMaPercent / 2.5f);
            float volumeRisk = ActivityMath.Clamp01(ActivityMath.Log10(ActivityMath.Max(1f, latest.DayVolumeMln)) / 3.5f);
            float downsideWithoutVolume = ActivityMath.Clamp01(ActivityMath.Abs(ActivityMath.Min(0f, deltaPercent)) / 8f);
            // For example, take delta −4%, no distance below the moving average, and DayVolumeMln
            // 10. Then downside is 0.5 and volume risk is log10(10) / 3.5 ≈ 0.286, so scam risk is
            // (0.55 + 0.175 − 0.029) × 100 ≈ 69.6.
            float scamRisk = ActivityMath.Clamp((0.55f + downsideWithoutVolume * 0.35f - maRisk * 0.42f - volumeRisk * 0.1f) * 100f, 0f, 100f);
            // Continuing that example, a price 3% below a high of 100 gives drawdown 0.5. Dump
            // quality is then (0.23 + 0.051 + 0.304 × 0.12) × 100 ≈ 31.8.
            float dumpQuality = ActivityMath.Clamp((drawdownRisk * 0.46f + maRisk * 0.24f + volumeRisk * 0.18f + (1f - scamRisk / 100f) * 0.12f) * 100f, 0f, 100f);
            return new SignalMetricSnapshot(scamRisk, dumpQuality);
        }
    }
}
