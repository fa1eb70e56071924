/*
 * Looks for the first top-level window of class UnityWndClass owned by a given process, using
 * user32 window enumeration, and sends it a show-state change; the result reports whether such a
 * window was found.
 */
using System;
using Lynx.Trading.Persistence;
using UnityEngine;

namespace TickTerminalBench
{
    internal static class PerformanceWorkerWindow
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr window, int command);

        public static bool Minimize(int processId)
        {
            IntPtr window = SignalWindowActivation.Find(processId);
            if (window == IntPtr.Zero) return false;
            // This call is asynchronous, so a true result does not mean the window has already
            // changed state.
            ShowWindowAsync(window, 7);
            return true;
        }
    }
}
