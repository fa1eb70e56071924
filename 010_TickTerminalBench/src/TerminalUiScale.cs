/*
 * Chooses the interface scale factor. A stored percentage from Options is used, where 0 means
 * automatic; otherwise the factor comes from screen size and desktop DPI. The value is capped so
 * the layout still fits a 1280×720 design in the window. The setting is read from the user store
 * on first access and written back by Set. Current computes at most once per frame and refreshes
 * DPI at most every two seconds.
 */
using UnityEngine;

namespace TickTerminalBench
{
    public static class TerminalUiScale
    {
        public static readonly int[] Options = { 0, 75, 100, 125, 150, 175, 200 };
        private static bool loaded;
        private static int percent;
        private static int frame=-1;
        private static float current=1f;
        private static float dpi=96f;
        private static float nextDpiRead=0;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(System.IntPtr window);

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            int.TryParse(UserDataStore.Instance.GetSetting("ui_scale_percent", "0"), out percent);
            // A stored value not in Options, or one that does not parse, falls back to automatic.
            if (System.Array.IndexOf(Options, percent) < 0) percent = 0;
        }

        public static int Percent { get { Load(); return percent; } }

        public static void Set(int value)
        {
            Load();
            // Values outside Options are ignored, not stored.
            if (System.Array.IndexOf(Options, value) < 0) return;
            percent = value;
            UserDataStore.Instance.SetSetting("ui_scale_percent", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public static float Current
        {
            get
            {
                Load(); if(frame==Time.frameCount)return current; frame=Time.frameCount;
                if (Time.realtimeSinceStartup >= nextDpiRead) { nextDpiRead = Time.realtimeSinceStartup + 2f; dpi = ReadDpi(); }
                return current = Calculate(Screen.width, Screen.height, dpi, percent);
            }
        }

        public static float Calculate(int width, int height, float dpi, int percent)
        {
            // Example: a 1280×720 window gives a limit of 1, so a requested 125 % still yields
            // 1.0; the limit never drops below 0.5.
            float windowLimit = Mathf.Max(.5f, Mathf.Min(width / 1280f, height / 720f));
            float requested;
            if (percent > 0) requested = Mathf.Clamp(percent / 100f, .75f, 2f);
            else
            {
                float basis = Mathf.Min(width / 1920f, height / 1080f);
                // Automatic mode: up to 1920×1080 gives 0.75, and up to 4/3 of it gives 1.0.
                // Beyond that the larger of the size ratio and DPI/96 is rounded to quarters. For
                // example, 3840×2160 at 144 DPI gives max(2, 1.5) = 2, and 2880×1620 at 96 DPI
                // gives 1.5.
                if (basis <= 1f) requested = .75f;
                else if (basis <= 4f/3f) requested = 1f;
                else
                {
                    // A DPI that is not finite or lies outside 72–480 counts as 96.
                    float desktop = float.IsNaN(dpi) || float.IsInfinity(dpi) || dpi < 72f || dpi > 480f ? 1f : dpi / 96f;
                    requested = Mathf.Clamp(Mathf.Round(Mathf.Max(basis, desktop) * 4f) / 4f, 1f, 2f);
                }
            }
            return Mathf.Min(requested, windowLimit);
        }
        private static float ReadDpi()
        {
            // Asks the system for the main window's DPI; a zero result or an exception falls back
            // to Unity's reported DPI, then to 96.
            try{using(System.Diagnostics.Process p=System.Diagnostics.Process.GetCurrentProcess()){uint d=GetDpiForWindow(p.MainWindowHandle);if(d>0)return d;}}catch(System.Exception){}
            return Screen.dpi > 0 ? Screen.dpi : 96f;
        }
    }
}
