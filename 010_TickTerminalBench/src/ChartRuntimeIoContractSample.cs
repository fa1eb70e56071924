/*
 * The output side of the per-symbol chart runtime's coverage contract, as UiRuntimeTelemetry
 * records it: with a symbol open, one chart is expected to show data. Within the grace period
 * after the chart opened no data is expected yet; after it, a chart without data counts as
 * expected but not observed. Without an open symbol nothing is expected.
 */
namespace TickTerminalBench
{
    public readonly struct ChartRuntimeIoContractSample
    {
        public readonly int Expected;
        public readonly int Observed;
        public readonly int Valid;
        public readonly string State;

        private ChartRuntimeIoContractSample(int expected, int observed, int valid, string state)
        {
            Expected = expected;
            Observed = observed;
            Valid = valid;
            State = state;
        }

        public static ChartRuntimeIoContractSample EvaluateOutput(bool hasActiveSymbol, bool hasChartData, bool runtimeActiveHasData,
            float activeRuntimeSeconds, float firstDataGraceSeconds)
        {
            if (!hasActiveSymbol) return new ChartRuntimeIoContractSample(0, 0, 0, "no_active_symbol");
            if (hasChartData) return new ChartRuntimeIoContractSample(1, 1, runtimeActiveHasData ? 1 : 0, runtimeActiveHasData ? "ok" : "stale_data");
            if (activeRuntimeSeconds < firstDataGraceSeconds) return new ChartRuntimeIoContractSample(0, 0, 0, "waiting_first_data");
            return new ChartRuntimeIoContractSample(1, 0, 0, "missing_chart_data");
        }
    }
}
