/*
 * Shows a startup logo screen, or, when started by a launcher, signals that launcher through named
 * OS events instead of drawing anything. With --lynx-splash-event on the command line, the window
 * is hidden before Unity's splash, and SignalReady waits for the first terminal frame, sets the
 * named event, optionally waits for its -resize partner, sets -presented, and then removes the
 * object. Without that argument, OnGUI draws the logo over a dark full-screen fill, holds it,
 * fades it out and destroys the object. EnsureCreated, run before the first scene loads, creates a
 * single persistent instance unless training is enabled.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using System.Threading;
using Lynx.Startup;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class BrandSplashOverlay : MonoBehaviour
    {
        private const float HoldSeconds = 1.75f;
        private Texture2D logo;
        private Material glowMaterial;
        private string launcherEvent;
        private float startTime;
        private bool firstFrameShown;
        private const float FadeSeconds = 0.85f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void HideWindowDuringLauncherStartup()
        {
            // Only launcher-started runs hide the window; runInBackground keeps frames coming
            // while the window is hidden and unfocused.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--lynx-splash-event") < 0) return;
            // user32 is Windows-only: elsewhere the window stays as it is (the platform check of AcquireBeforeStartup).
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            Application.runInBackground = true;
            currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            EnumWindows(HideOwnWindow, IntPtr.Zero);
        }

        private static int currentPid;

        [AOT.MonoPInvokeCallback(typeof(WindowVisitor))]
        private static bool HideOwnWindow(IntPtr window, IntPtr state)
        {
                uint processId;
                GetWindowThreadProcessId(window, out processId);
                var className = new System.Text.StringBuilder(128);
                GetClassName(window, className, className.Capacity);
                // Only windows owned by this process with Unity's player window class are hidden;
                // ShowWindow with command 0 is the Win32 hide command. Returning true keeps the
                // enumeration going.
                if (processId == currentPid && className.ToString() == "UnityWndClass")
                    ShowWindow(window, 0);
                return true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void CreateBeforeSceneLoad()
        {
            StartupResourceProgress.Report(1);
            EnsureCreated();
        }

        public static void EnsureCreated()
        {
            if (TrainingSession.Enabled) return;
            // Skips creation when an instance already exists, so repeated calls never stack
            // overlays; DontDestroyOnLoad keeps it alive across scene changes.
            if (FindAnyObjectByType<BrandSplashOverlay>() != null) return;
            var go = new GameObject("Lynx Brand Splash");
            DontDestroyOnLoad(go);
            go.AddComponent<BrandSplashOverlay>();
        }

        private void Awake()
        {
            string[] args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a flag given as the last argument, with no
            // value after it, is ignored.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--lynx-splash-event") launcherEvent = args[i + 1];
            }
            // In launcher mode, neither the logo nor the glow shader is loaded, because OnGUI
            // never draws.
            if (!string.IsNullOrEmpty(launcherEvent))
            {
                StartCoroutine(SignalReady());
                return;
            }
            logo = Resources.Load<Texture2D>("Brand/LynxStartup");
            Shader shader = Resources.Load<Shader>("Brand/StartupGlow");
            if (shader != null) glowMaterial = new Material(shader);
        }

        private IEnumerator SignalReady()
        {
            while (!TerminalOverlay.StartupFrameReady) yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            // When there is no launcher event, the coroutine ends here; the logo screen then
            // relies only on its own fade.
            if (string.IsNullOrEmpty(launcherEvent)) yield break;
            // The launcher's named events exist on Windows only; elsewhere nothing is signalled and the object goes.
            if (Application.platform != RuntimePlatform.WindowsPlayer) { Destroy(gameObject); yield break; }
            StartupResourceProgress.Report(launcherEvent, 6);
            try
            {
                // OpenExisting fails when the launcher has not created the event; the failure is
                // logged by exception type only, and the handoff continues.
                using (var eventHandle = EventWaitHandle.OpenExisting(launcherEvent))
                    eventHandle.Set();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Splash handoff: " + exception.GetType().Name);
            }
            EventWaitHandle resize = null;
            // The -resize event is optional, and its absence skips straight to destroying the
            // object.
            try { resize = EventWaitHandle.OpenExisting(launcherEvent + "-resize"); }
            catch (WaitHandleCannotBeOpenedException) { }
            if (resize != null)
            {
                using (resize)
                {
                    while (!resize.WaitOne(0)) yield return null;
                }
                // Three more full frames are rendered after the resize, before -presented is
                // signalled.
                for (int frame = 0; frame < 3; frame++)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                }
                try
                {
                    using (var presented = EventWaitHandle.OpenExisting(launcherEvent + "-presented"))
                        presented.Set();
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Splash presentation: " + exception.GetType().Name);
                }
            }
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (glowMaterial != null) Destroy(glowMaterial);
        }

        private void OnGUI()
        {
            if (!string.IsNullOrEmpty(launcherEvent)) return;
            // Without a logo texture there is nothing to show, so only this component is removed.
            if (logo == null) { Destroy(this); return; }
            // Timing starts on the first Repaint event, so load time before the first drawn frame
            // does not eat into the hold.
            if (!firstFrameShown && Event.current.type != EventType.Repaint) return;
            if (!firstFrameShown)
            {
                firstFrameShown = true;
                startTime = Time.realtimeSinceStartup;
                StartCoroutine(SignalReady());
            }
            float age = Time.realtimeSinceStartup - startTime;
            float alpha = 1f;
            float visibleFor = string.IsNullOrEmpty(launcherEvent) ? HoldSeconds : .3f;
            // Example: with a hold of 1.75 seconds and a fade of 0.85 seconds, alpha is 0.5 at an
            // age of 2.175 seconds, and the object is destroyed once alpha reaches about zero,
            // near 2.6 seconds.
            if (age > visibleFor) alpha = 1f - Mathf.Clamp01((age - visibleFor) / FadeSeconds);
            if (alpha <= .001f) { Destroy(gameObject); return; }

            var originalDepth = GUI.depth;
            var originalColor = GUI.color;
            var originalMatrix = GUI.matrix;
            // Lowest depth and an identity matrix draw the overlay on top in raw screen pixels;
            // the previous GUI state is saved and restored afterwards so other OnGUI code is
            // unaffected.
            GUI.depth = int.MinValue;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = TerminalTheme.Rgb(0, 3, 5, Mathf.Clamp01(alpha * .98f));
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);

            float maxLogoWidth = Screen.width * .36f;
            float maxLogoHeight = Screen.height * .5f;
            float aspect = logo.width / Mathf.Max(1f, logo.height);
            float width = maxLogoWidth;
            float height = width / aspect;
            // The logo fits 36% of screen width and 50% of screen height while keeping its aspect
            // ratio. Example: a 2:1 logo on a 1920 by 1080 screen becomes about 691 by 346 pixels.
            // The 0.48 factor places it slightly above vertical centre.
            if (height > maxLogoHeight) { height = maxLogoHeight; width = height * aspect; }
            var rect = new Rect((Screen.width - width) * .5f, (Screen.height - height) * .48f, width, height);
            GUI.color = TerminalTheme.Rgb(255, 255, 255, alpha);
            GUI.DrawTexture(rect, logo, ScaleMode.ScaleToFit, true);
            if (glowMaterial != null && Event.current.type == EventType.Repaint)
            {
                // The pulse oscillates between 0.18 and 0.73. The glow pass runs only on Repaint,
                // because Graphics.DrawTexture draws immediately.
                glowMaterial.SetFloat("_Pulse", .18f + .55f * (.5f + .5f * Mathf.Sin(age * 2.2f)));
                glowMaterial.SetFloat("_Opacity", alpha);
                Graphics.DrawTexture(rect, logo, glowMaterial);
            }
            GUI.matrix = originalMatrix;
            GUI.color = originalColor;
            GUI.depth = originalDepth;
        }

        private delegate bool WindowVisitor(IntPtr window, IntPtr state);
        [DllImport("user32.dll")] private static extern bool EnumWindows(WindowVisitor visitor, IntPtr state);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, System.Text.StringBuilder name, int length);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    }
}
