/*
 * The terminal's side of Lynx updates, as TrainerUpdateManager is the trainer's: every five minutes
 * it checks the signed release channel of the installation (updates.json), offers a newer release
 * on the workspace home, and on request downloads it with the signed-in account, starts
 * Lynx.Updater.exe and quits. From that request on InstallationRequested is set and every trading
 * write is refused, so nothing new is sent while the terminal is about to close. A running build
 * that reached its third second confirms its activation (UpdateCore.Healthy).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Updates;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class TerminalUpdateManager : MonoBehaviour
    {
        public static bool InstallationRequested { get; private set; }
        /// <summary>While an installation is under way the chart and hotkeys take no input.</summary>
        public static bool BlocksInput => InstallationRequested;

        private string root, runtime;
        private HttpClient http;
        private CancellationTokenSource lifetime;
        private SignedRelease envelope;
        private Release release;
        private long received;
        private bool busy, healthy;
        private float nextCheck;

        /// <summary>What the last install attempt reported; empty while there is nothing to tell.</summary>
        public string ActionNotice { get; private set; } = string.Empty;

        private void Awake()
        {
            runtime = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            root = TrainerUpdateManager.ResolveRoot(runtime);
            http = UpdateCore.CreateHttp();
            lifetime = new CancellationTokenSource();
            nextCheck = Time.unscaledTime + 5f;
        }

        private void OnDestroy()
        {
            lifetime?.Cancel();
            http?.Dispose();
        }

        private void Update()
        {
            if (!healthy && Time.unscaledTime >= 3f && UpdateCore.HasConfig(root))
            {
                try { UpdateCore.Healthy(root, runtime); healthy = true; }
                catch (Exception) { ActionNotice = "Could not confirm startup. Check write access to the installation folder."; healthy = true; }
            }
            if (busy || InstallationRequested || Time.unscaledTime < nextCheck || !UpdateCore.HasConfig(root)) return;
            _ = CheckAsync();
        }

        private async Task CheckAsync()
        {
            busy = true;
            try
            {
                UpdateConfig config = UpdateCore.Config(root);
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(20d));
                    SignedRelease signed = await UpdateCore.FetchAsync(http, config, timeout.Token);
                    Release candidate = UpdateCore.Verify(signed, config, -1L, DateTime.UtcNow, false);
                    long highest = UpdateCore.State(root).HighestSequence;
                    string current = Path.Combine(runtime, "release.json");
                    if (File.Exists(current)) highest = Math.Max(highest, UpdateCore.Read<Release>(current).Sequence);
                    bool newer = candidate.Sequence > Math.Max(highest, config.InitialSequence) && new Version(candidate.Version) > new Version(Application.version);
                    release = newer ? candidate : null;
                    envelope = newer ? signed : null;
                }
            }
            catch (Exception) { release = null; envelope = null; }
            finally
            {
                busy = false;
                nextCheck = Time.unscaledTime + 300f;
            }
        }

        /// <summary>The update entry on the workspace home, in the caller's style: the offer when a newer release is known, otherwise nothing.</summary>
        public void DrawWorkspaceEntry(Rect rect, GUIStyle style)
        {
            if (release == null) return;
            string caption = InstallationRequested
                ? "DOWNLOADING " + Mathf.RoundToInt(100f * Mathf.Clamp01((float)Interlocked.Read(ref received) / Math.Max(1L, release.Size))) + "%"
                : "UPDATE TO " + release.Version;
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && !busy && !InstallationRequested;
            if (GUI.Button(rect, caption, style)) _ = InstallAsync();
            GUI.enabled = enabled;
        }

        private async Task InstallAsync()
        {
            LicenseClient account = LicenseClient.Current;
            if (account == null || !account.HasAuthSession || string.IsNullOrEmpty(account.DeviceId))
            {
                ActionNotice = "Sign in to Lynx, then retry the update.";
                return;
            }
            busy = true;
            InstallationRequested = true;
            received = 0L;
            try
            {
                Release verified = UpdateCore.Verify(envelope, UpdateCore.Config(root), UpdateCore.State(root).HighestSequence, DateTime.UtcNow, true);
                string archive = Path.Combine(root, "update-cache", verified.DirectoryName + ".zip");
                ActionNotice = "Downloading Lynx " + verified.Version + "...";
                await UpdateCore.DownloadAuthenticatedAsync(http, verified, archive, account.AuthToken, account.DeviceId, n => Interlocked.Exchange(ref received, n), lifetime.Token);
                UpdateCore.WriteAtomic(Path.Combine(root, "update-cache", verified.DirectoryName + ".json"), envelope);
                string updater = Path.Combine(runtime, "Lynx.Updater.exe");
                if (!File.Exists(updater) || !File.Exists(Path.Combine(root, "Lynx.Start.exe")))
                    throw new FileNotFoundException("The update helper is missing. Reinstall the complete Lynx build.");
                Process.Start(new ProcessStartInfo(updater, "--install \"" + root.TrimEnd('\\') + "\" --release " + verified.DirectoryName)
                {
                    UseShellExecute = false,
                    WorkingDirectory = runtime
                });
                ActionNotice = "Restarting Lynx...";
                Application.Quit();
            }
            catch (Exception exception)
            {
                InstallationRequested = false;
                ActionNotice = "Update not installed: " + exception.Message;
            }
            finally { busy = false; }
        }
    }
}
