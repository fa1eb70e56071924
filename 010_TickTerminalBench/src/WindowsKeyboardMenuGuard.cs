/*
 * Subclasses this process's Unity window on the calling thread so keyboard activation of the
 * native menu is swallowed, while the space-key window menu still passes. Tick is called
 * repeatedly. It logs new suppression counts to telemetry and, every two seconds until installed,
 * looks for the thread's UnityWndClass window and hooks it. The hook is removed by the window's
 * final destroy message or by Release.
 */
using AOT;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using UnityEngine;

namespace TickTerminalBench
{
    internal static class WindowsKeyboardMenuGuard
    {
        private delegate bool WindowVisitor(IntPtr window, IntPtr state);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(WindowVisitor visitor, IntPtr state);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int capacity);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        private delegate IntPtr SubclassProc(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data);

        [DllImport("comctl32.dll", EntryPoint = "SetWindowSubclass")]
        private static extern bool SetWindowSubclass(IntPtr window, SubclassProc callback, UIntPtr id, UIntPtr data);

        [DllImport("comctl32.dll", EntryPoint = "RemoveWindowSubclass")]
        private static extern bool RemoveWindowSubclass(IntPtr window, SubclassProc callback, UIntPtr id);

        [DllImport("comctl32.dll", EntryPoint = "DefSubclassProc")]
        private static extern IntPtr DefSubclassProc(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays alive while the
        /// subclass is installed.
        /// </summary>
        private static readonly SubclassProc Callback = Handle;
        /// <summary>
        /// Fixed subclass id; RemoveWindowSubclass must be given the same value.
        /// </summary>
        private static readonly UIntPtr Id = new UIntPtr(0x4C59584B);
        private static IntPtr installedWindow;
        private static float retryAt;
        /// <summary>
        /// suppressed is incremented with Interlocked inside the window procedure; reported is the
        /// last count Tick has logged.
        /// </summary>
        private static int suppressed;
        private static int reported;
        private static uint searchProcess;
        private static uint searchThread;
        private static readonly WindowVisitor Visitor = Visit;
        internal static bool ShouldSuppress(uint message, ulong command, long character)
        {
            // True only for WM_SYSCOMMAND (0x0112) whose command, with its low four bits masked
            // off, is SC_KEYMENU (0xF100), unless lParam is 0x20, the space character.
            return message == 0x0112 && (command & 0xFFF0) == 0xF100 && character != 0x20;
        }

        /// <summary>
        /// Marked so ahead-of-time compiled builds can call this static method back from native
        /// code.
        /// </summary>
        [MonoPInvokeCallback(typeof(SubclassProc))]
        private static IntPtr Handle(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data)
        {
            if (ShouldSuppress(message, wParam.ToUInt64(), lParam.ToInt64()))
            {
                Interlocked.Increment(ref suppressed);
                // Returning zero without calling DefSubclassProc drops the message, so the menu
                // never opens.
                return IntPtr.Zero;
            }
            // WM_NCDESTROY is the last message a window receives; the subclass is removed and
            // installedWindow reset, so Tick searches again.
            if (message == 0x0082)
            {
                RemoveWindowSubclass(window, Callback, Id);
                installedWindow = IntPtr.Zero;
            }
            return DefSubclassProc(window, message, wParam, lParam);
        }

        internal static void Tick()
        {
            // The menu hook is user32's, so outside the Windows player there is nothing to guard.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            if (suppressed != reported)
            {
                reported = suppressed;
                ChartTelemetry.Log("ui_native_menu_suppressed", "", "count=" + reported);
            }
            // Returns early while a hook is installed, or until the two-second retry time has
            // passed.
            if (installedWindow != IntPtr.Zero || Time.unscaledTime < retryAt) return;
            retryAt = Time.unscaledTime + 2f;
            searchProcess = (uint)Process.GetCurrentProcess().Id;
            searchThread = GetCurrentThreadId();
            // Only a window owned by this process and thread with class UnityWndClass is hooked.
            // Returning false stops the enumeration at the first match, even if installing failed,
            // and the next try comes two seconds later.
            EnumWindows(Visitor, IntPtr.Zero);
        }

        [MonoPInvokeCallback(typeof(WindowVisitor))]
        private static bool Visit(IntPtr window, IntPtr state)
        {
                uint thread = GetWindowThreadProcessId(window, out uint process);
                if (process != searchProcess || thread != searchThread) return true;
                StringBuilder className = new StringBuilder(64);
                GetClassName(window, className, className.Capacity);
                if (className.ToString() != "UnityWndClass") return true;
                if (SetWindowSubclass(window, Callback, Id, UIntPtr.Zero))
                {
                    installedWindow = window;
                    ChartTelemetry.Log("ui_native_menu_guard", "", "installed=true");
                }
                return false;
        }

        internal static void Release()
        {
            // Removes the hook if one is installed, and always clears the stored handle.
            if (installedWindow != IntPtr.Zero) RemoveWindowSubclass(installedWindow, Callback, Id);
            installedWindow = IntPtr.Zero;
        }
    }
}
