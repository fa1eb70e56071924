/*
 * The progress file a calibration worker publishes beside its output and the controller polls:
 * which case it belongs to, the stage, events received of the total, frames and the fraction done.
 */
using System;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class FeedTestProgress
    {
        public string Context, Stage;
        public int Seed, Speed, Repeat, Total, Received, Frames;
        public double Seconds, Fps;
        public float Fraction;
    }
}
