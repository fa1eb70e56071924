/*
 * Runs a timed replay benchmark. Command-line flags choose between calibration settings and fixed
 * defaults, and a trade clip is loaded from JSON. A market, a cache, a disabled feed, a chart and
 * a volume renderer are then wired to an off-screen camera. The ticks before the preroll index go
 * in as one snapshot frame. After that, each frame sends the ticks that a speed-scaled clock says
 * are due as a delta, pumps them through the transport into the feed, renders, and logs a CSV row.
 * Afterwards it counts captured trades, saves a PNG and result JSON, verifies trades field by
 * field in calibration mode, and quits with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    // Replays a recorded trade clip through the real chart and reports frame timings and delivery integrity.
    public sealed class LskGpuReferenceHarness : MonoBehaviour
    {
        /// <summary>
        /// Starts as already completed, so the first progress publish is never skipped.
        /// </summary>
        Task progressWrite = Task.CompletedTask;
        GoCacheV2Client transport;
        StreamWriter output;
        void PublishProgress(string path, FeedTestProgress progress)
        {
            // While an earlier write is still running, the update is dropped rather than queued,
            // so writes never overlap and the frame loop never waits on disk.
            if (!progressWrite.IsCompleted) return;
            var json = JsonUtility.ToJson(progress);
            // The write runs on a worker thread, and an IOException is swallowed so a failed
            // progress file never stops the benchmark.
            progressWrite = Task.Run(() => { try { AtomicUserFile.Write(path + ".progress.json", json); } catch (IOException) { } });
        }
        static string Arg(string name)
        {
            // Returns the argument that follows the flag, or an empty string when the flag is
            // absent or is the last argument.
            var values = Environment.GetCommandLineArgs();
            var at = Array.IndexOf(values, name);
            return at >= 0 && at + 1 < values.Length ? values[at + 1] : "";
        }
        /// <summary>
        /// Only does work if Start did not reach its end, because Start disposes both objects and
        /// sets them to null.
        /// </summary>
        void OnDestroy()
        {
            output?.Dispose();
            transport?.Dispose();
        }
        /// <summary>
        /// A missing flag gives an empty string, which fails int.TryParse, so the fallback is
        /// returned.
        /// </summary>
        internal static int IntArg(string key, int fallback) { return int.TryParse(Arg(key), out var value) ? value : fallback; }
        // Largest number of ticks that arrive within one window of the given length, scaled by replay speed.
        static int PeakTicks(TrainingClip clip, int preroll, int speed, int milliseconds)
        {
            // Example with milliseconds=1000 and speed=2, so the window is 2000 ms: for arrivals
            // 0, 500, 1500 and 2100, when last reaches 2100 the threshold is 100, first moves past
            // 0, and the count is 3.
            var peak = 0;
            // Two pointers over the arrival-ordered ticks after the preroll; first only moves
            // forward, so every tick is visited at most twice.
            for (int first = preroll, last = preroll; last < clip.Ticks.Count; ++last) {
                while (clip.Ticks[first].ArrivalMs <= clip.Ticks[last].ArrivalMs - milliseconds * speed) ++first;
                peak = Math.Max(peak, last - first + 1);
            }
            return peak;
        }
        IEnumerator Start()
        {
            var calibration = Arg("--calibration") == "1";
            // Outside calibration, speed, seed count and resolution stay fixed whatever flags are
            // passed, while fps and vsync below are honoured in both modes.
            var speed = calibration ? IntArg("--speed", 1) : 1;
            var seed = calibration ? IntArg("--seed", 300000) : 300000;
            var width = calibration ? IntArg("--width", 1920) : 1920;
            var height = calibration ? IntArg("--height", 1080) : 1080;
            Application.runInBackground = true;
            Application.targetFrameRate = IntArg("--fps", 240);
            QualitySettings.vSyncCount = IntArg("--vsync", 0);
            var path = Arg("--output");
            // The output directory is created before the CSV, cache, PNG and JSON files are
            // written next to the path.
            var outputDirectory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(outputDirectory)) Directory.CreateDirectory(outputDirectory);
            if (calibration && Arg("--minimized") == "1") PerformanceWorkerWindow.Minimize(System.Diagnostics.Process.GetCurrentProcess().Id);
            if (calibration) PublishProgress(path, new FeedTestProgress { Context = Arg("--context"), Seed = seed, Speed = speed,
                Repeat = IntArg("--repeat", 1), Stage = "Preparing history", Total = 24690 });
            // The clip must hold at least preroll ticks, because Ticks[preroll - 1] is read below.
            var clip = JsonUtility.FromJson<TrainingClip>(File.ReadAllText(Arg("--reference")));
            var camera = new GameObject("LSK benchmark camera").AddComponent<Camera>();
            camera.tag = "MainCamera"; camera.orthographic = true; camera.orthographicSize = 5.2f;
            camera.transform.position = new Vector3(0, 0, -10); camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = TerminalTheme.Background;
            // The camera draws only into this texture; the same texture is read back for the
            // screenshot after the run.
            var target = new RenderTexture(width, height, 24); target.Create(); camera.targetTexture = target;
            var market = gameObject.AddComponent<MarketSimulator>(); market.AddOrSelectSymbol("LSKUSDT", clip.Ticks[0].Price); market.BeginExternalFeed("TEST");
            var cache = gameObject.AddComponent<MarketDataCache>();
            cache.ConfigureBenchmarkStorage(path + ".cache");
            // Disabled so that Unity does not call its per-frame methods; the harness drives it
            // through ConfigureReferenceHarness and PumpReferenceConsumers instead.
            var feed = gameObject.AddComponent<BybitPublicFeed>(); feed.enabled = false;
            var shouldSeed = calibration || Arg("--capacity") == "300000";
            // Number of leading clip ticks delivered up front in the snapshot frame; it differs by
            // mode and by whether the market is seeded.
            var preroll = calibration ? 7363 : shouldSeed ? 30026 : 20785;
            var prerollBase = clip.Ticks[preroll - 1].ArrivalMs;
            // Offsets every clip timestamp so that the last preroll tick lines up with the current
            // wall-clock time, making replayed trades look live.
            var shift = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - prerollBase;
            feed.ConfigureReferenceHarness(market, cache, clip.Ticks[0].ExchangeMs + shift);
            if (shouldSeed) {
                var spacing = calibration ? Math.Max(1, IntArg("--seed-spacing-ms", 1)) : 1;
                // The spacing term cancels out, so the last seed tick always falls 310000 − (seed
                // − 1) ms before the first clip tick. For example, seed=300000 puts it 10001 ms
                // earlier with any spacing.
                var seedExchangeBase = clip.Ticks[0].ExchangeMs + shift - 310000L - (seed - 1L) * (spacing - 1);
                feed.ConfigureReferenceHarness(market, cache, seedExchangeBase);
                var seedSessionId = market.GetChartSessionId("LSKUSDT");
                // Seed ticks all carry the first clip price and a size of 1, and their ids are not
                // clip ids, so the integrity check at the end ignores them.
                for (var index = 0; index < seed; ++index) market.AddExternalTickForSymbol("LSKUSDT", clip.Ticks[0].Price, 1f, true,
                    index * spacing * 1e-3f * market.ExternalVisualTicksPerSecond, -10f, false, seedExchangeBase + index * (long)spacing,
                    "preload-" + index, seedSessionId, "warmup_snapshot");
                if (calibration && IntArg("--server-history", 0) == 1) {
                    // One bucket per seed tick, each spanning spacing ms, with open, high, low and
                    // close all equal to the first price.
                    var buckets = new ServerAggregateBucket[seed];
                    for (var index = 0; index < seed; ++index) {
                        var bucketStart = seedExchangeBase + index * (long)spacing; var price = clip.Ticks[0].Price;
                        buckets[index] = new ServerAggregateBucket { startMs = bucketStart, endMs = bucketStart + spacing, firstMs = bucketStart,
                            lastMs = bucketStart, highMs = bucketStart, lowMs = bucketStart, count = 1, open = price, high = price, low = price, close = price, buyVolume = 1d };
                    }
                    market.SetServerHistory("LSKUSDT", buckets);
                }
            }
            // Outside calibration the reference setup is queued here; in calibration it is
            // queued only after the warm-up renders.
            if (!calibration) feed.QueueReferenceSetup(clip.Ticks, preroll, shift);
            var renderer = new GameObject("LSK reference chart").AddComponent<TickChartRenderer>();
            renderer.simulator = market; renderer.bybitFeed = feed;
            renderer.smoothTimeZoomEnabled = true; renderer.smoothTimeWindowMinutes = 5f;
            if (calibration) {
                if (float.TryParse(Arg("--window"), NumberStyles.Float, CultureInfo.InvariantCulture, out var window)) renderer.smoothTimeWindowMinutes = window;
                if (float.TryParse(Arg("--point"), NumberStyles.Float, CultureInfo.InvariantCulture, out var point)) renderer.pointSize = point;
                renderer.maxTickDotsRendered = IntArg("--dots", 12000);
                renderer.optimizedRenderLayers = IntArg("--layers", 1) == 1;
                renderer.cacheTradeGeometry = IntArg("--geometry", 1) == 1;
            }
            var volume = new GameObject("LSK reference volume").AddComponent<VolumeRenderer>();
            volume.simulator = market; volume.chart = renderer;
            transport = new GoCacheV2Client(feed.AcceptReferenceFrame, _ => {});
            // Backpressure check: live trades are handed over only while the feed holds fewer than
            // 4096 pending trades and the cache reports no write pressure; history uses a limit of
            // 2048.
            transport.CanAcceptLive = () => feed.PendingTradeCount < 4096 && !cache.HasWritePressure;
            transport.CanAcceptHistory = () => feed.PendingHistoryTradeCount < 2048 && !cache.HasWritePressure;
            // Calibration warms the canvas twice before the measured run.
            if (calibration) {
                yield return new WaitForEndOfFrame(); camera.Render();
                yield return new WaitForEndOfFrame(); camera.Render(); feed.QueueReferenceSetup(clip.Ticks, preroll, shift);
            }
            // Sends the first preroll ticks as one snapshot, with exchange and receive times
            // shifted onto the live clock.
            transport.EnqueueBenchmarkFrame(new GoCacheV2Frame(GoCacheV2FrameType.Snapshot, "LSKUSDT",
                clip.Ticks.Take(preroll).Select(t => new GoCacheV2Trade("LSKUSDT", t.Id, t.Price, t.Size, t.Buy, t.ExchangeMs + shift, t.ReceiveMs + shift, t.Sequence)).ToArray()));
            // Each loop iteration appends one row under this header.
            output = new StreamWriter(path); output.WriteLine("seconds,frameMs,ingress,live,history,events,buildMs");
            var next = preroll; var start = Time.realtimeSinceStartupAsDouble; var timeScaleFitted = false;
            var fitLow = clip.Ticks.Min(t => t.Price); var fitHigh = clip.Ticks.Max(t => t.Price);
            // Example: with the last arrival at 61000 ms, prerollBase at 1000 and speed 2, the
            // replay takes 30 s; the loop then runs 10 s more so the queues can drain.
            var totalSeconds = (clip.Ticks[clip.Ticks.Count - 1].ArrivalMs - prerollBase) / 1000d / speed;
            var frames = new List<double>();
            // routed stores the real time each tick was sent; confirmed starts at preroll because
            // snapshot ticks are not lag-tracked.
            var routed = new double[clip.Ticks.Count]; var confirmed = preroll; var maximumPending = 0; var maximumLag = 0d;
            var previousFrame = Time.realtimeSinceStartupAsDouble; var scaleWindow = renderer.smoothTimeWindowMinutes; var lastProgress = 0d;
            while (Time.realtimeSinceStartupAsDouble - start < totalSeconds + 10) {
                // A clip-time clock that starts at prerollBase and advances speed times faster
                // than real time.
                var renderedExchangeTime = prerollBase + (long)((Time.realtimeSinceStartupAsDouble - start) * 1000d * speed);
                if (calibration) renderer.renderClockOverrideMs = renderedExchangeTime + shift;
                var due = new List<GoCacheV2Trade>();
                // All ticks due by that clock are batched into one delta frame, so a slow frame
                // sends a larger batch rather than falling behind.
                while (next < clip.Ticks.Count && clip.Ticks[next].ArrivalMs <= renderedExchangeTime) {
                    routed[next] = Time.realtimeSinceStartupAsDouble;
                    var tick = clip.Ticks[next++]; due.Add(new GoCacheV2Trade("LSKUSDT", tick.Id, tick.Price, tick.Size, tick.Buy, tick.ExchangeMs + shift, tick.ReceiveMs + shift, tick.Sequence));
                }
                if (due.Count > 0) transport.EnqueueBenchmarkFrame(new GoCacheV2Frame(GoCacheV2FrameType.Delta, "LSKUSDT", due) { ObservedReceiveMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                // The transport is pumped with caps of 2048 and 2 per frame before the feed
                // consumers run, then the coroutine waits for the end of the frame.
                transport.Pump(2048, 2d); feed.PumpReferenceConsumers(); yield return new WaitForEndOfFrame();
                // Fit the price axis once, shortly after the run starts, and restore the time window.
                if (!timeScaleFitted && Time.realtimeSinceStartupAsDouble - start > 0.2) { renderer.ApplyTradingSetupAutoFit((fitLow + fitHigh) * 0.5f, fitHigh, fitLow);
                    renderer.smoothTimeZoomEnabled = true; renderer.smoothTimeWindowMinutes = scaleWindow; timeScaleFitted = true; }
                camera.Render();
                // Frame time is measured between consecutive points after the explicit render, so
                // it covers pumping, the frame wait and this render.
                var now = Time.realtimeSinceStartupAsDouble; frames.Add((now - previousFrame) * 1000d); previousFrame = now;
                maximumPending = Math.Max(maximumPending, feed.PendingTradeCount);
                // Ticks are confirmed strictly in order and stop at the first failure, so
                // confirmed is a contiguous frontier. Lag is updated before the check, so a stuck
                // tick's lag keeps growing each frame.
                if (calibration) while (confirmed < next) {
                    var tick = clip.Ticks[confirmed]; maximumLag = Math.Max(maximumLag, (now - routed[confirmed]) * 1000d);
                    // A tick counts as confirmed once the chart has rendered past its exchange time and the market holds it.
                    var exchangeTime = tick.ExchangeMs + shift;
                    if (renderer.LastRenderedTradeTimeMs < exchangeTime || !market.HasExternalTradeForSymbol("LSKUSDT", exchangeTime,
                        tick.Price, tick.Size, tick.Buy, tick.Id)) break; ++confirmed;
                }
                // Unlike the frames list, this column uses Unity's unscaled delta time.
                output.WriteLine(string.Join(",", (Time.realtimeSinceStartupAsDouble - start).ToString(CultureInfo.InvariantCulture), (Time.unscaledDeltaTime * 1000f).ToString(CultureInfo.InvariantCulture), transport.PendingTrades,
                    feed.PendingTradeCount, feed.PendingHistoryTradeCount, market.GetRawTradeEventCount("LSKUSDT"), renderer.LastBuildMilliseconds.ToString(CultureInfo.InvariantCulture)));
                ChartPipelineIoTelemetry.Flush(false);
                // Progress is published at most every 0.5 s. Fraction runs from 0.05 to 0.95; at
                // the halfway point of totalSeconds + 10 it is 0.5.
                if (calibration && now >= lastProgress) {
                    lastProgress = now + .5; var second = now - start;
                    PublishProgress(path, new FeedTestProgress {
                        Context = Arg("--context"), Seed = seed, Speed = speed, Repeat = IntArg("--repeat", 1),
                        Stage = second < totalSeconds ? "Replaying market feed" : "Checking queues and rendering",
                        Total = clip.Ticks.Count, Received = next, Frames = frames.Count, Seconds = second,
                        Fps = frames.Count / Math.Max(.001, second), Fraction = .05f + .9f * (float)Math.Min(1, second / (totalSeconds + 10))
                    });
                }
            }
            // drained reports whether queued cache writes finished within the given limit; it is
            // part of the result file and the exit code.
            cache.FlushAll(); var drained = cache.DrainWrites(10000);
            // A clip tick counts only if the market holds a trade with its shifted time, price,
            // size, side and id.
            var captured = clip.Ticks.Count(t => market.HasExternalTradeForSymbol("LSKUSDT", t.ExchangeMs + shift, t.Price, t.Size, t.Buy, t.Id));
            // ReadPixels copies from the active render texture, so the target is made active first
            // and reset after saving.
            RenderTexture.active = target; var image = new Texture2D(width, height, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, width, height), 0, 0); image.Apply();
            File.WriteAllBytes(path + ".png", image.EncodeToPNG()); RenderTexture.active = null;
            File.WriteAllText(path + ".result.json", "{\"expected\":" + clip.Ticks.Count + ",\"actual\":" + captured + ",\"diskDrained\":" + drained.ToString().ToLowerInvariant() + "}");
            if (calibration) {
                // Sorted ascending so percentiles can be indexed directly; with 1000 frames, P95
                // is frames[950], P99 is frames[990] and the maximum is the last entry.
                frames.Sort(); var exact = captured == clip.Ticks.Count; var expected = clip.Ticks.ToDictionary(t => t.Id); var unique = new HashSet<string>();
                var snapshot = market.BuildTickRenderSnapshotForSymbol("LSKUSDT", float.MinValue, float.MaxValue);
                // Only snapshot entries whose id is in the clip are checked. A repeated id fails
                // unique.Add, and any differing field clears exact.
                for (var index = 0; index < snapshot.Count; index++) if (expected.TryGetValue(snapshot[index].TradeId, out var source)) {
                    var actual = snapshot[index]; exact &= unique.Add(actual.TradeId) && actual.Price == source.Price && actual.Size == source.Size && actual.IsBuy == source.Buy && actual.TimeMs == source.ExchangeMs + shift;
                }
                // Fails when some clip trade never appeared in the snapshot.
                exact &= unique.Count == clip.Ticks.Count;
                // A lowercase hex SHA-256 of the fixture file ties the result to the exact clip
                // that was replayed.
                string fixtureHash; using (var sha = SHA256.Create()) fixtureHash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Arg("--reference")))).Replace("-", "").ToLowerInvariant();
                // Complete requires every tick routed and confirmed and every transport and feed
                // queue empty.
                var calibrationResult = new FeedCalibrationCase { Context = Arg("--context"), FixtureHash = fixtureHash, Seed = seed, Speed = speed, Repeat = IntArg("--repeat", 1),
                    Width = width, Height = height, Expected = clip.Ticks.Count, Actual = captured, Frames = frames.Count, P95 = frames[(int)(frames.Count * .95)], P99 = frames[(int)(frames.Count * .99)],
                    MaxFrame = frames.Last(), MaxFrontierLagMs = maximumLag, MaxLive = maximumPending, PeakSecond = PeakTicks(clip, preroll, speed, 1000),
                    Peak100ms = PeakTicks(clip, preroll, speed, 100), IntegrityVerified = exact, DiskDrained = drained, Confirmed = confirmed,
                    FinalRenderedTime = renderer.LastRenderedTradeTimeMs, FirstUnconfirmedTime = confirmed < clip.Ticks.Count ? clip.Ticks[confirmed].ExchangeMs + shift : 0,
                    Complete = next == clip.Ticks.Count && confirmed == next && transport.PendingTrades == 0 && feed.PendingTradeCount == 0 && feed.PendingHistoryTradeCount == 0 };
                AtomicUserFile.Write(path + ".calibration.json", JsonUtility.ToJson(calibrationResult));
            }
            output.Dispose(); output = null; transport.Dispose(); transport = null;
            // Exits with 0 only when every clip trade was captured and the cache drained;
            // otherwise it exits with 5.
            Application.Quit(captured == clip.Ticks.Count && drained ? 0 : 5);
        }
    }
}
