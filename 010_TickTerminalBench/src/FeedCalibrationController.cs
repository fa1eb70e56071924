/*
 * Benchmarks the chart renderer by launching a separate worker process once for each history size,
 * feed speed and repeat. Each worker replays a recorded feed whose SHA-256 has been checked, and
 * its JSON result is validated against the request before a profile is saved under a hash of the
 * machine and display settings. Show must run first to set the chart and the idle predicate. OnGUI
 * then draws a modal IMGUI window with progress, per-row results and the guard toggle, and Run
 * starts from its button. While each worker runs, Run polls every 200 ms for a progress file and
 * aborts if trading stops being idle or the context hash changes. An invalidation marker is
 * written before the first case and is deleted only after a complete profile with at least one
 * recommended cell has been saved.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// All run state lives in instance fields that both the async Run loop and the IMGUI drawing
    /// code read and write. The static current field lets other code ask, through BlocksInput,
    /// whether this window is open.
    /// </summary>
    public sealed class FeedCalibrationController : MonoBehaviour
    {
        /// <summary>
        /// Null until a saved profile is loaded or a run begins. During a run it points at the
        /// profile being built, so the grid fills in case by case.
        /// </summary>
        FeedCalibrationProfile report;
        /// <summary>
        /// Last accepted worker progress snapshot. It is reset to null at the start of each case,
        /// so the metric cards show "Preparing" until the worker reports.
        /// </summary>
        FeedTestProgress progress;
        string status = "Runs 12 isolated checks (about 5–10 minutes). Close charts and disable signals first. No exchange orders are sent.";
        /// <summary>
        /// Overall progress in the range 0 to 1. It is set to step / 12 after each case and only
        /// moves forward within a case.
        /// </summary>
        float fraction;
        /// <summary>
        /// Number of finished cases. During a case it is also the zero-based index of the case now
        /// running.
        /// </summary>
        int completed;
        /// <summary>
        /// When true, the window draws the guard confirmation page instead of the test page.
        /// </summary>
        bool confirmGuard;
        double testStarted, finishedSeconds;
        Vector2 scroll;
        /// <summary>
        /// Set by Show and PreviewForValidation, and cleared in OnDestroy only when it still refers
        /// to this instance.
        /// </summary>
        static FeedCalibrationController current;
        /// <summary>
        /// Caller-supplied predicate. It is checked before the run, before each case, during every
        /// poll and once more before saving.
        /// </summary>
        Func<bool> idle;
        TickChartRenderer chart;
        bool visible;
        /// <summary>
        /// True from the start of Run until its finally block. It blocks a second concurrent Run
        /// and selects the in-progress layout.
        /// </summary>
        bool busy;
        /// <summary>
        /// Created fresh for each run and disposed in Run's finally. It is cancelled by the X
        /// button, the Cancel button, OnDisable and OnDestroy.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// Worker for the current case. Run's finally block kills it if it is still running when
        /// the run ends.
        /// </summary>
        Process child;
        /// <summary>
        /// Shows the window with an idle check that always returns true, then runs. The editor and
        /// null-chart checks in Run still apply.
        /// </summary>
        internal Task RunForValidation(TickChartRenderer target)
        {
            Show(target, () => true);
            return Run();
        }
        /// <summary>
        /// Displays a given profile without running anything. Passing true for warning opens
        /// straight onto the confirmation page.
        /// </summary>
        internal void PreviewForValidation(FeedCalibrationProfile value, bool warning)
        {
            report = value; visible = true; current = this;
            confirmGuard = warning; status = "Report preview: complete test results";
        }
        /// <summary>
        /// Accepts a progress snapshot only if the file exists, is at most 4096 bytes, names the
        /// same context, seed, speed and repeat, and has a Fraction in [0,1]. IO and argument
        /// errors are swallowed, so a file that is half-written or locked simply skips this poll.
        /// </summary>
        void ReadProgress(string path, string context, int seed, int speed, int repeat)
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > 4096L) return;
                var value = JsonUtility.FromJson<FeedTestProgress>(File.ReadAllText(path));
                if (value == null || value.Context != context || value.Seed != seed || value.Speed != speed || value.Repeat != repeat ||
                    float.IsNaN(value.Fraction) || value.Fraction < 0 || value.Fraction > 1) return;
                progress = value;
                // Blends the finished cases with progress inside the current case. For example,
                // completed 3 and Fraction 0.5 give 3.5 / 12 ≈ 0.29. Math.Max keeps the bar from
                // moving back when a snapshot reports less than is already shown.
                fraction = Math.Max(fraction, (completed + value.Fraction) / 12f);
            }
            catch (IOException) { }
            catch (ArgumentException) { }
        }
        static readonly Color Ink = new Color(.045f,.065f,.075f), Card = new Color(.075f,.10f,.115f), Cyan = new Color(.0f,.80f,.92f), Muted = new Color(.57f,.65f,.68f);
        /// <summary>
        /// Tints Unity's white texture to draw a solid rectangle, then restores GUI.color so later
        /// drawing is not tinted.
        /// </summary>
        static void Fill(Rect r, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
        static void Text(Rect r, string value, int size, Color color, bool bold = false)
        { var style = new GUIStyle(GUI.skin.label) { fontSize = size, wordWrap = true, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal }; style.normal.textColor = color; GUI.Label(r, value, style); }
        /// <summary>
        /// Returns true only in the IMGUI event where the click lands. Primary buttons use the cyan
        /// background.
        /// </summary>
        static bool Button(Rect r, string value, bool primary = false)
        { var style = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold }; var old = GUI.backgroundColor; GUI.backgroundColor = primary ? Cyan : new Color(.25f,.36f,.40f); var clicked = GUI.Button(r, value, style); GUI.backgroundColor = old; return clicked; }
        /// <summary>
        /// Rebuilds the whole window on every IMGUI event. The confirmation page returns early, so
        /// the test page and the confirmation page are never drawn together.
        /// </summary>
        void DrawPerformanceWindow()
        {
            if (!visible) return;
            // Caps the window at 760x660 and keeps a 12-pixel margin on each side of smaller
            // screens. On a 1280x720 screen the window is 760x660, placed at x 260 and y 30.
            float width = Mathf.Min(760, Screen.width - 24), height = Mathf.Min(660, Screen.height - 24);
            GUI.ModalWindow(784921, new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height), windowId =>
            {
                Fill(new Rect(0, 0, width, height), Ink); Fill(new Rect(0, 0, width, 3), Cyan);
                Text(new Rect(24, 18, width - 100, 32), confirmGuard ? "Enable Feed Capacity Guard?" : "Performance test", 22, Color.white, true);
                // Closes the confirmation page first. Otherwise it cancels a running test while
                // keeping the window open, or hides the window when idle.
                if (Button(new Rect(width - 58, 16, 34, 28), "X"))
                {
                    if (confirmGuard) confirmGuard = false;
                    else if (busy) cancellation?.Cancel(); else visible = false;
                }
                if (confirmGuard)
                {
                    Text(new Rect(24, 82, width - 48, 140), "Some signals will NOT be shown.\n\nGuard skips signals above the tested limits, when the terminal is busy, or when fresh data is insufficient. Changing display settings requires a new test.", 16, Color.white);
                    Text(new Rect(24, 238, width - 48, 100), "The test covers one chart. Additional open charts may cause signals to be skipped. Existing positions, orders and manual chart access remain available. You can turn Guard off here at any time.", 14, Muted);
                    // Refreshes the registry for this chart before enabling the guard. If either
                    // call throws, the page closes and the exception message becomes the status.
                    if (Button(new Rect(24, height - 58, 220, 36), "Enable Guard", true)) try { FeedCalibrationRegistry.Update(chart); FeedCapacityGuard.SetEnabled(true); confirmGuard = false; status = "Feed Capacity Guard enabled. Some signals may be skipped."; } catch (Exception acknowledgeException) { confirmGuard = false; status = acknowledgeException.Message; };
                    if (Button(new Rect(260, height - 58, 150, 36), "Back")) confirmGuard = false;
                    return;
                }
                Text(new Rect(24, 52, width - 48, 28), "Measure how well this PC handles fast market data", 13, Muted);
                // The scroll content has a fixed height of 540, and every row below is placed
                // inside it with absolute positions.
                scroll = GUI.BeginScrollView(new Rect(18, 88, width - 36, height - 160), scroll, new Rect(0, 0, width - 58, 540));
                float inner = width - 58; Text(new Rect(6, 0, inner - 12, 48), status, 14, Color.white);
                if (busy)
                {
                    // The percentage is floored, so a fraction of 0.299 shows 29%.
                    Text(new Rect(6, 54, inner - 12, 22), Mathf.FloorToInt(fraction * 100) + "%   /   " + completed + " of 12 checks completed", 14, Cyan, true);
                    Fill(new Rect(6, 84, inner - 12, 10), Card); Fill(new Rect(6, 84, (inner - 12) * fraction, 10), Cyan);
                    string stage = progress?.Stage ?? "Preparing history";
                    double elapsed = Time.realtimeSinceStartupAsDouble - testStarted;
                    Text(new Rect(6, 106, inner - 12, 42), stage + "   /   " + TimeSpan.FromSeconds(elapsed).ToString(@"mm\:ss") + " elapsed", 13, Muted);
                    // The current check is shown one-based as completed + 1. The events and
                    // frame-rate cards wait for the first accepted progress snapshot.
                    float w = (inner - 12) / 3; Metric(6, 150, w, "CURRENT CHECK", (completed + 1) + " / 12"); Metric(6 + w, 150, w, "EVENTS", progress == null ? "Preparing" : progress.Received.ToString("N0") + " / " + progress.Total.ToString("N0")); Metric(6 + w * 2, 150, w, "FRAME RATE", progress == null || progress.Fps <= 0 ? "Measuring" : progress.Fps.ToString("F0") + " FPS");
                }
                else
                {
                    bool complete = report != null && report.ValidateComplete();
                    Metric(6, 62, (inner - 12) / 2, "WORKLOAD LEVELS", !complete ? "Not tested" : report.RecommendedCells() + " / 6 qualified");
                    Metric(6 + (inner - 12) / 2, 62, (inner - 12) / 2, "DATA INTEGRITY", complete ? "All events verified" : "Not qualified");
                    Text(new Rect(6, 144, inner - 12, 65), complete ? "Both repeats and lighter loads must pass. Limited rows are excluded. Limits include a 35% reserve." : "12 automated checks. About 5–10 minutes. No exchange orders are sent. Keep the main window open; the test worker runs minimized.", 13, Muted);
                }
                float y = 230;
                Text(new Rect(6, y, inner * .4f, 25), "HISTORY", 11, Muted, true); Text(new Rect(inner * .4f, y, inner * .3f, 25), "NORMAL FEED", 11, Muted, true); Text(new Rect(inner * .7f, y, inner * .3f, 25), "FAST FEED (2x)", 11, Muted, true);
                foreach (int seed in FeedCalibrationProtocol.Seeds)
                {
                    y += 35; Fill(new Rect(6, y, inner - 12, 32), Card); Text(new Rect(14, y + 4, inner * .38f, 25), seed.ToString("N0") + " events", 13, Color.white);
                    for (int speed = 1; speed <= 2; speed++)
                    {
                        var rows = report?.Cases.FindAll(c => c.Seed == seed && c.Speed == speed);
                        // A cell with no rows shows Pending and a cell with one repeat shows "1 /
                        // 2 checked". During a run, both repeats must pass. After the run, the
                        // profile's own IsRecommended decides between Passed and Limited.
                        string value = rows == null || rows.Count == 0 ? "Pending" : rows.Count < 2 ? "1 / 2 checked" : (busy ? rows.TrueForAll(c => c.Passed) : report.IsRecommended(seed, speed)) ? "Passed" : "Limited";
                        // The colour is chosen by comparing the label text, so renaming a label
                        // also changes its colour.
                        Text(new Rect(inner * (speed == 1 ? .4f : .7f), y + 4, inner * .3f, 25), value, 13, value == "Passed" ? TerminalTheme.Green : value == "Limited" ? TerminalTheme.Amber : Muted, true);
                    }
                }
                y += 46;
                if (!busy && report != null && report.ValidateComplete())
                {
                    // Keeps only the cases whose seed and speed the profile recommends, so Limited
                    // rows are left out of the summary.
                    var passed = report.Cases.Where(c => report.IsRecommended(c.Seed, c.Speed)).ToArray();
                    // Takes the highest PeakSecond among recommended cases, and the largest seed
                    // among the cases that reach it. Both rates are multiplied by 0.65 and floored
                    // to keep a 35% reserve. For example, a peak of 10,000 events/s is shown as
                    // 6,500.
                    string summary = passed.Length == 0 ? "No recommended capacity. Try lighter chart settings and retest." : "Best capacity (up to " + passed.Where(c => c.PeakSecond == passed.Max(r => r.PeakSecond)).Max(c => c.Seed).ToString("N0") + " history events): " + Math.Floor(passed.Max(c => c.PeakSecond) * .65).ToString("N0") + " events/s, " + Math.Floor(passed.Max(c => c.Peak100ms) * .65).ToString("N0") + " events/100 ms.\nHistory/setup batch limit: " + 7363.ToString("N0") + " events. One chart; current display settings only.";
                    // These maxima are taken over every case, including failed ones. They are
                    // checked against the same 100 ms and 200 ms limits as Passed, and a long
                    // pause is reported in preference to display delay.
                    double maxFrame = report.Cases.Max(c => c.MaxFrame), maxDelay = report.Cases.Max(c => c.MaxFrontierLagMs);
                    if (maxFrame > 100) summary = "Limit found: a " + maxFrame.ToString("F1") + " ms pause (allowed: 100 ms).\n" + summary;
                    else if (maxDelay > 200) summary = "Limit found: display delay " + maxDelay.ToString("F0") + " ms (allowed: 200 ms).\n" + summary;
                    Text(new Rect(6, y, inner - 12, 85), summary, 13, Color.white);
                }
                else
                    Text(new Rect(6, y, inner - 12, 75), "Guard uses the complete test results. Interrupted or incomplete checks cannot enable it.", 13, Muted);
                Text(new Rect(6, 480, inner - 12, 58), "Guard: " + (FeedCapacityGuard.Enabled ? "ON" : "OFF") + "   /   Skipped: " + FeedCapacityGuard.Skipped + "\nLast skip: " + FeedCapacityGuard.LastReason, 13, FeedCapacityGuard.Enabled ? Cyan : Muted);
                GUI.EndScrollView();
                // The task returned by Run is discarded. Run catches its own exceptions and
                // reports them through status.
                if (Button(new Rect(24, height - 58, 180, 36), busy ? "Cancel test" : report == null ? "Start test" : "Run again", !busy)) { if (busy) cancellation?.Cancel(); else _ = Run(); }
                if (!busy)
                {
                    bool hasReport = FeedCalibrationRegistry.Profile != null;
                    // The guard button stays usable when the guard is on, so it can always be
                    // turned off, or when a saved profile exists to enable it from.
                    GUI.enabled = FeedCapacityGuard.Enabled || hasReport;
                    if (Button(new Rect(220, height - 58, width - 244, 36), FeedCapacityGuard.Enabled ? "Disable Feed Capacity Guard" : "Enable Feed Capacity Guard", hasReport))
                    {
                        // Disabling takes effect at once. Enabling only opens the confirmation
                        // page, where the actual switch happens.
                        if (FeedCapacityGuard.Enabled) try { FeedCapacityGuard.SetEnabled(false); status = "Guard disabled. Signals are no longer filtered by capacity."; } catch (Exception disableException) { status = disableException.Message; }
                        else confirmGuard = true;
                    }
                    // Restores GUI.enabled so later controls are not drawn disabled.
                    GUI.enabled = true;
                }
            }, GUIContent.none);
        }
        /// <summary>
        /// Draws a card with a small muted title above a large cyan value. The card is six pixels
        /// narrower than its column so neighbouring cards leave a gap.
        /// </summary>
        static void Metric(float x, float y, float width, string title, string value)
        {
            Fill(new Rect(x, y, width - 6, 72), Card);
            Text(new Rect(x + 12, y + 9, width - 28, 20), title, 10, Muted, true);
            Text(new Rect(x + 12, y + 30, width - 28, 34), value, 17, Cyan, true);
        }
        /// <summary>
        /// True while an instance has been shown and not hidden. Other code can query it to
        /// suppress its own input.
        /// </summary>
        public static bool BlocksInput => current != null && current.visible;
        /// <summary>
        /// Stores the chart and idle predicate and refreshes the registry for the chart. When no
        /// run is active it reloads the saved profile and chooses a status message. During a run it
        /// leaves the live report untouched.
        /// </summary>
        public void Show(TickChartRenderer target, Func<bool> idleCheck)
        {
            chart = target; idle = idleCheck; visible = true; current = this;
            FeedCalibrationRegistry.Update(chart);
            if (!busy) { report = FeedCalibrationRegistry.Profile; status = report == null ? (FeedCapacityGuard.Enabled ? "Guard is ON. Signals are skipped until you retest or disable Guard." : "Close charts and disable signals to begin. Allow about 5–10 minutes.") : "Saved results for the current display settings."; }
        }
        void OnGUI()
        {
            // The saved matrix, colour, enabled state and depth are restored in finally, so other
            // OnGUI code is unaffected even if drawing throws.
            if (!visible) return;
            var oldMatrix = GUI.matrix; var oldColor = GUI.color; bool oldEnabled = GUI.enabled; int oldDepth = GUI.depth;
            // The identity matrix draws the window unscaled, and the low depth places it above
            // other IMGUI windows.
            try { GUI.matrix = Matrix4x4.identity; GUI.color = Color.white; GUI.enabled = true; GUI.depth = -1000; DrawPerformanceWindow(); }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.enabled = oldEnabled; GUI.depth = oldDepth; }
        }
        /// <summary>
        /// Removes embedded double quotes before wrapping the text in quotes, so no quote inside a
        /// path can end the command-line argument early.
        /// </summary>
        static string Q(string text) => "\"" + text.Replace("\"", "") + "\"";
        /// <summary>
        /// Runs the twelve cases in sequence, stopping at the first failure, cancellation or change
        /// of state. A profile is saved only when every case has passed validation.
        /// </summary>
        async Task Run()
        {
            if (busy) return;
            // Workers are launched from the built executable's folder, so runs from the editor are
            // refused.
            if (Application.isEditor) { status = "Calibration requires the installed Windows application."; return; }
            if (chart == null || idle == null || !idle()) { status = "Disable signals, close all charts and resolve positions, orders and pending requests before calibration."; return; }
            // Resets all display state before the first await, so the next window draw already
            // shows the in-progress layout.
            busy = true; report = null; completed = 0; fraction = 0; progress = null; testStarted = Time.realtimeSinceStartupAsDouble; confirmGuard = false; cancellation = new CancellationTokenSource(); var token = cancellation.Token;
            try
            {
                string context = FeedCalibrationIdentity.Context(chart), folder = FeedCalibrationIdentity.DirectoryPath;
                string reference = Path.Combine(Application.streamingAssetsPath, "Calibration", "episode.lynxclip");
                // Hashes the fixture file as lowercase hex and compares it with a fixed value. A
                // mismatch throws before any run folder or marker is written.
                string checksum; using (var hash = SHA256.Create()) using (var stream = File.OpenRead(reference)) checksum = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (checksum != "11fad250dc75135a75a88c9e8a650f87112cab190fb92b7d6d16c39df6bef461") throw new InvalidDataException("Calibration fixture checksum mismatch.");
                // A UTC timestamp plus a GUID gives each run its own folder, so case files from
                // different runs never overwrite each other.
                string run = Path.Combine(folder, "runs", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(run);
                // Mark exact inputs as unqualified before replacing their fixed per-context profile location.
                string invalid = Path.Combine(folder, context + ".invalidated");
                AtomicUserFile.Write(invalid, "Calibration started; only a complete validated run may qualify this context.");
                FeedCalibrationRegistry.Refresh();
                var profile = new FeedCalibrationProfile { Context = context, FixtureHash = checksum, CreatedUtc = DateTime.UtcNow.ToString("O") };
                // step counts cases from 1 to 12 and names each output file, so the cases are
                // written as case-1 through case-12.
                int step = 0;
                // Cases run in a fixed order: seed, then speed, then repeat. The two repeats of
                // one cell therefore run back to back.
                foreach (int seed in FeedCalibrationProtocol.Seeds)
                    foreach (int speed in FeedCalibrationProtocol.Speeds)
                        for (int repeat = 1; repeat <= 2; repeat++)
                        {
                            token.ThrowIfCancellationRequested();
                            if (!idle() || FeedCalibrationIdentity.Context(chart) != context) throw new OperationCanceledException("Trading state or render settings changed.");
                            // completed takes the value of step before the increment, so it counts
                            // the cases already finished.
                            completed = step++; progress = null; status = "Testing " + seed.ToString("N0") + " history events / " + speed + "x feed / repeat " + repeat + " of 2";
                            string output = Path.Combine(run, "case-" + step + ".csv"), exe = Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..")), "Lynx.Runtime.exe");
                            // Passes the current screen, frame-rate, vsync and chart settings so
                            // the worker renders under the same conditions as the context hash.
                            // The worker runs windowed at the same resolution and writes its log
                            // beside the output.
                            string args = "--lynx-lsk-reference --calibration 1 --reference " + Q(reference) + " --output " + Q(output) + " --context " + context + " --minimized 1 --seed " + seed + " --speed " + speed + " --repeat " + repeat +
                                " --width " + Screen.width + " --height " + Screen.height + " --fps " + Application.targetFrameRate + " --vsync " + QualitySettings.vSyncCount +
                                " --window " + chart.TimeWindowMinutesFloat.ToString(CultureInfo.InvariantCulture) + " --point " + chart.pointSize.ToString(CultureInfo.InvariantCulture) + " --dots " + chart.maxTickDotsRendered +
                                " --layers " + (chart.optimizedRenderLayers ? 1 : 0) + " --geometry " + (chart.cacheTradeGeometry ? 1 : 0) +
                                " -screen-fullscreen 0 -screen-width " + Screen.width + " -screen-height " + Screen.height + " -logFile " + Q(output + ".log");
                            // The worker is started directly, with no shell and with its window
                            // hidden.
                            child = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                            var timer = Stopwatch.StartNew(); bool minimized = false;
                            while (!child.HasExited)
                            {
                                // Task.Delay is given the token, so a cancellation during the wait
                                // throws straight into the catch block.
                                await Task.Delay(200, token);
                                // Minimizing is retried on every poll until it first succeeds,
                                // because the worker's window may not exist yet.
                                if (!minimized) minimized = PerformanceWorkerWindow.Minimize(child.Id);
                                ReadProgress(output + ".progress.json", context, seed, speed, repeat);
                                if (!idle() || FeedCalibrationIdentity.Context(chart) != context) throw new OperationCanceledException("Trading state or render settings changed.");
                                // Each case has a 240-second budget. On timeout, the finally block
                                // kills the worker.
                                if (timer.Elapsed.TotalSeconds > 240) throw new TimeoutException("Calibration case timed out.");
                            }
                            if (child.ExitCode != 0) throw new InvalidDataException("Calibration worker failed.");
                            child.Dispose(); child = null;
                            // Result files are capped at 16 KB. A missing file throws here and
                            // ends the run through the general catch.
                            if (new FileInfo(output + ".calibration.json").Length > 16384L) throw new InvalidDataException("Invalid result size.");
                            var result = JsonUtility.FromJson<FeedCalibrationCase>(File.ReadAllText(output + ".calibration.json"));
                            // The result must repeat the requested context, seed, speed, repeat
                            // and screen size. A stale or foreign file is rejected.
                            if (result == null || result.Context != context || result.Seed != seed || result.Speed != speed || result.Repeat != repeat || result.Width != Screen.width || result.Height != Screen.height) throw new InvalidDataException("Calibration result does not match this request.");
                            profile.Cases.Add(result); report = profile; completed = step; fraction = step / 12f;
                            // The profile so far is written to the run folder after each case, so
                            // an interrupted run still leaves its partial results on disk.
                            AtomicUserFile.Write(Path.Combine(run, "report.json"), JsonUtility.ToJson(profile, true));
                        }
                token.ThrowIfCancellationRequested();
                // Re-checks idle state and context after the last case, so the profile reflects
                // conditions that held through the end of the run.
                if (!idle() || FeedCalibrationIdentity.Context(chart) != context) throw new OperationCanceledException("Trading state or render settings changed.");
                if (!profile.ValidateComplete()) throw new InvalidDataException("Incomplete or inconsistent calibration. No profile saved.");
                int recommended = profile.RecommendedCells();
                // With nothing recommended, Run returns without saving. The marker stays in place,
                // so this context remains unqualified; finally still runs.
                if (recommended == 0) { status = "Test complete. No workload passed both repeats. Guard cannot be enabled with these results."; return; }
                // The profile is written first and the marker deleted afterwards, so a failure in
                // between leaves the context marked invalid.
                AtomicUserFile.Write(Path.Combine(folder, context + ".json"), JsonUtility.ToJson(profile, true));
                File.Delete(invalid); FeedCalibrationRegistry.Refresh();
                status = "Test complete: " + recommended + " of 6 workload levels passed both repeats. Limits include a 35% reserve.";
                FeedCalibrationRegistry.Update(chart);
            }
            catch (OperationCanceledException)
            {
                // A requested cancellation is told apart from the exceptions thrown without the
                // token when trading state or settings change.
                status = token.IsCancellationRequested ? "Test cancelled. No new qualifying profile was saved." : "Test stopped because display settings or trading state changed. No new profile saved.";
            }
            catch (Exception exception) { status = "Calibration incomplete: " + exception.Message + " No new qualifying profile was saved."; }
            finally
            {
                finishedSeconds = Time.realtimeSinceStartupAsDouble - testStarted;
                // Kills a worker left running by cancellation, timeout or an error during polling,
                // and ignores any failure to kill it.
                if (child != null) { try { if (!child.HasExited) child.Kill(); } catch { } child.Dispose(); child = null; }
                cancellation?.Dispose();
                cancellation = null;
                busy = false;
            }
        }
        /// <summary>
        /// Clears the static instance only if it still refers to this one. It then cancels the run
        /// and kills any running worker directly.
        /// </summary>
        void OnDestroy()
        {
            if (current == this) current = null;
            cancellation?.Cancel();
            try { if (child != null && !child.HasExited) child.Kill(); } catch { }
        }
        /// <summary>
        /// Cancels only. The pending delay then throws, and Run's finally block kills the worker.
        /// </summary>
        void OnDisable() => cancellation?.Cancel();
    }

    /// <summary>
    /// Derives the key for saved profiles and the folder where they are stored.
    /// </summary>
    public static class FeedCalibrationIdentity
    {
        /// <summary>
        /// Joins the assembly's module version id, hardware details, screen size, frame settings
        /// and chart settings with '|' and hashes the result with SHA-256. Floats use the invariant
        /// culture so the locale cannot change the hash. Any change produces a new context, which
        /// aborts a running test and stops a saved profile from matching.
        /// </summary>
        public static string Context(TickChartRenderer chart)
        {
            string value = "calibration-v1|" + typeof(FeedCalibrationProtocol).Assembly.ManifestModule.ModuleVersionId + "|" +
                SystemInfo.processorType + "|" + SystemInfo.processorCount + "|" + SystemInfo.systemMemorySize + "|" +
                SystemInfo.graphicsDeviceName + "|" + SystemInfo.graphicsMemorySize + "|" + SystemInfo.graphicsDeviceVersion + "|" +
                Screen.width + "x" + Screen.height + "|" + Application.targetFrameRate + "|" + QualitySettings.vSyncCount + "|" +
                chart.TimeWindowMinutesFloat.ToString(CultureInfo.InvariantCulture) + "|" + chart.maxTickDotsRendered + "|" +
                chart.pointSize.ToString(CultureInfo.InvariantCulture) + "|" + chart.optimizedRenderLayers + "|" + chart.cacheTradeGeometry;
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        public static string DirectoryPath => Path.Combine(Application.persistentDataPath, "TickTerminalBench", "capacity-calibration");
    }

    /// <summary>
    /// Holds one worker's result, read by JsonUtility, which needs serializable public fields.
    /// </summary>
    [Serializable]
    public sealed class FeedCalibrationCase
    {
        public string Context, FixtureHash;
        public int Seed, Speed, Repeat, Expected, Actual, Frames, Width, Height, MaxLive, PeakSecond, Peak100ms;
        public double P95, P99, MaxFrame, MaxFrontierLagMs;
        public bool Complete, IntegrityVerified, DiskDrained;
        public int Confirmed;
        public long FinalRenderedTime, FirstUnconfirmedTime;
        /// <summary>
        /// Requires a complete, verified and drained run that received every expected event and
        /// produced at least 1000 frames. P95, P99, MaxFrame, frontier lag and MaxLive must stay
        /// within their limits. For example, MaxFrame 100.0 passes but 100.1 fails, and MaxLive
        /// 4096 fails.
        /// </summary>
        public bool Passed => Complete && IntegrityVerified && DiskDrained && Actual == Expected && Frames >= 1000 && P95 <= 24 && P99 <= 50 && MaxFrame <= 100 && MaxFrontierLagMs <= 200 && MaxLive < 4096;
    }
}
