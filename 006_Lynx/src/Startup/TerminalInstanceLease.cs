/*
 * Keeps one terminal per user session with a named mutex and lets later launches wake it through a
 * named auto-reset event. The running terminal calls TryAcquire, then ListenForActivation, and
 * polls ConsumeActivation; a later launch that fails TryAcquire calls RequestActivation.
 * FindRunningTerminal locates the other process by name, session and window title.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lynx.Startup {
    /// <summary>
    /// The release terminal owns one boot critical section and one persistent workstation. Diagnostic
    /// workers keep their own command-line names and therefore never touch either personality.
    /// </summary>
    public sealed class TerminalInstanceLease : IDisposable {
        public const string BootName = "Local\\Lynx.Terminal.Boot.v1";
        public const string InstanceName = "Local\\Lynx.Terminal.Instance.v1";
        public const string ActivationName = "Local\\Lynx.Terminal.Activate.v1";

        readonly Mutex mutex;
        EventWaitHandle activation;
        bool owned;

        /// <summary>
        /// Creating the mutex does not take it; ownership comes only from TryAcquire.
        /// </summary>
        public TerminalInstanceLease(string name = InstanceName) { mutex = new Mutex(false, name); }

        public bool TryAcquire() {
            if (owned) return true;
            // WaitOne(0) checks without blocking; an abandoned mutex still passes ownership to
            // this thread, so it counts as acquired.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            return owned;
        }

        public void ListenForActivation() {
            // With auto-reset, each Set satisfies one ConsumeActivation poll and then clears.
            activation = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationName);
        }

        /// <summary>
        /// Returns false until ListenForActivation has run.
        /// </summary>
        public bool ConsumeActivation() { return activation != null && activation.WaitOne(0); }

        public static bool RequestActivation(int processId = 0) {
            // Grants the running process the right to bring its window to the front when it is
            // woken.
            if (processId > 0) AllowSetForegroundWindow(processId);
            try {
                using (EventWaitHandle request = EventWaitHandle.OpenExisting(ActivationName)) {
                    request.Set(); return true;
                }
            } catch (WaitHandleCannotBeOpenedException) { return false; }
        }

        public static bool IsDiagnosticWorker(string[] args) {
            return Array.IndexOf(args, "--lynx-lsk-reference") >= 0 ||
                   Array.IndexOf(args, "--lynx-pipeline-benchmark") >= 0 ||
                   Array.IndexOf(args, "--trade-window-benchmark") >= 0;
        }

        public static Process FindRunningTerminal(int excludePid) {
            int session;
            using (Process self = Process.GetCurrentProcess()) session = self.SessionId;
            foreach (Process candidate in Process.GetProcessesByName("Lynx.Runtime")) {
                try {
                    // A process that has exited or cannot be queried throws here and is skipped.
                    if (candidate.Id != excludePid && candidate.SessionId == session &&
                        candidate.MainWindowTitle.StartsWith("Lynx |", StringComparison.Ordinal))
                        return candidate;
                } catch (InvalidOperationException) {}
                catch (Win32Exception) {}
                // Candidates that do not match are disposed; the caller must dispose the one
                // returned.
                candidate.Dispose();
            }
            return null;
        }

        public void Dispose() {
            if (activation != null) activation.Dispose();
            // ReleaseMutex runs only while this lease holds the mutex.
            if (owned) { mutex.ReleaseMutex(); owned = false; }
            mutex.Dispose();
        }

        [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);
    }
}
