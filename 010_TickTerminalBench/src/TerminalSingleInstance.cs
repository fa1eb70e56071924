/*
 * Keeps one terminal process running. Before the splash screen it tries to take a named lease. A
 * launch that cannot take it, or that finds another terminal process anyway, asks that copy to
 * activate and then kills itself. The surviving copy installs a persistent component that polls
 * for activation requests every 50 ms. It brings its own window forward only once no splash
 * overlay exists. The static lease ties the two startup hooks together: BeforeSplashScreen runs
 * before BeforeSceneLoad, so Install sees a non-null lease only in the process that kept it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lynx.Startup;
using UnityEngine;

namespace TickTerminalBench
{
    internal sealed class TerminalSingleInstance : MonoBehaviour
    {
        private static TerminalInstanceLease lease;
        private bool pending;
        private float nextPoll;

        /// <summary>
        /// TerminateProcess ends the process at once with exit code 0, so Unity's normal quit
        /// sequence does not run.
        /// </summary>
        private static void ExitDuplicate()
        {
            TerminateProcess(GetCurrentProcess(), 0);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void AcquireBeforeStartup()
        {
            // Diagnostic worker launches skip the lease entirely, which leaves it null, so Install
            // adds no guard for them.
            if (TerminalInstanceLease.IsDiagnosticWorker(Environment.GetCommandLineArgs())) return;
            // The lease is a Windows named event; other platforms have no session-wide one, so no
            // lease is taken there and Install adds no guard.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            lease = new TerminalInstanceLease("Local\\Lynx.Terminal.Instance.v1");
            if (!lease.TryAcquire())
            {
                using (var existing = TerminalInstanceLease.FindRunningTerminal(Process.GetCurrentProcess().Id))
                    TerminalInstanceLease.RequestActivation(existing == null ? 0 : existing.Id);
                ExitDuplicate();
                return;
            }
            // Even after taking the lease, a second terminal process found by search still makes
            // this one yield. It releases the lease first and falls back to direct window
            // activation when the request is not delivered.
            using (var other = TerminalInstanceLease.FindRunningTerminal(Process.GetCurrentProcess().Id))
            {
                if (other != null)
                {
                    if (!TerminalInstanceLease.RequestActivation(other.Id)) SignalWindowActivation.ActivateProcess(other.Id);
                    lease.Dispose();
                    lease = null;
                    ExitDuplicate();
                    return;
                }
            }
            lease.ListenForActivation();
            Application.quitting += Release;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (lease == null) return;
            var guard = new GameObject("Terminal single instance");
            DontDestroyOnLoad(guard);
            guard.AddComponent<TerminalSingleInstance>();
        }

        private void Update()
        {
            // Polls every 0.05 s of unscaled time. A request that arrives during the splash stays
            // pending in the field until the overlay is gone.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.05f;
            pending |= lease != null && lease.ConsumeActivation();
            if (!pending || FindAnyObjectByType<BrandSplashOverlay>() != null) return;
            pending = false;
            SignalWindowActivation.ActivateProcess(Process.GetCurrentProcess().Id);
        }

        private static void Release()
        {
            if (lease != null) { lease.Dispose(); lease = null; }
        }

        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, uint exitCode);
    }
}
