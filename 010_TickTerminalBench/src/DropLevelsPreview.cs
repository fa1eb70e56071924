/*
 * Runs a headless acceptance check when the --drop-levels-preview flag is given. TryBuild
 * deactivates the scene and spawns this component. Its Start coroutine uses reflection to check
 * that training types and entry points are absent. It then builds a camera, a disabled market fed
 * with an 80-second synthetic price path, a chart and a disabled overlay. The coroutine steps the
 * chart's render clock through four check times and validates the dump-depth estimate at each one;
 * OnGUI saves each requested frame as a PNG before the coroutine quits the application.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TickTerminalBench
{
    // Isolated deterministic check of the dynamic dump estimate on a synthetic
    // drop, with each checked frame captured to PNG.
    public sealed class DropLevelsPreview : MonoBehaviour
    {
        /// <summary>
        /// Private instance lookup, used both for the exclusion check and to call overlay drawing
        /// methods from OnGUI.
        /// </summary>
        readonly BindingFlags methods = BindingFlags.Instance | BindingFlags.NonPublic;
        Camera previewCamera; RenderTexture target; TerminalOverlay overlay; TickChartRenderer chart;
        /// <summary>
        /// PNG path to write on the next Repaint; Start sets it and OnGUI clears it once written,
        /// so each check saves one frame.
        /// </summary>
        string capture;

        /// <summary>
        /// Does nothing unless the flag is present; on true, every root object of the active scene
        /// is inactive and only the preview runs.
        /// </summary>
        public static bool TryBuild()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--drop-levels-preview") < 0) return false;
            // Acceptance run must not spend time simulating the whole scene.
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(false);
            new GameObject("Drop levels preview").AddComponent<DropLevelsPreview>();
            return true;
        }

        System.Collections.IEnumerator Start()
        {
            var asm = typeof(TerminalOverlay).Assembly;
            // Fail if a trainer/playback type or entry point is still present
            // in the product assembly.
            foreach (string banned in new[]{"TrainingTimeline","TrainingCatalog","TrainerImporter",
                "TrainerPreferences","TrainerLibrarySmoke"})
                if (asm.GetType("TickTerminalBench."+banned) != null)
                    Debug.LogError("TERMINAL_PRODUCT_SMOKE unexpected trainer type: "+banned);
            // Each forbidden condition only logs an error; the run continues so the drop checks
            // still execute.
            if (TrainingSession.Enabled || typeof(MonoBehaviour).IsAssignableFrom(typeof(TrainingSession))
                || typeof(TerminalOverlay).GetMethod("DrawTrainer",methods) != null
                || typeof(TerminalOverlay).GetMethod("LaunchTraining",methods) != null)
                Debug.LogError("TERMINAL_PRODUCT_SMOKE training playback remains available");
            Debug.Log("TERMINAL_PRODUCT_SMOKE checked trainer exclusion; version="+Application.version);
            Application.runInBackground = true; Application.targetFrameRate = 30;
            string[] args = Environment.GetCommandLineArgs();
            // Uses the argument after --output, or a drop-preview folder under persistent data
            // when the flag is missing or last.
            int outputArg = Array.IndexOf(args, "--output"); string dir = outputArg >= 0 && outputArg+1<args.Length ? args[outputArg+1] : System.IO.Path.Combine(Application.persistentDataPath, "drop-preview");
            System.IO.Directory.CreateDirectory(dir);
            previewCamera = new GameObject("Preview camera").AddComponent<Camera>();
            previewCamera.tag = "MainCamera"; previewCamera.orthographic = true; previewCamera.orthographicSize = 5.2f;
            previewCamera.transform.position = new Vector3(0, 0, -10); previewCamera.backgroundColor = TerminalTheme.Background;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            // Sized to the screen so the later full-screen ReadPixels covers it exactly.
            target = new RenderTexture(Screen.width, Screen.height, 24); target.Create();
            // Disabled so the market does not update on its own; all data comes from the ticks
            // added below.
            var market = new GameObject("Preview market").AddComponent<MarketSimulator>(); market.enabled = false;
            market.AddOrSelectSymbol("DROPTESTUSDT", 100); market.BeginExternalFeed("SYNTHETIC");
            // The timebase starts 70 s before now, and the chart clock is pinned with
            // renderClockOverrideMs rather than following the wall clock.
            var epoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 70000L;
            market.SetSymbolVisualTimebase("DROPTESTUSDT", epoch, 0f, true);
            for (int i=0;i<=800;i++)
            {
                float sec = i*0.1f;
                // 801 ticks at 100 ms spacing cover 0 to 80 s. The price drifts with a sine swing
                // until 56 s, then falls 0.8 per second to 96.6 at 64 s. It rises 0.24 per second
                // to 98.52 at 72 s, then falls again at 0.8 per second to about 92.12 at 80 s.
                float price = sec<56f ? 105f-0.04f*sec+Mathf.Sin(sec*Mathf.PI/4f)*2f : sec<64f ? 103f-(sec-56f)*.8f : sec<72f ? 96.6f+(sec-64f)*.24f : 98.52f-(sec-72f)*.8f;
                market.AddExternalTickForSymbol("DROPTESTUSDT", price, 1f, true, sec*market.ExternalVisualTicksPerSecond, 0f, false, epoch+i*100L, i.ToString(), 0, "live");
            }
            market.SynchronizeLiveCursor("DROPTESTUSDT", epoch+70000L);
            // Fixed detect line marking the first drop, from 103 to 98.2, ending at 62 s.
            market.AddDetectLineForSymbol("DROPTESTUSDT", 1, "Synthetic drop", 8f, 103f, 98.2f, 0f, epoch+62000L, false);
            chart = new GameObject("Preview chart").AddComponent<TickChartRenderer>();
            chart.simulator = market; chart.autoFitToViewport = false; chart.chartRect = new Rect(-8f,-3.6f,16f,7.4f); chart.smoothTimeZoomEnabled=true; chart.smoothTimeWindowMinutes=1.25f; chart.priceGridPercent=0;
            chart.renderClockOverrideMs = epoch+70000L;
            overlay = new GameObject("Preview labels").AddComponent<TerminalOverlay>(); overlay.enabled=false; overlay.chart=chart; overlay.simulator=market;

            // 62 s is inside the first fall, 64 s is its bottom, 75 s is inside the second fall,
            // and 80 s is rendered with the estimate switched off.
            double previousDepth=0; long previousAnchor=0; int[] seconds={62,64,75,80};
            foreach (int second in seconds)
            {
                bool enabled = second != 80; DumpDepthSettings.TestOverride=enabled; DumpIndicatorSettings.TestOverride=false;
                chart.renderClockOverrideMs = epoch+second*1000L;
                // Lets the chart rebuild at the new clock before its estimate is read.
                yield return new WaitForSecondsRealtime(1f);
                DynamicDumpDepth.Estimate e = chart.DynamicDumpEstimate;
                if (enabled && e==null) Debug.LogError("DYNAMIC_DUMP_SMOKE missing estimate at "+second);
                if (e!=null)
                {
                    // Depth must grow from 62 s to 64 s, and at 75 s the anchor must be later than
                    // at 64 s because the second fall starts a new drop.
                    if (second==64 && e.Depth <= previousDepth) Debug.LogError("DYNAMIC_DUMP_SMOKE depth did not extend");
                    if (second==75 && e.Anchor.Time <= previousAnchor) Debug.LogError("DYNAMIC_DUMP_SMOKE anchor did not move");
                    previousDepth=e.Depth; previousAnchor=e.Anchor.Time;
                }
                if (!enabled && chart.DynamicDumpVisible) Debug.LogError("DYNAMIC_DUMP_SMOKE flag did not hide estimate");
                // Gives OnGUI a Repaint to write the PNG before the next check changes the clock.
                capture = System.IO.Path.Combine(dir,"dynamic-"+second+".png"); yield return new WaitForSecondsRealtime(1f);
                Debug.Log("DYNAMIC_DUMP_SMOKE second="+second+" enabled="+enabled+" depth="+e?.Depth+" anchor="+e?.Anchor.Time);
            }
            // Cleared before quitting so the setting is no longer forced.
            DumpDepthSettings.TestOverride = null; DumpIndicatorSettings.TestOverride = null; Application.Quit();
        }

        void OnGUI()
        {
            if (overlay==null || target==null) return;
            RenderTexture previous = RenderTexture.active;
            // The camera renders into target, which stays active so the labels and ReadPixels
            // below use it instead of the screen.
            if (Event.current.type==EventType.Repaint) { previewCamera.targetTexture=target; previewCamera.Render(); previewCamera.targetTexture=null; RenderTexture.active=target; }
            // The overlay is disabled, so its private style setup and label drawing are called
            // here by reflection.
            typeof(TerminalOverlay).GetMethod("EnsureStyles",methods).Invoke(overlay,null);
            typeof(TerminalOverlay).GetMethod("DrawDetectNameLabels",methods).Invoke(overlay,new object[]{1f});
            GUI.Label(new Rect(20,20,700,24),"LYNX TERMINAL | DYNAMIC DUMP PREVIEW | "+(DumpDepthSettings.Enabled?"ON":"OFF"));
            if (Event.current.type==EventType.Repaint && capture!=null)
            {
                var tex=new Texture2D(Screen.width,Screen.height,TextureFormat.RGB24,false);
                tex.ReadPixels(new Rect(0,0,Screen.width,Screen.height),0,0); tex.Apply();
                // ReadPixels reads the active render texture, so the PNG holds the camera image
                // with the labels over it.
                System.IO.File.WriteAllBytes(capture,tex.EncodeToPNG()); UnityEngine.Object.Destroy(tex); capture=null;
            }
            // Restores whatever render texture was active on entry.
            RenderTexture.active = previous;
        }
    }
}
