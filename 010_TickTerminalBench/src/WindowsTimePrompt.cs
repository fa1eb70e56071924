/*
 * At start, checks off the main thread whether the Windows Time service is stopped; if so, it
 * shows a full-screen modal IMGUI prompt and sets the static BlocksInput flag. Choosing to enable
 * runs an elevated PowerShell script that sets the service to start automatically, starts it and
 * requests a resync. The service is then queried again and a result message is shown. Later or
 * Continue dismisses the prompt.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TickTerminalBench
{
    public sealed class WindowsTimePrompt : MonoBehaviour
    {
        /// <summary>
        /// Once set, result replaces the prompt text; busy disables both buttons while the helper
        /// runs.
        /// </summary>
        private string result;
        private bool busy;
        public static bool BlocksInput { get; private set; }
        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatus
        {
            public uint type, state, controls, exit, specific, checkpoint, hint;
        }
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine, string db, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll")]
        private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);
        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        private async void Start()
        {
            // Skipped in training sessions and outside the Windows player, so BlocksInput stays
            // false there.
            if (TrainingSession.Enabled || Application.platform != RuntimePlatform.WindowsPlayer) return;
            int current = await Task.Run(QueryState);
            // The component may have been destroyed during the await; Unity's overloaded null
            // check catches that.
            if (this == null) return;
            // Only state 1 (stopped) raises the prompt; -1 from a failed query and every other
            // state leave input unblocked.
            BlocksInput = current == 1;
        }

        internal static int QueryState()
        {
            // Returns the service state, or -1 if the manager, the service or the status can't be
            // opened. Only connect and query-status access is requested, and the handles are
            // closed in finally blocks, inner first.
            IntPtr manager = OpenSCManager(null, null, 0x0001);
            if (manager == IntPtr.Zero) return -1;
            try
            {
                IntPtr service = OpenService(manager, "W32Time", 0x0004);
                if (service == IntPtr.Zero) return -1;
                try { return QueryServiceStatus(service, out ServiceStatus status) ? (int)status.state : -1; }
                finally { CloseServiceHandle(service); }
            }
            finally { CloseServiceHandle(manager); }
        }

        private async void EnableTime()
        {
            busy = true;
            result = null;
            string finalMessage = await Task.Run(() =>
            {
                try
                {
                    // Exit code 0 means started and resynced, 2 means the resync failed, and 1
                    // means an earlier step threw.
                    const string Script = "$ErrorActionPreference='Stop'; try { Set-Service -Name W32Time -StartupType Automatic; Start-Service -Name W32Time; & w32tm.exe /resync /rediscover; if ($LASTEXITCODE -ne 0) { exit 2 }; exit 0 } catch { exit 1 }";
                    string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                        @"WindowsPowerShell\v1.0\powershell.exe");
                    // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode; this
                    // avoids quoting the script on the command line.
                    ProcessStartInfo info = new ProcessStartInfo(powershell,
                        "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(Script)))
                    {
                        // Shell execute is needed for the runas verb, which raises the Windows
                        // elevation prompt.
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (Process process = Process.Start(info))
                    {
                        if (process == null) return "Windows did not start the time service helper.";
                        // Blocks the worker thread, not Unity's, until the elevated script exits.
                        process.WaitForExit();
                        // The service is queried again because the script's exit code alone
                        // doesn't show that it is running; state 4 is running.
                        if (QueryState() != 4)
                        {
                            return "Time service was not started. You can retry or continue.";
                        }
                        return process.ExitCode == 0
                            ? "Windows Time is running. Synchronization requested successfully."
                            : "Windows Time is running, but synchronization failed. Check your network or Windows time settings.";
                        }
                }
                catch (Win32Exception ex)
                {
                    // 1223 is the code Windows returns when the user declines the elevation
                    // prompt.
                    return ex.NativeErrorCode == 1223
                        ? "Permission was declined. No further action will be taken."
                        : "Windows could not start the helper: " + ex.Message;
                }
                catch (Exception ex)
                {
                    return "Time service setup failed: " + ex.GetType().Name;
                }
            });
            // Runs on Unity's main thread after the await, so OnGUI sees result and busy change
            // together with the frame.
            result = finalMessage;
            busy = false;
        }

        /// <summary>
        /// Clears the static flag so a disabled or destroyed prompt never leaves input blocked.
        /// </summary>
        private void OnDisable() { BlocksInput = false; }

        private void OnGUI()
        {
            if (!BlocksInput) return;
            // A very low depth draws this GUI above other OnGUI layers, and the identity matrix
            // undoes any GUI scaling set elsewhere.
            GUI.depth = -10000;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = new Color(0, 0, 0, .8f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The box is 540 by 265, centered, at least 8 pixels from the edges, and narrowed on
            // small screens.
            Rect box = new Rect(Mathf.Max(8, (Screen.width - 540) / 2f), Mathf.Max(8, (Screen.height - 265) / 2f),
                Mathf.Min(540, Screen.width - 16), 265);
            GUI.Box(box, GUIContent.none);
            GUIStyle label = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 14 };
            GUI.Label(new Rect(box.x + 20, box.y + 16, box.width - 40, 30), "WINDOWS TIME SYNCHRONIZATION", label);
            GUI.Label(new Rect(box.x + 20, box.y + 54, box.width - 40, 128), result ?? "Windows Time is stopped. Incorrect system time distorts feed age and can block orders.\n\nAllow Lynx to enable automatic startup, start the service and request synchronization? Windows will ask for administrator permission. Exchange clock calibration remains active if you choose Later.", label);
            // GUI.enabled wraps both buttons, so neither can be clicked while busy.
            GUI.enabled = !busy;
            if (GUI.Button(new Rect(box.x + 20, box.y + 207, 220, 36), busy ? "Waiting for Windows…" : "Enable and synchronize")) EnableTime();
            // Later or Continue only hides the prompt; it leaves the service as it is.
            if (GUI.Button(new Rect(box.x + 260, box.y + 207, box.width - 280, 36), result == null ? "Later" : "Continue")) BlocksInput = false;
            GUI.enabled = true;
        }
    }
}
