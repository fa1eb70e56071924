/*
 * Which saved performance-test profile applies now. The render context (hardware, screen, frame
 * and chart settings) selects <context>.json in the calibration folder; a context marked
 * .invalidated by a started test, an unreadable file or an incomplete profile leaves no profile.
 */
using System;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    public static class FeedCalibrationRegistry
    {
        private static string loadedContext;
        public static FeedCalibrationProfile Profile { get; private set; }
        public static string Status { get; private set; } = "Not calibrated";

        /// <summary>Forgets the loaded profile, so the next Update reads the folder again.</summary>
        public static void Refresh()
        {
            loadedContext = null;
            Profile = null;
        }

        public static void Update(TickChartRenderer chart)
        {
            if (chart == null) { Profile = null; loadedContext = null; Status = "No chart renderer"; return; }
            string context = FeedCalibrationIdentity.Context(chart);
            if (context == loadedContext) return;
            loadedContext = context;
            Profile = null;
            string folder = FeedCalibrationIdentity.DirectoryPath, path = Path.Combine(folder, context + ".json");
            try
            {
                if (File.Exists(Path.Combine(folder, context + ".invalidated"))) { Status = "Not qualified: the last test for these settings did not complete"; return; }
                if (!File.Exists(path)) { Status = "Not calibrated for these display and chart settings"; return; }
                if (new FileInfo(path).Length > 262144L) { Status = "Profile rejected: file too large"; return; }
                var profile = JsonUtility.FromJson<FeedCalibrationProfile>(File.ReadAllText(path));
                if (profile == null || profile.Context != context || !profile.ValidateComplete() || profile.RecommendedCells() == 0)
                { Status = "Profile rejected: incomplete or without a qualified workload"; return; }
                Profile = profile;
                Status = "Calibrated: " + profile.RecommendedCells() + " / 6 workload levels";
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is UnauthorizedAccessException)
            {
                Status = "Profile unreadable: " + exception.GetType().Name;
            }
        }
    }
}
