/*
 * Runs headless benchmarks selected by command-line flags. TryBuild checks for the UI validation
 * flag, then the isolated reference flag, then the pipeline benchmark flag; the first one present
 * deactivates every root of the active scene and adds the matching harness. The pipeline harness
 * builds its own market simulator, feed, chart, volume renderer and telemetry, connects the feed
 * to a local cache backend, and asks a local load generator to start sending trades. It then
 * renders to an offscreen texture each frame while Sample appends throttled CSV rows. At the end
 * it counts trade-coloured pixels in the last frame, saves a PPM image and quits with an exit code
 * describing the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TickTerminalBench
{
    public sealed class PipelineLoadHarness : MonoBehaviour
    {
        /// <summary>
        /// Returns the value after the first exact match of key. A key given as the very last
        /// argument has no value and yields the fallback.
        /// </summary>
        static string Arg(string key, string fallback = "")
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == key) return args[i + 1];
            return fallback;
        }
        MarketSimulator market;
        BybitPublicFeed feed;
        TickChartRenderer chart;
        StreamWriter output;
        float nextSample;
        float stopAt;
        string outputPath;
        RenderTexture renderTarget;
        Camera benchmarkCamera;
        /// <summary>
        /// Returns false without touching the scene when none of the flags is present, so normal
        /// startup runs.
        /// </summary>
        public static bool TryBuild()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--lynx-performance-ui") >= 0)
            {
                foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(false);
                new GameObject("Performance UI validation").AddComponent<PerformanceUiHarness>();
                return true;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--lynx-lsk-reference") >= 0)
            {
                foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(false);
                new GameObject("Isolated LSK reference").AddComponent<LskGpuReferenceHarness>();
                return true;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--lynx-pipeline-benchmark") < 0) return false;
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(false);
            new GameObject("Pipeline load harness").AddComponent<PipelineLoadHarness>();
            return true;
        }
        IEnumerator Start()
        {
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 0;
            // Only the --mesh value "legacy" turns on legacy disc trigonometry; any other value,
            // or none, keeps the cached path.
            MeshUtil.LegacyDiscTrigonometry = Arg("--mesh", "cached") == "legacy";
            var cameraObject = new GameObject("Benchmark camera");
            var benchmarkCamera = cameraObject.AddComponent<Camera>();
            cameraObject.tag = "MainCamera";
            this.benchmarkCamera = benchmarkCamera;
            benchmarkCamera.orthographic = true;
            benchmarkCamera.orthographicSize = 5.2f;
            cameraObject.transform.position = new Vector3(0f, 0f, -10f);
            benchmarkCamera.backgroundColor = TerminalTheme.Background;
            benchmarkCamera.clearFlags = CameraClearFlags.SolidColor;
            // Frames go to this texture instead of the screen. --width and --height must parse as
            // integers, or int.Parse throws.
            renderTarget = new RenderTexture(int.Parse(Arg("--width", "1920"), CultureInfo.InvariantCulture),
                int.Parse(Arg("--height", "1080"), CultureInfo.InvariantCulture), 24);
            renderTarget.Create();
            benchmarkCamera.targetTexture = renderTarget;
            market = gameObject.AddComponent<MarketSimulator>();
            market.EnsureTickCapacity(300_000);
            // LOADUSDT is the single symbol that Sample reads counts and mark prices for.
            market.AddOrSelectSymbol("LOADUSDT", 100f);
            var cache = gameObject.AddComponent<MarketDataCache>();
            cache.ConfigureBenchmarkStorage(Arg("--output", "") + ".cache");
            feed = gameObject.AddComponent<BybitPublicFeed>();
            feed.simulator = market;
            feed.dataCache = cache;
            feed.useGoCacheV2Backend = true;
            feed.goCacheV2Url = "http://127.0.0.1:4197";
            feed.useExternalMarketCacheService = false;
            feed.marketCacheServiceUrl = "http://127.0.0.1:4197";
            // --receive legacy switches the feed to its legacy receive path; any other value keeps
            // the worker path.
            feed.BenchmarkLegacyReceive = Arg("--receive", "worker") == "legacy";
            chart = new GameObject("Benchmark chart").AddComponent<TickChartRenderer>();
            chart.simulator = market;
            chart.bybitFeed = feed;
            chart.smoothTimeZoomEnabled = true;
            chart.smoothTimeWindowMinutes = float.Parse(Arg("--window", "5"), CultureInfo.InvariantCulture);
            var telemetry = gameObject.AddComponent<UiRuntimeTelemetry>();
            telemetry.simulator = market;
            telemetry.bybitFeed = feed;
            telemetry.chart = chart;
            // --render off disables chart drawing while the rest of the pipeline keeps running. It
            // also exempts the run from the trade-pixel check at exit.
            chart.enabled = Arg("--render", "on") != "off";
            var volume = new GameObject("Benchmark volume").AddComponent<VolumeRenderer>();
            volume.simulator = market;
            volume.chart = chart;
            outputPath = Arg("--output", "");
            // --output is the CSV path and also the stem for every side file: .cache,
            // .session.txt, .start.txt, .render.json and .ppm.
            string outputDirectory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDirectory)) Directory.CreateDirectory(outputDirectory);
            output = new StreamWriter(outputPath);
            File.WriteAllText(outputPath + ".session.txt", TelemetrySessionManager.DiagnosticsDirectory);
            // The column order here must match the order of the values joined in Sample.
            output.WriteLine("utc,seconds,frameMs,received,ingressPending,applyPending,applied,wireAgeMs,applyAgeMs,vertices,managedMb,rx,rendered,status,chartBuildMs,renderAgeMs");
            // The coroutine polls the connect task each frame, and a faulted connection quits with
            // exit code 2.
            var connect = feed.ConnectAsync(false);
            while (!connect.IsCompleted) yield return null;
            if (connect.IsFaulted)
            {
                Debug.LogException(connect.Exception);
                Application.Quit(2);
                yield break;
            }
            yield return new WaitForSecondsRealtime(1f);
            using (var http = new HttpClient())
            {
                // The load generator gets the same --seconds value that sets the sampling window.
                // A failed request or a non-success status quits with exit code 3.
                var start = http.GetAsync("http://127.0.0.1:4196/start?rate=" + Arg("--rate", "500") + "&seconds=" + Arg("--seconds", "20"));
                while (!start.IsCompleted) yield return null;
                if (start.IsFaulted || !start.Result.IsSuccessStatusCode) { Application.Quit(3); yield break; }
            }
            // Records the real-time clock at load start, on the same clock as the CSV seconds
            // column, so rows can be aligned with the start of load.
            File.WriteAllText(outputPath + ".start.txt", Time.realtimeSinceStartup.ToString(CultureInfo.InvariantCulture));
            // Sampling runs for the load duration plus 5 seconds, which gives queued trades time
            // to be applied after sending stops.
            stopAt = Time.realtimeSinceStartup + float.Parse(Arg("--seconds", "20"), CultureInfo.InvariantCulture) + 5f;
            while (Time.realtimeSinceStartup < stopAt)
            {
                // Renders by hand after the frame ends, so the captured image reflects this
                // frame's chart update before Sample reads the mesh and timing values.
                yield return new WaitForEndOfFrame();
                benchmarkCamera.Render();
                Sample();
            }
            // Reads the last rendered frame back from the offscreen target.
            RenderTexture.active = renderTarget;
            int width = renderTarget.width, height = renderTarget.height;
            var pixels = new Texture2D(width, height, TextureFormat.RGB24, false);
            pixels.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            pixels.Apply();
            var values = pixels.GetPixels32();
            int tradePixels = 0;
            foreach (var value in values)
                if (value.b > value.r + 20 && value.b > value.g + 5) tradePixels++;
            File.WriteAllText(outputPath + ".render.json", "{\"tradePixels\":" + tradePixels + ",\"renderEnabled\":" +
                chart.enabled.ToString().ToLowerInvariant() + "}");
            using (var image = new BinaryWriter(File.Create(outputPath + ".ppm")))
            {
                image.Write(System.Text.Encoding.ASCII.GetBytes("P6\n" + width + " " + height + "\n255\n"));
                // Texture rows start at the bottom while PPM rows start at the top, which is why
                // the y loop runs in reverse.
                for (int y = height - 1; y >= 0; y--)
                    for (int x = 0; x < width; x++)
                    {
                        var value = values[y * width + x];
                        image.Write(value.r); image.Write(value.g); image.Write(value.b);
                    }
            }
            RenderTexture.active = null;
            Destroy(pixels);
            yield return null;
            output.Dispose(); output = null;
            // Exit code 4 means rendering was enabled but no trade-coloured pixel appeared;
            // otherwise the exit code is 0.
            Application.Quit(chart.enabled && tradePixels == 0 ? 4 : 0);
        }
        void Sample()
        {
            // Throttles output to one row per 0.25 seconds of real time, whatever the frame rate.
            if (Time.realtimeSinceStartup < nextSample) return;
            nextSample = Time.realtimeSinceStartup + 0.25f;
            var transport = feed.GoTransport;
            long wall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            float exchange;
            long received;
            // received is the receive timestamp of the latest mark price, and it feeds the
            // applyAgeMs column.
            market.TryGetTradableMarkPriceForSymbol("LOADUSDT", out exchange, out received, out _);
            int vertices = chart.GetComponent<MeshFilter>().sharedMesh?.vertexCount ?? 0;
            // Transport counters fall back to 0 when no transport exists. Each age column is
            // wall-clock milliseconds minus a timestamp, or −1 when that timestamp is not set.
            output.WriteLine(string.Join(",",
                DateTimeOffset.UtcNow.ToString("O"), Time.realtimeSinceStartup.ToString(CultureInfo.InvariantCulture),
                (Time.unscaledDeltaTime * 1000f).ToString(CultureInfo.InvariantCulture),
                transport?.ReceivedTrades ?? 0, transport?.PendingTrades ?? 0, feed.PendingTradeCount, market.GetRawTradeEventCount("LOADUSDT"),
                transport != null && transport.LatestExchangeMs > 0 ? wall - transport.LatestExchangeMs : -1,
                received > 0 ? wall - received : -1, vertices,
                (GC.GetTotalMemory(false) / 1048576.0).ToString(CultureInfo.InvariantCulture),
                feed.TradesReceivedPerSecond, feed.TradesRenderedPerSecond, feed.LiveSocketStatus,
                chart.LastBuildMilliseconds.ToString(CultureInfo.InvariantCulture),
                chart.LastRenderedTradeTimeMs > 0 ? wall - chart.LastRenderedTradeTimeMs : -1));
            // Flushing after every row keeps written samples on disk even if the process quits
            // early.
            output.Flush();
        }
    }
}
