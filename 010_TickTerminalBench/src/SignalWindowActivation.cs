/*
 * Finds a top-level window of the Unity window class for a process and brings it forward.
 * RestoreIfMinimized searches this process and acts only on a minimized window. It restores the
 * window, asks for the foreground, flashes the taskbar entry when Windows refuses, and logs the
 * outcome. ActivateProcess searches another process id, always asks for the foreground, and
 * neither flashes nor logs.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TickTerminalBench
{
    internal static class SignalWindowActivation
    {
        private const int Restore = 9;
        private const uint FlashAll = 0x00000002;
        /// <summary>
        /// Mirrors the Win32 FLASHWINFO layout; Size must hold the structure size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct FlashInfo
        {
            public uint Size; public IntPtr Window; public uint Flags; public uint Count; public uint Timeout;
        }
        /// <summary>
        /// Returning false stops the enumeration, so the first matching window wins.
        /// </summary>
        private delegate bool WindowVisitor(IntPtr window, IntPtr state);
        [DllImport("user32.dll")] private static extern bool EnumWindows(WindowVisitor visitor, IntPtr state);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int count);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FlashInfo info);

        private static uint searchPid;
        private static IntPtr found;

        [AOT.MonoPInvokeCallback(typeof(WindowVisitor))]
        private static bool Visit(IntPtr window, IntPtr state)
        {
            GetWindowThreadProcessId(window, out uint pid);
            if (pid != searchPid) return true;
            var className = new StringBuilder(128);
            GetClassName(window, className, className.Capacity);
            // Exact, case-sensitive match; at most 128 characters of the class name are read.
            if (className.ToString() != "UnityWndClass") return true;
            found = window;
            return false;
        }

        internal static IntPtr Find(int processId)
        {
            searchPid = (uint)processId;
            found = IntPtr.Zero;
            // The callback runs synchronously inside EnumWindows, so found is final once the call
            // returns.
            EnumWindows(Visit, IntPtr.Zero);
            return found;
        }

        public static void RestoreIfMinimized(string symbol)
        {
            IntPtr target = Find(Process.GetCurrentProcess().Id);
            // A window that is found but not minimized is left alone, and nothing is logged.
            if (target == IntPtr.Zero || !IsIconic(target)) return;
            ShowWindow(target, Restore);
            // Windows may refuse to change the foreground window; a false return triggers the
            // flash.
            bool foreground = SetForegroundWindow(target);
            if (!foreground)
            {
                var info = new FlashInfo
                {
                    Size = (uint)Marshal.SizeOf(typeof(FlashInfo)),
                    Window = target,
                    Flags = FlashAll,
                    Count = 5,
                };
                FlashWindowEx(ref info);
            }
            ChartTelemetry.Log("signal_window_restore", symbol, "foreground=" + foreground);
        }

        public static void ActivateProcess(int processId)
        {
            IntPtr window = Find(processId);
            if (window == IntPtr.Zero) return;
            // Restores only a minimized window, but asks for the foreground either way.
            if (IsIconic(window)) ShowWindow(window, Restore);
            SetForegroundWindow(window);
        }
    }
}
