/*
 * Looks for the first top-level window of class UnityWndClass owned by a given process, using
 * user32 window enumeration, and sends it a show-state change; the result reports whether such a
 * window was found.
 */
using System;
using System.Text;
using Lynx.Trading.Persistence;
using UnityEngine;

namespace TickTerminalBench
{
    internal static class PerformanceWorkerWindow
    {
        delegate bool Visitor(IntPtr window, IntPtr data);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool EnumWindows(Visitor callback, IntPtr data);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int GetClassName(IntPtr window, StringBuilder name, int count);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr window, int command);

        static int searchProcess;
        static bool found;

        public static bool Minimize(int processId)
        {
            searchProcess = processId;
            found = false;
            // The callback returns true to keep enumerating and false to stop after the first
            // match. found is set by Visit and becomes the method's result.
            EnumWindows(Visit, IntPtr.Zero);
            return found;
        }

        [AOT.MonoPInvokeCallback(typeof(Visitor))]
        static bool Visit(IntPtr window, IntPtr data)
        {
                GetWindowThreadProcessId(window, out var pid);
                if (pid != searchProcess) return true;
                var name = new StringBuilder(128);
                // A class name longer than the 128-character buffer is truncated and will not
                // match.
                GetClassName(window, name, name.Capacity);
                if (name.ToString() != "UnityWndClass") return true;
                // This call is asynchronous, so a true result does not mean the window has already
                // changed state.
                ShowWindowAsync(window, 7);
                found = true;
                return false;
        }
    }
}
