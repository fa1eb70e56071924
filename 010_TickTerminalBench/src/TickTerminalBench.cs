/*
 * Builds a headless benchmark that feeds synthetic trades into a tick chart, renders it off-screen
 * and writes per-frame timings to CSV. It also holds the trading-side plumbing.
 * TradingEnableOperation verifies every venue before arming any of them, and drops the whole
 * request if it goes stale. OrderedTradingJournal appends history records on one background
 * thread, strictly in order, retrying a failed record before any later one. TradingTransport signs
 * private requests and runs them on a TradingWorker thread, which acts as its own
 * SynchronizationContext so that awaits resume on that same thread. The transport enforces
 * queue-age, clock and 8-second deadline checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Headless-only acceptance harness. Activated solely by the exact argument
// "--trade-window-benchmark"; otherwise TryBuild returns false and the
// original scene is left untouched.
namespace TickTerminalBench
{
    /// <summary>
    /// Lives on its own GameObject and drives every benchmark pass from a single coroutine Start,
    /// then quits the application.
    /// </summary>
    public sealed class TradeWindowBenchmark : MonoBehaviour
    {
        /// <summary>
        /// Deactivating every root object of the active scene leaves the benchmark's own camera and
        /// chart as the only things that render.
        /// </summary>
        public static bool TryBuild()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--trade-window-benchmark") < 0) return false;
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(false);
            new GameObject("Trade window benchmark").AddComponent<TradeWindowBenchmark>();
            return true;
        }
        /// <summary>
        /// Once the main scene has loaded, starts the command-line mode the arguments name, if any;
        /// each mode deactivates the scene roots itself.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartCommandLineMode()
        {
            _ = OrderLifecycleSmoke.TryRun() || TryBuild() || PipelineLoadHarness.TryBuild() || MyLynxPreview.TryBuild()
                || DropLevelsPreview.TryBuild() || MarketActivityPreview.TryBuild();
        }
        /// <summary>
        /// Runs in three nested loops: per trade rate, then per window and budget, then 70 samples.
        /// Each sample adds a CSV row once the 10 warm-up samples are done.
        /// </summary>
        IEnumerator Start()
        {
            // Keeping the player running when unfocused, with no frame-rate cap and no vsync,
            // stops the measured frame times from being clamped to a display refresh.
            Application.runInBackground = true;
            Application.targetFrameRate = -1; QualitySettings.vSyncCount = 0;
            string[] args = Environment.GetCommandLineArgs();
            // The output path is the argument right after "--output". The hardware description
            // goes beside it with a ".hardware.txt" suffix.
            int outputIndex = Array.IndexOf(args, "--output");
            if (outputIndex < 0 || outputIndex + 1 >= args.Length)
            {
                UnityEngine.Debug.LogError("Benchmark requires \"--output <path>\".");
                Application.Quit();
                yield break;
            }
            string output = args[outputIndex + 1];
            string outputDirectory = Path.GetDirectoryName(output);
            if (!string.IsNullOrEmpty(outputDirectory)) Directory.CreateDirectory(outputDirectory);
            string hardware = output + ".hardware.txt";
            File.WriteAllText(hardware,
                SystemInfo.processorType + "\n" + SystemInfo.graphicsDeviceName + "\n" +
                Screen.width + "x" + Screen.height);
            Camera camera = new GameObject("Benchmark camera").AddComponent<Camera>();
            camera.tag = "MainCamera"; camera.orthographic = true; camera.orthographicSize = 5.2f;
            camera.transform.position = new Vector3(0, 0, -10); camera.backgroundColor = TerminalTheme.Background;
            // The camera stays disabled and is rendered by hand with camera.Render(), so exactly
            // one render happens per measured sample.
            camera.clearFlags = CameraClearFlags.SolidColor; camera.enabled = false;
            RenderTexture target = new RenderTexture(1920, 1080, 24); target.Create();
            camera.targetTexture = target;
            Texture2D syncPixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // The chart below is disabled, so Unity never calls its non-public Update. Reflection
            // lets each sample call it exactly once, inside the timed region.
            MethodInfo update = typeof(TickChartRenderer).GetMethod("Update",
                BindingFlags.Instance | BindingFlags.NonPublic);
            using (StreamWriter w = new StreamWriter(output))
            {
                // One row per sample. chartMs is the chart's own build time, cycleMs is the whole
                // timed cycle including GPU sync, and frameMs is Unity's unscaled frame delta.
                w.WriteLine("rate,window,budget,sample,chartMs,cycleMs,frameMs,dots,vertices,snapshot,uploads,indexUploads,workers");
                // Each rate is trades per second over six minutes. For example, 300 gives 300*360
                // = 108000 preloaded trades, within the 200000 tick capacity.
                int[] rates = { 25, 100, 300 };
                foreach (int rate in rates)
                {
                    MarketSimulator simulator = new GameObject("Synthetic market").AddComponent<MarketSimulator>();
                    // The simulator is disabled, so only the explicit AddExternalTickForSymbol
                    // calls below feed it.
                    simulator.enabled = false; simulator.EnsureTickCapacity(200000);
                    simulator.AddOrSelectSymbol("BENCHUSDT", 100); simulator.BeginExternalFeed("BENCH");
                    // The anchor is six minutes (360000 ms) before now, so the preloaded feed ends
                    // at the current wall-clock time.
                    long anchor = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 360000;
                    simulator.SetSymbolVisualTimebase("BENCHUSDT", anchor, 0, true);
                    for (int i = 0; i < rate * 360; i++)
                    {
                        // t is seconds since the anchor. Trade i lands at anchor + i/rate seconds,
                        // so rate 25 spaces trades 40 ms apart.
                        float t = i / (float)rate;
                        long exchangeMs = anchor + (long)(t * 1000);
                        // The price is 100, plus a slow swing of ±0.5 with a period of about 35 s,
                        // plus a fast jitter of ±0.025. Size cycles through 1..20, and the boolean
                        // is true for two of every three trades.
                        float price = 100 + Mathf.Sin(t * 0.18f) * 0.5f + Mathf.Sin(i * 0.9f) * 0.025f;
                        simulator.AddExternalTickForSymbol("BENCHUSDT", price, 1 + i % 20, i % 3 != 0,
                            t * simulator.ExternalVisualTicksPerSecond, 0, false, exchangeMs,
                            i.ToString(), 0, "live");
                        // Yielding every 10000 trades spreads the preload over several frames. At
                        // rate 300 that is 11 yields.
                        if (i % 10000 == 0) yield return null;
                    }
                    // The live cursor and the render clock are both pinned to anchor+360000, the
                    // timestamp just past the last preloaded trade.
                    simulator.SynchronizeLiveCursor("BENCHUSDT", anchor + 360000);
                    TickChartRenderer chart = new GameObject("Benchmark chart").AddComponent<TickChartRenderer>();
                    chart.enabled = false; chart.simulator = simulator;
                    chart.renderClockOverrideMs = anchor + 360000;
                    // The "--legacy-geometry" argument turns trade-geometry caching off, so both
                    // paths can be timed with the same harness.
                    chart.cacheTradeGeometry = Array.IndexOf(args, "--legacy-geometry") < 0;
                    // Holds seconds on the same scale as t. It starts at 360, where the preloaded
                    // feed ends, and moving-feed mode advances it.
                    double movingChartMs = 360.0;
                    int nextMovingTrade = rate * 360;
                    chart.smoothTimeZoomEnabled = true; chart.smoothTimeWindowMinutes = 6f; chart.priceGridPercent = 1f;
                    // Window 0 runs only once, non-adaptive, and maps to 300/60 in the planner
                    // settings. Each rate therefore gets 7 configurations.
                    int[] windows = { 60, 120, 300, 0 };
                    foreach (int seconds in windows)
                        foreach (bool adaptive in new[] { false, true })
                        {
                            if (seconds == 0 && adaptive) continue;
                            // The adaptive budget is the larger of 12000 and rate*seconds+10. For
                            // example, rate 300 at 300 s gives 90010, while rate 25 at 60 s stays
                            // at 12000.
                            int budget = adaptive ? Math.Max(12000, rate * Math.Max(1, seconds) + 10) : 12000;
                            chart.renderLayerSettings = new ChartRenderLayerPlannerSettings(
                                seconds == 0 ? 300 : seconds, seconds == 0 ? 60 : seconds, 900f, 2f, 10f,
                                budget, 2500, 1500, budget + 4000);
                            // Every configuration starts again from the live edge, so an earlier
                            // configuration's view state doesn't carry over.
                            chart.ReturnToLiveEdge();
                            // Samples -10 to -1 run the full cycle but write nothing, warming
                            // caches before the 60 recorded samples.
                            for (int sample = -10; sample < 60; sample++)
                            {
                                // Waiting for end of frame starts each cycle after Unity's own
                                // rendering, so the stopwatch covers only this sample's work.
                                yield return new WaitForEndOfFrame();
                                Stopwatch cycle = Stopwatch.StartNew();
                                if (Array.IndexOf(args, "--moving-feed") >= 0)
                                {
                                    // Each sample advances the feed by 1/60 s. The loop appends
                                    // every trade whose time has passed, which is 5 trades per
                                    // sample at rate 300 and 0 or 1 at rate 25.
                                    movingChartMs += 1d / 60d;
                                    while (nextMovingTrade / (double)rate < movingChartMs)
                                    {
                                        float t = nextMovingTrade / (float)rate;
                                        simulator.AddExternalTickForSymbol("BENCHUSDT",
                                            100 + Mathf.Sin(t * 0.18f) * 0.5f + Mathf.Sin(nextMovingTrade * 0.9f) * 0.025f,
                                            1 + nextMovingTrade % 20, nextMovingTrade % 3 != 0,
                                            t * simulator.ExternalVisualTicksPerSecond, Time.time, false,
                                            anchor + (long)(t * 1000),
                                            nextMovingTrade.ToString(), 0, "live");
                                        nextMovingTrade++;
                                    }
                                    // Moving the render clock along with the appended trades makes
                                    // the chart see a feed that scrolls forward.
                                    chart.renderClockOverrideMs = anchor + (long)(movingChartMs * 1000);
                                }
                                // The timed cycle is optional trade appends, one chart Update, one
                                // off-screen render and a one-pixel readback.
                                update.Invoke(chart, null); camera.Render();
                                // Reading one pixel back waits for the GPU to complete the measured frame.
                                RenderTexture.active = target; syncPixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0); syncPixel.Apply(); cycle.Stop();
                                // Warm-up samples are timed the same way but dropped here.
                                if (sample >= 0)
                                    w.WriteLine(string.Join(",", rate, seconds, budget, sample,
                                        chart.LastBuildMilliseconds.ToString("F3", CultureInfo.InvariantCulture),
                                        cycle.Elapsed.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture),
                                        (Time.unscaledDeltaTime * 1000f).ToString("F3", CultureInfo.InvariantCulture),
                                        chart.LastHotLayerPrimitives,
                                        chart.GetComponent<MeshFilter>().sharedMesh.vertexCount + chart.CachedDotVertices,
                                        chart.LastRenderSnapshotCount, chart.CachedDotUploads, chart.CachedDotIndexUploads,
                                        chart.CachedDotWorkers ? 1 : 0));
                            }
                            // Flushing after each configuration keeps the completed rows on disk
                            // if a later pass stops the run.
                            w.Flush();
                        }
                    // Destroy is deferred to the end of the frame. The following yield lets both
                    // objects go before the next rate builds new ones.
                    Destroy(chart.gameObject); Destroy(simulator.gameObject);
                    yield return null;
                }
            }
            Application.Quit();
        }
    }

    // Root lifecycle container only.
    public sealed class TradingCanvasRoot : MonoBehaviour
    {
        bool visible = true;
        public bool Visible => visible;
        public void SetVisible(bool value)
        {
            // Returns early only when both the flag and the GameObject's real active state already
            // match. If something else toggled the object, the call still brings the two back in
            // line.
            if (visible == value && gameObject.activeSelf == value) return;
            visible = value; gameObject.SetActive(value);
            // Hiding the canvas gives the system mouse cursor back.
            if (!value) Cursor.visible = true;
        }
    }

    /// <summary>
    /// Verifies every target first and arms only the verified ones afterwards. A revision counter
    /// makes any request that was invalidated during the awaits report every venue as changed,
    /// without arming.
    /// </summary>
    internal sealed class TradingEnableOperation
    {
        internal readonly struct Result
        {
            public readonly string Venue; public readonly string Reason;
            /// <summary>
            /// A null Reason means the venue ended up enabled. Any text is the reason it did not.
            /// </summary>
            public bool Enabled => Reason == null;
            public Result(string venue, string reason) { Venue = venue; Reason = reason; }
        }
        internal sealed class Target
        {
            public string Venue;
            public Func<bool> Current;        // was this exact eligible row still selected?
            public Func<Task<bool>> Verify;  // no local execution arming before success
            public Func<string> VerificationFailure; // reason when Verify fails
            public Func<string> Arm;          // arms the venue, returns a failure reason or null
        }
        /// <summary>
        /// Raised by every EnableAsync start and every Invalidate. An operation stays valid only
        /// while the revision it captured is still current.
        /// </summary>
        long revision;
        public bool Busy { get; private set; }
        public void Invalidate() { ++revision; }
        public async Task<IReadOnlyList<Result>> EnableAsync(IReadOnlyList<Target> targets, Func<bool> requestCurrent)
        {
            // Only one enable runs at a time. A call made while one is running gets a single
            // "Request" result and changes nothing.
            if (Busy) return new[] { new Result("Request", "Verification already in progress.") };
            // Taking the revision at the start means a later EnableAsync or Invalidate makes this
            // run stale.
            Busy = true; long captured = ++revision; var results = new List<Result>(); var verifiedTargets = new List<Target>();
            try
            {
                foreach (Target target in targets)
                {
                    try
                    {
                        // Staleness is checked before Verify, and again after it, because the
                        // await can take long enough for the selection or request to change.
                        if (captured != revision || !requestCurrent() || !target.Current()) { results.Add(new Result(target.Venue, "Original enable request changed or was disabled.")); continue; }
                        bool verified = await target.Verify();
                        if (captured != revision || !requestCurrent() || !target.Current()) { results.Add(new Result(target.Venue, "Original enable request changed or was disabled.")); continue; }
                        // When VerificationFailure returns null, a generic message is used
                        // instead.
                        if (!verified) { results.Add(new Result(target.Venue, target.VerificationFailure() ?? "Account verification failed.")); continue; }
                        verifiedTargets.Add(target);
                        // The null reason here is provisional. The arming loop below overwrites it
                        // with Arm's outcome.
                        results.Add(new Result(target.Venue, null));
                    }
                    catch (Exception exception) { results.Add(new Result(target.Venue, "Account verification stopped: " + exception.GetType().Name)); }
                }
                // If the request was invalidated or is no longer current while
                // verification was in flight, stop before arming anything.
                if (captured != revision || !requestCurrent())
                    return results.ConvertAll(result => new Result(result.Venue, "Original enable request changed or was disabled."));
                // Arming starts only after every target has been verified, and only for the
                // verified ones. Each is rechecked for staleness just before Arm.
                foreach (Target target in verifiedTargets)
                {
                    string armReason;
                    try { armReason = captured == revision && requestCurrent() && target.Current() ? target.Arm() : "Original enable request changed or was disabled."; }
                    catch (Exception exception) { armReason = "Account enable stopped: " + exception.GetType().Name; }
                    // Replaces the provisional null result with the arm outcome, using the first
                    // result with the same venue name.
                    int index = results.FindIndex(result => result.Venue == target.Venue);
                    results[index] = new Result(target.Venue, armReason);
                }
                return results;
            }
            finally { Busy = false; }
        }
    }
    /// <summary>
    /// Ordered trading-history persistence. Producers enqueue an immutable
    /// record and return; a background thread appends the records in order.
    /// </summary>
    // Rollback-capable append writer.
    public sealed class OrderedTradingJournal : IDisposable
    {
        /// <summary>
        /// One queued write. Header is written only when the target file is still empty, and
        /// Diagnostic records follow the relaxed failure rules in Loop.
        /// </summary>
        public readonly struct Record
        {
            public readonly string Path; public readonly string Text; public readonly string Header; public readonly bool Diagnostic;
            public Record(string path, string text, string header, bool diagnostic = false) { Path = path; Text = text; Header = header; Diagnostic = diagnostic; }
        }
        readonly object gate = new object();
        readonly Queue<Record> queue = new Queue<Record>();
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Starts signalled. It is reset on every enqueue and set again by the worker when it finds
        /// the queue empty, which is what Flush waits on.
        /// </summary>
        readonly ManualResetEventSlim drained = new ManualResetEventSlim(true);
        readonly Action<Record> write;
        /// <summary>
        /// Keyed by file path: the length to truncate back to before retrying a record whose
        /// earlier attempt failed. Only the worker thread touches it.
        /// </summary>
        readonly Dictionary<string, long> rollbackOffsets = new Dictionary<string, long>();
        readonly Thread worker;
        volatile bool stopping; volatile string error; int diagnosticPending;
        public string Error => error;
        /// <summary>
        /// Diagnostic records are counted separately and excluded, so only canonical records count
        /// towards the 8192 backlog limit.
        /// </summary>
        public int Pending { get { lock (gate) return queue.Count - diagnosticPending; } }
        public bool Healthy => error == null && Pending < 8192 && !stopping;
        public OrderedTradingJournal(Action<Record> sink = null)
        {
            // A custom sink replaces file appends entirely. Ordering, retry and discard rules
            // still apply to it.
            write = sink ?? Append;
            worker = new Thread(Loop) { IsBackground = true, Name = "Lynx trading journal" };
            worker.Start();
        }
        public bool Enqueue(string path, string text, string header = "")
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Enqueuing under the lock after the stopping check means no record can be added once
            // shutdown has begun.
            lock (gate) { if (stopping) return false; queue.Enqueue(new Record(path, text, header)); drained.Reset(); }
            wake.Set(); return true;
        }
        public bool EnqueueDiagnostic(string path, string text)
        {
            if (string.IsNullOrEmpty(path)) return false;
            lock (gate)
            {
                // Diagnostics are capped at 1024 pending. Beyond that they are refused instead of
                // growing the queue.
                if (stopping || diagnosticPending >= 1024) return false;
                queue.Enqueue(new Record(path, text, "", true)); ++diagnosticPending; drained.Reset();
            }
            wake.Set(); return true;
        }
        /// <summary>
        /// Returns false if the queue has not emptied within timeoutMs. Waking the worker first
        /// makes it recheck the queue at once.
        /// </summary>
        public bool Flush(int timeoutMs) { wake.Set(); return drained.Wait(timeoutMs); }
        void Loop()
        {
            while (true)
            {
                Record record;
                lock (gate)
                {
                    // An empty queue marks the journal drained. The loop exits only when it is
                    // both empty and stopping, so Dispose lets queued records finish.
                    if (queue.Count == 0) { drained.Set(); if (stopping) break; record = default; }
                    else record = queue.Peek();
                }
                // A default record with a null Path means there was nothing to do. wake is an
                // AutoResetEvent, so a Set that came after the lock was released stays signalled
                // and is not lost.
                if (record.Path == null) { wake.WaitOne(); continue; }
                try
                {
                    // The record is peeked, not dequeued, before writing. It leaves the queue only
                    // after a successful write, so a failing record blocks every later one and
                    // order is kept.
                    write(record);
                    lock (gate)
                    {
                        queue.Dequeue();
                        if (record.Diagnostic) --diagnosticPending;
                    }
                    // A successful canonical write clears the last error, so Healthy recovers once
                    // a retry works.
                    if (!record.Diagnostic) error = null;
                }
                catch (Exception exception)
                {
                    if (record.Diagnostic)
                    {
                        // Diagnostics must never block the canonical order queue;
                        // a failed diagnostic write is discarded.
                        lock (gate) { queue.Dequeue(); --diagnosticPending; }
                        continue;
                    }
                    // A canonical failure keeps the record at the head of the queue and retries it
                    // every 250 ms. During shutdown the loop gives up instead of retrying.
                    error = exception.GetType().Name + ": " + exception.Message;
                    if (stopping) break;
                    Thread.Sleep(250);
                }
            }
        }
        // Preserves exact appended UTF-8 bytes and rolls back any torn suffix
        // before the next attempt of the same record.
        void Append(Record record)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(record.Path));
            // FileShare.Read lets other readers open the file while it is being appended to.
            using (FileStream file = new FileStream(record.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
            {
                // A saved offset means an earlier attempt at this path failed and its truncation
                // may not have completed, so the partial bytes are cut off first.
                if (rollbackOffsets.TryGetValue(record.Path, out long rollback)) file.SetLength(rollback);
                // The offset is saved before writing. If both the write and the truncation below
                // fail, the next attempt still knows where to cut.
                long appendOffset = file.Length; file.Position = appendOffset; rollbackOffsets[record.Path] = appendOffset;
                try
                {
                    // The header goes in only when the file is empty. For example, a new file gets
                    // header+text, and every later record gets only its text.
                    string payload = (appendOffset == 0 ? record.Header : "") + record.Text;
                    byte[] bytes = Encoding.UTF8.GetBytes(payload);
                    file.Write(bytes, 0, bytes.Length); file.Flush();
                    rollbackOffsets.Remove(record.Path);
                }
                catch
                {
                    // The failed write is undone at once where possible. The exception is rethrown
                    // so Loop records the error and retries.
                    try { file.SetLength(appendOffset); } catch (IOException) { }
                    throw;
                }
            }
        }
        /// <summary>
        /// Waits up to 3 s for queued records, then stops new ones and wakes the worker. It gives
        /// the worker 1 s more to exit.
        /// </summary>
        public void Dispose() { Flush(3000); stopping = true; wake.Set(); worker.Join(1000); }
    }
    public static class TradingJournal
    {
        /// <summary>
        /// The single process-wide journal behind the static API.
        /// </summary>
        static readonly OrderedTradingJournal Writer = new OrderedTradingJournal();
        public static bool Healthy => Writer.Healthy;
        /// <summary>
        /// A recorded write error takes priority over a backlog report.
        /// </summary>
        public static string Status => Writer.Error ?? (Writer.Pending >= 8192 ? "journal backlog" : "ready");
        public static bool Append(string path, string text, string header = "") { return Writer.Enqueue(path, text, header); }
        internal static bool AppendDiagnostic(string path, string text) { return Writer.EnqueueDiagnostic(path, text); }
        public static bool Flush(int timeoutMs) { return Writer.Flush(timeoutMs); }
        /// <summary>
        /// Hooks Unity's quit event before the first scene loads. The static constructor adds
        /// domain-unload and process-exit hooks, so any of the three shutdown paths flushes the
        /// journal.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void HookShutdown() { Application.quitting += () => Writer.Dispose(); }
        static TradingJournal()
        {
            AppDomain.CurrentDomain.DomainUnload += (_, __) => Writer.Dispose();
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Writer.Dispose();
        }
    }

    /// <summary>
    /// Thrown only before a request is handed to HttpClient. Later failures use other exception
    /// types.
    /// </summary>
    public sealed class TradingNotSentException : InvalidOperationException
    { public TradingNotSentException(string message) : base(message) { } }

    public static class TradingTransport
    {
        public readonly struct Reply
        { public readonly int Status; public readonly string Body; public Reply(int status, string body) { Status = status; Body = body; } }
        /// <summary>
        /// Queues the send on the Urgent or Shared worker. After a series of pre-send checks, it
        /// signs and sends one request under an 8-second deadline and reports progress strings
        /// through stage.
        /// </summary>
        public static Task<Reply> SendAsync(HttpClient http, HttpMethod method, string url, string payload,
            string key, string secret, CancellationToken account, bool urgent, bool priceSensitive, Action<string> stage)
        {
            // The queue entry time is taken here, so the checks below can measure how long the
            // command waited for a worker.
            long queued = ExchangeClock.MonotonicMs; stage?.Invoke("transport_queued urgent=" + urgent + " priceSensitive=" + priceSensitive);
            return (urgent ? TradingWorker.Urgent : TradingWorker.Shared).Run(async delegate
            {
                stage?.Invoke("worker_started queueMs=" + (ExchangeClock.MonotonicMs - queued));
                if (account.IsCancellationRequested) throw new TradingNotSentException("Command cancelled before dispatch");
                // Price-sensitive commands are refused if they waited more than 250 ms in the
                // queue. Other commands may wait any amount of time.
                if (priceSensitive && ExchangeClock.MonotonicMs - queued > 250)
                    throw new TradingNotSentException("Order intent expired in transport queue; not sent");
                // Signing needs a ready exchange clock with no more than 500 ms of uncertainty.
                if (!ExchangeClock.IsReady || ExchangeClock.UncertaintyMs > 500d)
                    throw new TradingNotSentException("Exchange clock not ready; command not sent");
                using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(account))
                {
                    // The linked source fires on account cancellation or after 8000 ms, whichever
                    // comes first. It covers both sending and reading the body.
                    deadline.CancelAfter(8000);
                    // The timestamp is set 250 ms behind the exchange clock estimate.
                    string timestamp = (ExchangeClock.UtcNowMs - 250).ToString(CultureInfo.InvariantCulture);
                    string signature;
                    using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                        signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + key + "5000" + payload))).Replace("-", "").ToLowerInvariant();
                    using (HttpRequestMessage request = new HttpRequestMessage(method, url))
                    {
                        request.Headers.TryAddWithoutValidation("X-BAPI-API-KEY", key);
                        request.Headers.TryAddWithoutValidation("X-BAPI-TIMESTAMP", timestamp);
                        request.Headers.TryAddWithoutValidation("X-BAPI-RECV-WINDOW", "5000");
                        request.Headers.TryAddWithoutValidation("X-BAPI-SIGN", signature);
                        // Only non-GET requests carry a JSON body. GET requests still include the
                        // payload string in the signature.
                        if (method != HttpMethod.Get)
                            request.Content = new StringContent(payload ?? "", Encoding.UTF8, "application/json");
                        // This is the last point that still reports not-sent. After http_send the
                        // request has been handed to HttpClient.
                        if (deadline.IsCancellationRequested) throw new TradingNotSentException("Command cancelled before dispatch");
                        stage?.Invoke("http_send");
                        // SendAsync + StringContent read are one HttpClient deadline,
                        // never one deadline for response headers and another for JSON.
                        Task<Reply> requestTask = SendAndReadAsync(http, request, deadline.Token);
                        // The outer timer also completes early when account is cancelled. In that
                        // case WhenAny picks it and the cancellation path below runs.
                        Task delayTask = Task.Delay(8000, account);
                        Task completed = await Task.WhenAny(requestTask, delayTask);
                        // The outer timer won. The linked deadline is cancelled to abort the same
                        // request, and its eventual outcome is only logged.
                        if (completed != requestTask)
                        {
                            // Never await the underlying HttpClient request after an outer
                            // timeout. Cancel the same request's HTTP state machine instead.
                            deadline.Cancel();
                            stage?.Invoke("transport_deadline cancelled=" + account.IsCancellationRequested);
                            ObserveLateAsync(requestTask, stage);
                            // Account cancellation surfaces as OperationCanceledException, which
                            // TradingWorker turns into a cancelled task. Otherwise the caller gets
                            // a TimeoutException.
                            account.ThrowIfCancellationRequested();
                            throw new TimeoutException("Private request deadline exceeded");
                        }
                        Reply reply = await requestTask;
                        // If the deadline fired right as the reply arrived, the reply is discarded
                        // and reported as cancellation.
                        deadline.Token.ThrowIfCancellationRequested();
                        stage?.Invoke("http_response status=" + reply.Status);
                        return reply;
                    }
                }
            }, urgent);
        }
        static async Task<Reply> SendAndReadAsync(HttpClient http, HttpRequestMessage request, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.SendAsync(request, token))
            {
                string body = await response.Content.ReadAsStringAsync();
                // Rechecks the token after reading the body, so a body that arrives after
                // cancellation is not returned.
                token.ThrowIfCancellationRequested();
                return new Reply((int)response.StatusCode, body);
            }
        }
        /// <summary>
        /// Left running without being awaited, so a request abandoned after the deadline still has
        /// its result or exception recorded through stage.
        /// </summary>
        static async Task ObserveLateAsync(Task<Reply> task, Action<string> stage)
        {
            try { Reply late = await task; stage?.Invoke("late_http_response status=" + late.Status); }
            catch (Exception exception) { stage?.Invoke("late_transport_exception type=" + exception.GetType().Name); }
        }
    }

    /// <summary>
    /// Runs queued actions on one dedicated background thread. It serves as that thread's
    /// SynchronizationContext, so await continuations inside operations come back through Post onto
    /// the same thread.
    /// </summary>
    public sealed class TradingWorker : SynchronizationContext, IDisposable
    {
        public static TradingWorker Shared { get; } = new TradingWorker();
        public static TradingWorker Urgent { get; } = new TradingWorker();
        /// <summary>
        /// Urgent work is always taken before normal work. Together the two queues hold at most
        /// 1024 entries queued by Run.
        /// </summary>
        readonly object gate = new object(); readonly Queue<Action> urgent = new Queue<Action>(), normal = new Queue<Action>();
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        readonly Thread thread; bool stopping;
        public int ThreadId => thread.ManagedThreadId;
        public TradingWorker()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "Lynx trading transport" };
            thread.Start();
        }
        public Task<T> Run<T>(Func<Task<T>> operation, bool priority = false)
        {
            // Caller continuations run asynchronously, so they never execute inline on the worker
            // thread and hold up its queue.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (gate)
            {
                // Refusing a command yields a faulted task with TradingNotSentException, and
                // nothing is queued.
                if (stopping || urgent.Count + normal.Count >= 1024)
                { completion.SetException(new TradingNotSentException("Trading transport queue unavailable; command not sent")); return completion.Task; }
                (priority ? urgent : normal).Enqueue(async () => {
                    // The operation starts on the worker thread. After its first await it resumes
                    // through Post, in the normal queue, even when first queued as urgent.
                    try { var completedResult = completion; completedResult.TrySetResult(await operation()); }
                    catch (OperationCanceledException) { completion.TrySetCanceled(); }
                    catch (Exception exception) { completion.TrySetException(exception); }
                });
            }
            wake.Set(); return completion.Task;
        }
        public override void Post(SendOrPostCallback callback, object state)
        {
            // Every await continuation lands in the normal queue, behind any urgent items.
            lock (gate) normal.Enqueue(() => callback(state));
            wake.Set();
        }
        void Loop()
        {
            // Installed on the worker thread, so awaits inside queued operations capture this
            // context.
            SetSynchronizationContext(this);
            while (true)
            {
                Action item = null;
                lock (gate)
                {
                    if (urgent.Count > 0) item = urgent.Dequeue();
                    else if (normal.Count > 0) item = normal.Dequeue();
                    else if (stopping) break;
                }
                // Items run outside the lock, so Run and Post can keep queueing while an item
                // executes.
                if (item != null) item();
                else wake.WaitOne();
            }
        }
        public void Dispose()
        {
            // Setting stopping makes Run refuse new commands. The wake lets an idle loop notice it
            // and exit, and the join waits up to 1 s.
            lock (gate) stopping = true;
            wake.Set();
            thread.Join(1000);
        }
    }
}
