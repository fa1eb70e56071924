/*
 * A bounded window of recent millisecond samples (frame times or display latencies) with the
 * percentiles the capacity observer logs and compares against its frame budget.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    public sealed class FeedCapacityWindow
    {
        /// <summary>The newest 4096 samples are kept; older ones drop out first.</summary>
        private const int Capacity = 4096;
        private readonly Queue<double> samples = new Queue<double>();

        public int Count => samples.Count;

        public void Add(double milliseconds)
        {
            if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds)) return;
            if (samples.Count >= Capacity) samples.Dequeue();
            samples.Enqueue(milliseconds);
        }

        public void Clear() => samples.Clear();

        /// <summary>
        /// Nearest-rank percentile rounded up to whole milliseconds; -1 while the window is empty.
        /// With samples 1..100, 0.95 gives 95.
        /// </summary>
        public int Percentile(double fraction)
        {
            if (samples.Count == 0) return -1;
            var sorted = new List<double>(samples);
            sorted.Sort();
            int rank = (int)Math.Ceiling(Math.Max(0, Math.Min(1, fraction)) * sorted.Count);
            return (int)Math.Ceiling(sorted[Math.Max(0, rank - 1)]);
        }
    }
}
