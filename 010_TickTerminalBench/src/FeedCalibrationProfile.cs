/*
 * The saved result of one performance test for one render context: the 12 worker cases. A seed
 * and speed cell is recommended only when both its repeats passed and every lighter cell (fewer
 * history events, same or slower feed) is recommended too.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class FeedCalibrationProfile
    {
        public string Context, FixtureHash, CreatedUtc;
        public List<FeedCalibrationCase> Cases = new List<FeedCalibrationCase>();

        /// <summary>
        /// Exactly one case for each seed, speed and repeat of the protocol, all for this context
        /// and fixture.
        /// </summary>
        public bool ValidateComplete()
        {
            if (Cases == null || string.IsNullOrEmpty(Context)) return false;
            int expected = FeedCalibrationProtocol.Seeds.Length * FeedCalibrationProtocol.Speeds.Length * 2;
            if (Cases.Count != expected) return false;
            foreach (int seed in FeedCalibrationProtocol.Seeds)
                foreach (int speed in FeedCalibrationProtocol.Speeds)
                    for (int repeat = 1; repeat <= 2; repeat++)
                        if (Cases.FindAll(c => c != null && c.Seed == seed && c.Speed == speed && c.Repeat == repeat
                            && c.Context == Context && (FixtureHash == null || c.FixtureHash == null || c.FixtureHash == FixtureHash)).Count != 1) return false;
            return true;
        }

        public bool IsRecommended(int seed, int speed)
        {
            foreach (int lighterSeed in FeedCalibrationProtocol.Seeds)
                foreach (int lighterSpeed in FeedCalibrationProtocol.Speeds)
                {
                    if (lighterSeed > seed || lighterSpeed > speed) continue;
                    var runs = Cases.FindAll(c => c != null && c.Seed == lighterSeed && c.Speed == lighterSpeed);
                    if (runs.Count < 2 || !runs.TrueForAll(c => c.Passed)) return false;
                }
            return true;
        }

        public int RecommendedCells()
        {
            int count = 0;
            foreach (int seed in FeedCalibrationProtocol.Seeds)
                foreach (int speed in FeedCalibrationProtocol.Speeds)
                    if (IsRecommended(seed, speed)) count++;
            return count;
        }
    }
}
