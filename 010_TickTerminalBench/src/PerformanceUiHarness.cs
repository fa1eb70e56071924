/*
 * Drives a feed calibration controller for UI validation and saves screenshots into the --output
 * directory. In preview mode it shows a stored profile as a report and captures it, then shows the
 * warning variant and captures again. Otherwise it starts a calibration run and captures one
 * progress screen once more than 20 seconds have passed. When the run ends it captures the final
 * report, writes the registry status to result.txt and quits with 1 if the run faulted.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class PerformanceUiHarness : MonoBehaviour
    {
        static void Capture(string path)
        {
            // Capture is only called after WaitForEndOfFrame, when the finished frame is available
            // to ScreenCapture. The texture is destroyed after encoding.
            var screenshot = ScreenCapture.CaptureScreenshotAsTexture();
            if (screenshot == null) throw new InvalidOperationException("UI screenshot unavailable");
            File.WriteAllBytes(path, screenshot.EncodeToPNG()); Destroy(screenshot);
        }
        static string Arg(string key)
        {
            var args = Environment.GetCommandLineArgs();
            // Returns an empty string when the key is absent or has no value after it.
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == key) return args[i + 1];
            return "";
        }
        IEnumerator Start()
        {
            Application.runInBackground = true;
            Application.targetFrameRate = 240;
            QualitySettings.vSyncCount = 0;
            var camera = new GameObject("UI camera").AddComponent<Camera>();
            camera.backgroundColor = TerminalTheme.Background; camera.clearFlags = CameraClearFlags.SolidColor;
            var chart = gameObject.AddComponent<TickChartRenderer>();
            // The chart stays disabled and serves only as the object handed to the controller's
            // run.
            chart.enabled = false;
            chart.smoothTimeZoomEnabled = true; chart.smoothTimeWindowMinutes = 5f;
            var controller = gameObject.AddComponent<FeedCalibrationController>();
            var output = Arg("--output"); Directory.CreateDirectory(output);
            var preview = Arg("--preview-report");
            if (!string.IsNullOrEmpty(preview))
            {
                var profile = JsonUtility.FromJson<FeedCalibrationProfile>(File.ReadAllText(preview));
                // The boolean chooses the report view on the first call and the warning view on
                // the second. The one-second waits let each view settle before it is captured.
                controller.PreviewForValidation(profile, false);
                yield return new WaitForSecondsRealtime(1f);
                yield return new WaitForEndOfFrame(); Capture(Path.Combine(output, "report.png"));
                yield return new WaitForSecondsRealtime(1f);
                controller.PreviewForValidation(profile, true);
                yield return new WaitForSecondsRealtime(1f);
                yield return new WaitForEndOfFrame(); Capture(Path.Combine(output, "warning.png"));
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit(); yield break;
            }
            yield return null;
            var task = controller.RunForValidation(chart);
            var began = Time.realtimeSinceStartupAsDouble;
            bool captured = false;
            while (!task.IsCompleted)
            {
                // The captured flag limits the run to one progress screenshot, taken only if the
                // run lasts past 20 seconds.
                if (!captured && Time.realtimeSinceStartupAsDouble - began > 20.0)
                {
                    captured = true; yield return new WaitForEndOfFrame();
                    Capture(Path.Combine(output, "progress.png"));
                }
                yield return null;
            }
            yield return new WaitForEndOfFrame(); Capture(Path.Combine(output, "report.png"));
            yield return new WaitForSecondsRealtime(1f);
            File.WriteAllText(Path.Combine(output, "result.txt"), FeedCalibrationRegistry.Status);
            Application.Quit(task.IsFaulted ? 1 : 0);
        }
    }
}
