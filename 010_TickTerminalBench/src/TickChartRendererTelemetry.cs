/*
 * The chart's gap and detect-coverage log lines. A visible gap is logged with its span, duration,
 * kind and reason; a detect mark's coverage (visible trades inside its time range) is logged once
 * per mark and outcome, so a chart redrawn every frame does not repeat it. A gap lifecycle
 * snapshot goes to the chart telemetry log with its state and counts.
 */
using System.Collections.Generic;
using System.Globalization;

namespace TickTerminalBench
{
    public sealed partial class TickChartRenderer
    {
        private readonly HashSet<string> loggedDetectCoverage = new HashSet<string>();

        private void LogVisibleGap(MarketGap gap, int visibleTickCount, float visualTicksPerSecond, string extra)
        {
            ChartTelemetry.Log("visible_gap", simulator != null ? simulator.CurrentSymbol : string.Empty,
                "start=" + gap.VisualStart.ToString("0.###", CultureInfo.InvariantCulture) +
                " end=" + gap.VisualEnd.ToString("0.###", CultureInfo.InvariantCulture) +
                " seconds=" + gap.Seconds.ToString("0.###", CultureInfo.InvariantCulture) +
                " kind=" + gap.Kind + " reason=" + gap.Reason +
                " timeStartMs=" + gap.TimeStartMs + " timeEndMs=" + gap.TimeEndMs +
                " visibleTicks=" + visibleTickCount +
                " tps=" + visualTicksPerSecond.ToString("0.###", CultureInfo.InvariantCulture) +
                (string.IsNullOrEmpty(extra) ? string.Empty : " " + extra));
        }

        private void LogDetectCoverageOnce(DetectLineMark mark, float markStart, float markEnd, int tradeCount, string outcome)
        {
            if (!loggedDetectCoverage.Add(mark.Id.ToString(CultureInfo.InvariantCulture) + "|" + outcome)) return;
            ChartTelemetry.Log("detect_coverage", simulator != null ? simulator.CurrentSymbol : string.Empty,
                "detect=" + mark.DetectName + " id=" + mark.Id + " outcome=" + outcome + " trades=" + tradeCount +
                " start=" + markStart.ToString("0.###", CultureInfo.InvariantCulture) +
                " end=" + markEnd.ToString("0.###", CultureInfo.InvariantCulture) +
                " startMs=" + mark.StartTimeMs + " endMs=" + mark.EndTimeMs);
        }
    }

    public static partial class ChartTelemetry
    {
        public static void LogGapLifecycleState(MarketGapLifecycle lifecycle, string reason)
        {
            Log("gap_lifecycle", lifecycle.Symbol,
                "reason=" + reason + " gap=" + lifecycle.GapId + " request=" + lifecycle.RequestId +
                " state=" + lifecycle.State + " kind=" + lifecycle.Kind + " gapReason=" + lifecycle.Reason +
                " gapStartMs=" + lifecycle.GapStartMs + " gapEndMs=" + lifecycle.GapEndMs +
                " returned=" + lifecycle.ReturnedTrades + " applied=" + lifecycle.AppliedTrades +
                " duplicates=" + lifecycle.DuplicateEvents + " healed=" + lifecycle.RenderHealed +
                (string.IsNullOrEmpty(lifecycle.Detail) ? string.Empty : " detail=" + lifecycle.Detail));
        }
    }
}
