/*
 * The fixed calibration matrix: three history sizes (events already on the chart when the feed
 * starts) at the normal and doubled feed speed, each run twice, which makes the 12 checks and the
 * 6 workload levels the performance test reports.
 */
namespace TickTerminalBench
{
    public static class FeedCalibrationProtocol
    {
        /// <summary>History events; 300,000 is the reference harness's own default.</summary>
        public static readonly int[] Seeds = { 100000, 300000, 600000 };
        public static readonly int[] Speeds = { 1, 2 };
    }
}
