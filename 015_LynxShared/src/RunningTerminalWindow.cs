/*
 * Detects a running terminal and brings it forward. Both methods first look for a terminal process
 * other than this one. If none is found, Exists probes a named activation event. Activate first
 * asks the terminal to activate itself, and only if that fails works on the process's main window
 * directly.
 */
using System.Runtime.InteropServices;
using Lynx.Startup;

namespace Lynx.Shared;

public static class RunningTerminalWindow
{
    public static bool Exists()
    {
        using var running = TerminalInstanceLease.FindRunningTerminal(Environment.ProcessId);
        if (running is not null) return true;
        // The event can exist while this process lacks rights to open it. That still shows
        // something created it, so access denial counts as a running terminal.
        try { using var readonly_event = EventWaitHandle.OpenExisting("Local\\Lynx.Terminal.Activate.v1"); return true; }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return true; }
    }

    public static bool Activate()
    {
        using var running = TerminalInstanceLease.FindRunningTerminal(Environment.ProcessId);
        try
        {
            // An Id of 0 is passed when no process was found, so the activation request is still
            // tried before giving up.
            if (TerminalInstanceLease.RequestActivation(running?.Id ?? 0)) return true;
            if (running is null) return false;
            var window = running.MainWindowHandle;
            if (window != nint.Zero)
            {
                if (IsIconic(window)) ShowWindow(window, 9);
                SetForegroundWindow(window);
            }
            // Returns true when a terminal process was found, even if it has no main window handle
            // yet.
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { return false; }
    }

    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
}
