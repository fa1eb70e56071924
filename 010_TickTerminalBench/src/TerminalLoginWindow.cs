/*
 * Shrinks this process's Unity main window to a fixed login size and keeps it centered on the
 * monitor it is on. SetCompact(true) finds the window, saves its current placement and publishes
 * the wanted outer size as window properties. Tick, called repeatedly, re-fits the window at most
 * once per second, and only when the work area or DPI has changed. SetCompact(false) removes the
 * properties and leaves Tick to put back the saved placement, retrying each second until Win32
 * accepts it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>Workstation-fit Windows presentation for the single login/access surface.</summary>
    internal sealed class TerminalLoginWindow
    {
        /// <summary>
        /// Client size in 96-DPI units; ReadArea scales it by the window's DPI and adds the frame
        /// to get the outer size.
        /// </summary>
        internal const int CanvasWidth = 440;
        internal const int CanvasHeight = 680;
        /// <summary>
        /// Window property names that PublishSize sets to the outer width and height in pixels;
        /// both are removed on leaving compact mode or in ClearPresentationRequest.
        /// </summary>
        internal const string WidthProperty = "Lynx.LoginWindow.Width";
        internal const string HeightProperty = "Lynx.LoginWindow.Height";
        [StructLayout(LayoutKind.Sequential)] private struct Point { public int x, y; }
        /// <summary>
        /// Mirrors the Win32 WINDOWPLACEMENT layout; length must hold the struct size before
        /// GetWindowPlacement is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Placement {
            public uint length, flags, show; public Point min, max; public NativeRect normal; }
        [StructLayout(LayoutKind.Sequential)] private struct NativeRect {
            public int left, top, right, bottom; }
        /// <summary>
        /// Mirrors MONITORINFO; size must be set before GetMonitorInfo, and work is the area that
        /// excludes the taskbar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo {
            public uint size; public NativeRect monitor, work; public uint flags; }
        [DllImport("user32.dll", EntryPoint = "SetProp", CharSet = CharSet.Unicode)] private static extern bool
            SetProp(IntPtr window, string name, IntPtr value);
        [DllImport("user32.dll", EntryPoint = "RemoveProp", CharSet = CharSet.Unicode)] private static extern IntPtr
            RemoveProp(IntPtr window, string name);
        [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")] private static extern bool GetWindowPlacement(
            IntPtr window, ref Placement placement);
        [DllImport("user32.dll", EntryPoint = "SetWindowPlacement")] private static extern bool SetWindowPlacement(
            IntPtr window, ref Placement placement);
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")] private static extern IntPtr MonitorFromWindow(
            IntPtr window, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Unicode)] private static extern bool
            GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] private static extern uint GetDpiForWindow(
            IntPtr window);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern uint GetWindowLong(
            IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint = "AdjustWindowRectExForDpi")] private static extern bool
            AdjustWindowRectExForDpi(ref NativeRect rect, uint style, bool menu, uint extended, uint dpi);
        [DllImport("user32.dll", EntryPoint = "AdjustWindowRectEx")] private static extern bool AdjustWindowRectEx(
            ref NativeRect rect, uint style, bool menu, uint extended);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")] private static extern bool SetWindowPos(
            IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll", EntryPoint = "IsZoomed")] private static extern bool IsZoomed(IntPtr window);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")] private static extern bool ShowWindow(
            IntPtr window, int command);
        /// <summary>
        /// Found once by FindWindow and then reused; nothing resets it.
        /// </summary>
        private IntPtr window;
        private bool compact;
        /// <summary>
        /// True while workspace holds a placement that has not yet been restored.
        /// </summary>
        private bool placementSaved;
        /// <summary>
        /// False forces the next due Tick to reposition even if area and DPI look unchanged.
        /// </summary>
        private bool geometryApplied;
        /// <summary>
        /// Set when leaving compact mode; Tick keeps retrying the restore while it is true.
        /// </summary>
        private bool restorePending;
        private Placement workspace;
        /// <summary>
        /// Work area and DPI of the last successful fit; Tick skips re-fitting while both match.
        /// </summary>
        private RectInt lastArea;
        private uint lastDpi;
        /// <summary>
        /// Unscaled time before which Tick does nothing; zero means the next Tick acts at once.
        /// </summary>
        private float nextCheck;

        /// <summary>Places OUTER Win32 bounds fully inside the live monitor work area.</summary>
        internal static RectInt FitToWorkArea(RectInt area, int desiredWidth, int desiredHeight)
        {
            // Leaves at least a 16-pixel margin on each side, and never less than 1 pixel of size.
            // Example: a 1920x1080 area at (0,0) with desired 458x719 gives width 458 and height
            // min(719, 1048) = 719, then x = (1920 - 458) / 2 = 731 and y = (1080 - 719) / 2 =
            // 180, with integer division rounding down.
            int width = Math.Min(desiredWidth, Math.Max(1, area.width - 32));
            int height = Math.Min(desiredHeight, Math.Max(1, area.height - 32));
            return new RectInt(area.x + (area.width - width) / 2, area.y + (area.height - height) / 2,
                width, height);
        }

        private bool FindWindow()
        {
            if (window != IntPtr.Zero) return true;
            // The window calls are user32's; outside the Windows player there is no window to find.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return false;
            // Keeps the first top-level window owned by this process whose class is UnityWndClass.
            window = SignalWindowActivation.Find(Process.GetCurrentProcess().Id);
            // False when nothing matched, so callers do nothing and may try again later.
            return window != IntPtr.Zero;
        }

        internal void SetCompact(bool desired)
        {
            // Does nothing when the window is unknown or the mode is already the one asked for, so
            // repeated calls are harmless.
            if (!FindWindow() || compact == desired) return;
            if (desired)
            {
                workspace = new Placement { length = (uint)Marshal.SizeOf<Placement>() };
                placementSaved = GetWindowPlacement(window, ref workspace);
                // If the current placement cannot be read, compact mode is not entered, so there
                // is never a compact state without a placement to restore.
                if (!placementSaved) return;
                // While a BrandSplashOverlay exists, the saved show command is set to 3
                // (SW_SHOWMAXIMIZED), so the later restore brings the window back maximized.
                if (placementSaved && UnityEngine.Object.FindAnyObjectByType<BrandSplashOverlay>() != null) workspace.show = 3;
                compact = true;
                geometryApplied = false;
                restorePending = false;
                // Zero makes the very next Tick fit the window instead of waiting a second.
                nextCheck = 0f;
                PublishSize();
            }
            else
            {
                compact = false;
                RemoveProp(window, WidthProperty);
                RemoveProp(window, HeightProperty);
                // The restore only happens if a placement was saved; Tick performs it, not this
                // call.
                restorePending = placementSaved;
                geometryApplied = false;
                nextCheck = 0f;
            }
        }

        internal void Tick()
        {
            if (restorePending)
            {
                // A just-exited fullscreen transition can reject the first restore. The
                // stored workspace remains authoritative, therefore this bounded poll is safe.
                if (Time.unscaledTime < nextCheck) return;
                // Puts back the placement saved on entering compact mode.
                bool restored = SetWindowPlacement(window, ref workspace);
                restorePending = !restored;
                // Once the restore succeeds the saved placement counts as used, so a later exit
                // from compact mode will not restore it again.
                placementSaved = !restored;
                ChartTelemetry.Log("login_window_workspace_restore", "",
                    "placementRestored=" + restored);
                // After a failure the next attempt waits one second. After a success control falls
                // through, but the compact check below then returns because compact is false.
                if (!restored) { nextCheck = Time.unscaledTime + 1f; return; }
            }
            if (!compact || Time.unscaledTime < nextCheck) return;
            // The time gate moves forward before the checks below, so a skipped or failed fit is
            // retried no sooner than a second later.
            nextCheck = Time.unscaledTime + 1f;
            // No fitting while the splash overlay exists; this is checked again on each later
            // one-second pass.
            if (UnityEngine.Object.FindAnyObjectByType<BrandSplashOverlay>() != null) return;
            if (!ReadArea(out RectInt area, out uint dpi, out int width, out int height)) return;
            // Re-fits only after a monitor change, work-area change or DPI change, or when no fit
            // has succeeded yet.
            if (geometryApplied && area == lastArea && dpi == lastDpi) return;
            // Do not clear WS_MAXIMIZE while the splash intercept owns visibility. Restoring
            // to a non-maximized placement would expose an intermediate Win32 window.
            if (IsZoomed(window)) ShowWindow(window, 9);
            // Centers the DPI-scaled outer size inside the work area, shrinking it if the monitor
            // is too small.
            RectInt fit = FitToWorkArea(area, width, height);
            // Flags 0x0014 (SWP_NOZORDER | SWP_NOACTIVATE) move and resize without changing
            // z-order or focus; on failure geometryApplied stays false, so the fit is tried again
            // a second later.
            if (!SetWindowPos(window, IntPtr.Zero, fit.x, fit.y, fit.width, fit.height, 0x0014)) return;
            lastArea = area;
            lastDpi = dpi;
            geometryApplied = true;
            ChartTelemetry.Log("login_window_compact", "",
                "width=" + fit.width + " height=" + fit.height + " dpi=" + dpi);
        }

        internal void ClearPresentationRequest()
        {
            // Before the window has been found there are no properties to remove; compact state
            // and geometry are left unchanged.
            if (window == IntPtr.Zero) return;
            RemoveProp(window, WidthProperty);
            RemoveProp(window, HeightProperty);
        }

        private bool ReadArea(out RectInt area, out uint dpi, out int width, out int height)
        {
            MonitorInfo mi = new MonitorInfo { size = (uint)Marshal.SizeOf<MonitorInfo>() };
            // Stays at 96 when GetDpiForWindow is missing from user32 or returns 0.
            dpi = 96;
            try { uint value = GetDpiForWindow(window); if (value > 0) dpi = value; }
            catch (EntryPointNotFoundException) { }
            // A client rectangle at the origin scaled to the DPI; at 144 DPI it is 660x1020
            // pixels.
            NativeRect frame = new NativeRect
            {
                right = Mathf.RoundToInt(CanvasWidth * dpi / 96f),
                bottom = Mathf.RoundToInt(CanvasHeight * dpi / 96f)
            };
            // Indexes -16 and -20 read GWL_STYLE and GWL_EXSTYLE. These are the styles that
            // AdjustWindowRectEx uses to grow the client rectangle into the full outer window
            // rectangle.
            uint style = GetWindowLong(window, -16), extended = GetWindowLong(window, -20);
            // Falls back to the DPI-unaware adjustment when the per-DPI entry point does not
            // exist.
            try { AdjustWindowRectExForDpi(ref frame, style, false, extended, dpi); }
            catch (EntryPointNotFoundException) { AdjustWindowRectEx(ref frame, style, false, extended); }
            // After adjustment left and top are usually negative, so the differences give the full
            // outer size including the frame.
            width = frame.right - frame.left;
            height = frame.bottom - frame.top;
            // Flag 2 (MONITOR_DEFAULTTONEAREST) picks the nearest monitor. If GetMonitorInfo
            // fails, false is returned, but width and height have already been set.
            if (!GetMonitorInfo(MonitorFromWindow(window, 2), ref mi)) { area = default; return false; }
            area = new RectInt(mi.work.left, mi.work.top,
                mi.work.right - mi.work.left, mi.work.bottom - mi.work.top);
            return true;
        }

        private void PublishSize()
        {
            // Only the outer size is published; if the monitor cannot be read, no properties are
            // set.
            if (ReadArea(out _, out _, out int width, out int height))
            {
                // The pixel sizes are stored as the properties' handle values.
                SetProp(window, WidthProperty, new IntPtr(width));
                SetProp(window, HeightProperty, new IntPtr(height));
            }
        }
    }
}
