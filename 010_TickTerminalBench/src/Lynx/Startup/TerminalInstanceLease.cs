/*
 * Keeps one terminal per user session with a named Local mutex, which TryAcquire takes without
 * waiting and Dispose releases. The owning instance calls ListenForActivation and then polls
 * ConsumeActivation. A later launch calls RequestActivation to set the same auto-reset event,
 * asking the owner to bring its window forward. FindRunningTerminal locates an existing terminal
 * by process name, session and window title prefix.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lynx.Startup
{
    /// <summary>Current-session ownership preserving a healthy existing trading session.</summary>
    public sealed class TerminalInstanceLease : IDisposable
    {
        public const string BootName = "Local\\Lynx.Terminal.Boot.v1";
        public const string InstanceName = "Local\\Lynx.Terminal.Instance.v1";
        public const string ActivationName = "Local\\Lynx.Terminal.Activate.v1";

        readonly Mutex mutex;
        EventWaitHandle activation;
        bool owned;

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int processId);

        public TerminalInstanceLease(string name = InstanceName) { mutex = new Mutex(false, name); }

        public bool TryAcquire()
        {
            if (owned) return true;
            // A zero timeout makes this a non-blocking test. An abandoned mutex is still granted
            // to this thread, so it counts as owned.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            return owned;
        }

        /// <summary>Enable single-window re-activation from session launches while staying alive.</summary>
        public void ListenForActivation()
        {
            // Auto-reset means each ConsumeActivation clears one pending signal, and several Sets
            // made before a poll collapse into one request.
            activation = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationName);
        }

        /// <summary>Consume one pending restore request.</summary>
        public bool ConsumeActivation()
        {
            return activation != null && activation.WaitOne(0);
        }

        /// <summary>Ask the already-running primary window to foreground itself.</summary>
        public static bool RequestActivation(int processId = 0)
        {
            // Grants foreground rights to the target process so its window can bring itself
            // forward when it reacts. Returns false when no owner has created the event.
            if (processId > 0) AllowSetForegroundWindow(processId);
            try { using (EventWaitHandle evt = EventWaitHandle.OpenExisting(ActivationName)) { evt.Set(); return true; } }
            catch (WaitHandleCannotBeOpenedException) { return false; }
        }

        /// <summary>Diagnostic/shadow workers must exit before UI ownership, persistence and network are opened.</summary>
        public static bool IsDiagnosticWorker(string[] args)
        {
            return Array.IndexOf(args, "--lynx-lsk-reference") >= 0 ||
                   Array.IndexOf(args, "--lynx-pipeline-benchmark") >= 0 ||
                   Array.IndexOf(args, "--trade-window-benchmark") >= 0;
        }

        /// <summary>Find the Terminal's interactive window in the current session.</summary>
        public static Process FindRunningTerminal(int excludePid)
        {
            int session;
            using (Process current = Process.GetCurrentProcess()) session = current.SessionId;
            // The matching process is returned undisposed for the caller to dispose. Every
            // rejected handle is disposed here, including processes that exited or could not be
            // inspected.
            foreach (Process process in Process.GetProcessesByName("Lynx.Runtime"))
            {
                try
                {
                    if (process.Id != excludePid && process.SessionId == session && process.MainWindowTitle.StartsWith("Lynx |", StringComparison.Ordinal))
                        return process;
                }
                catch (InvalidOperationException) { /* exited after enumeration */ }
                catch (System.ComponentModel.Win32Exception) { }
                process.Dispose();
            }
            return null;
        }

        public void Dispose()
        {
            if (activation != null) activation.Dispose();
            // The mutex is released only if this instance acquired it, because releasing an
            // unowned mutex throws.
            if (owned) { mutex.ReleaseMutex(); owned = false; }
            mutex.Dispose();
        }
    }
}
