/*
 * Splits recent history into consecutive time windows that step backward from now, so history can
 * be fetched one age band at a time, and orders trades newest first. Ages are seconds before
 * nowMs, and each window spans nowMs minus its older age to nowMs minus its newer age, in
 * milliseconds.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    public readonly struct ProgressiveHistoryWindow
    {
        public readonly int FromAgeSeconds;
        public readonly int ToAgeSeconds;
        public readonly long StartMs;
        public readonly long EndMs;

        public ProgressiveHistoryWindow(int fromAgeSeconds, int toAgeSeconds, long startMs, long endMs)
        {
            // Negative ages and times are clamped to zero.
            FromAgeSeconds = Math.Max(0, fromAgeSeconds);
            ToAgeSeconds = Math.Max(0, toAgeSeconds);
            StartMs = Math.Max(0L, startMs);
            EndMs = Math.Max(0L, endMs);
        }
    }

    public static class ProgressiveHistoryWindowPlanner
    {
        public static List<ProgressiveHistoryWindow> BuildBackwardWindows(
            long nowMs,
            IReadOnlyList<int> boundariesSeconds)
        {
            return BuildBackwardWindows(nowMs, 0, boundariesSeconds);
        }

        public static List<ProgressiveHistoryWindow> BuildBackwardWindows(
            long nowMs,
            int startAgeSeconds,
            IReadOnlyList<int> boundariesSeconds)
        {
            var windows = new List<ProgressiveHistoryWindow>();
            if (nowMs <= 0 || boundariesSeconds == null || boundariesSeconds.Count <= 0)
                return windows;

            // The start age is always the first boundary; later boundaries below it are raised to
            // it, repeats are dropped and the list is sorted. With nowMs 1,000,000, start 0 and
            // boundaries 60, 10, 300, 10, the windows are 0-10s, 10-60s and 60-300s, the first
            // spanning 990,000..1,000,000 ms.
            var expanded = new List<int>(boundariesSeconds.Count + 1);
            expanded.Add(Math.Max(0, startAgeSeconds));
            for (int i = 0; i < boundariesSeconds.Count; i++)
            {
                int boundary = Math.Max(startAgeSeconds, boundariesSeconds[i]);
                if (!expanded.Contains(boundary))
                    expanded.Add(boundary);
            }

            expanded.Sort();
            for (int i = 1; i < expanded.Count; i++)
            {
                int from = expanded[i - 1];
                int to = expanded[i];
                // Every emitted window covers a positive span of time.
                if (to <= from)
                    continue;

                long start = nowMs - ((long)to * 1000L);
                long end = nowMs - ((long)from * 1000L);
                windows.Add(new ProgressiveHistoryWindow(from, to, start, end));
            }

            return windows;
        }

        /// <summary>
        /// A later time sorts first; on equal times the ordinally greater id comes first, and null
        /// ids compare as empty.
        /// </summary>
        public static int CompareNewestFirst(long leftTimeMs, string leftId, long rightTimeMs, string rightId)
        {
            int compare = rightTimeMs.CompareTo(leftTimeMs);
            if (compare != 0)
                return compare;

            return string.CompareOrdinal(rightId ?? string.Empty, leftId ?? string.Empty);
        }
    }
}
