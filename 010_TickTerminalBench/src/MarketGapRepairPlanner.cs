/*
 * Turns a gap the background scan found into the window a repair fetches. A gap that exists only
 * through chart positioning ("RENDER/TIMEBASE GAP") needs no fetch: its ticks are re-projected.
 * A gap with exchange times is fetched over those times widened by the padding on each side;
 * otherwise the recheck window, converted from chart positions by the caller, is used.
 */
namespace TickTerminalBench
{
    public readonly struct MarketGapRepairWindow
    {
        public readonly long StartMs;
        public readonly long EndMs;
        public readonly string Source;
        public readonly bool RequiresRenderReprojection;

        public MarketGapRepairWindow(long startMs, long endMs, string source, bool requiresRenderReprojection)
        {
            StartMs = startMs;
            EndMs = endMs;
            Source = source ?? string.Empty;
            RequiresRenderReprojection = requiresRenderReprojection;
        }

        public bool IsValid => RequiresRenderReprojection || StartMs > 0L && EndMs > StartMs;
    }

    public static class MarketGapRepairPlanner
    {
        public static MarketGapRepairWindow BuildWindow(MarketGap gap, float speed, long recheckStartMs, long recheckEndMs, float paddingSeconds)
        {
            if (gap.Reason == "RENDER/TIMEBASE GAP")
                return new MarketGapRepairWindow(gap.TimeStartMs, gap.TimeEndMs, "render-reprojection", true);
            long padding = (long)(System.Math.Max(0f, paddingSeconds) * 1000f);
            if (gap.TimeStartMs > 0L && gap.TimeEndMs >= gap.TimeStartMs)
                return new MarketGapRepairWindow(gap.TimeStartMs - padding, gap.TimeEndMs + padding, "gap-exchange-time", false);
            return new MarketGapRepairWindow(recheckStartMs, recheckEndMs, "visual-recheck", false);
        }
    }
}
