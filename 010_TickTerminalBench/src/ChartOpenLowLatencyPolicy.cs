/*
 * Decides whether a chart open takes the low-latency path. The open kind is trimmed and
 * lower-cased before matching, so " Slot_Hot " matches, while a null or unknown kind without a
 * fresh hot snapshot does not.
 */
using System;

namespace TickTerminalBench
{
    public static class ChartOpenLowLatencyPolicy
    {
        /// <summary>
        /// Controls the *blocking wait budget* used before opening a chart.
        ///
        /// A fresh hot snapshot always allows a low-latency open; otherwise only the
        /// signal and fast/hot/late slot opens use it.
        /// </summary>
        public static bool ShouldUseLowLatencyOpen(string openKind, bool hasFreshHotSnapshot)
        {
            if (hasFreshHotSnapshot)
                return true;

            string kind = (openKind ?? string.Empty).Trim().ToLowerInvariant();
            return kind == "signal" ||
                   kind == "slot_fast" ||
                   kind == "slot_hot" ||
                   kind == "slot_late";
        }
    }
}
