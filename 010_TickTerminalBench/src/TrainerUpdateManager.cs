/*
 * Checks a signed release channel for newer trainer builds and hands installation to a separate
 * updater process. Update runs CheckAsync every five minutes; it fetches and verifies the signed
 * envelope and keeps it only if both its sequence and its version are newer than what is
 * installed. InstallAsync then re-verifies that envelope, downloads the archive with the user's
 * terminal sign-in, and makes sure no other trainer instance from this installation is running.
 * Finally it starts the updater and quits. Busy and Installing keep the two from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lynx.TrainerUpdates;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class TrainerUpdateManager : MonoBehaviour
    {
        /// <summary>
        /// root is the installation folder and runtime the folder of the running build; they differ
        /// when builds live under a versions folder.
        /// </summary>
        private string root;
        private string runtime;
        private HttpClient http;
        private CancellationTokenSource lifetime;
        /// <summary>
        /// A successful check sets envelope and release together, and they are cleared together
        /// when nothing newer exists; InstallAsync needs both.
        /// </summary>
        private SignedRelease envelope;
        private Release release;
        /// <summary>
        /// Bytes downloaded so far, written by the download callback and read by Progress through
        /// Interlocked.
        /// </summary>
        private long received;
        private bool ready;
        private float nextCheck;

        public static TrainerUpdateManager Current { get; private set; }

        public bool Busy { get; private set; }

        public bool Installing { get; private set; }

        public string AvailableVersion
        {
            get { return release?.Version; }
        }

        public string Notes
        {
            get { return release?.Notes; }
        }

        public float Progress
        {
            get
            {
                if (release != null)
                {
                    return Mathf.Clamp01((float)Interlocked.Read(ref received) / (float)release.Size);
                }
                return 0f;
            }
        }

        public string Status { get; private set; } = "Check for Trainer updates using your Lynx Terminal account.";

        public static string ResolveRoot(string runtime)
        {
            // The trailing separator is removed so GetParent returns the real parent folder. For
            // <install>/versions/<build> the root is <install>; any other layout uses the build
            // folder itself.
            runtime = Path.GetFullPath(runtime).TrimEnd(Path.DirectorySeparatorChar);
            DirectoryInfo parent = Directory.GetParent(runtime);
            if (parent == null || parent.Name != "versions")
            {
                return runtime;
            }
            return parent.Parent.FullName;
        }

        private void Awake()
        {
            Current = this;
            // The build folder is the parent of the data folder; the first automatic check waits
            // five seconds.
            runtime = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            root = ResolveRoot(runtime);
            http = UpdateCore.CreateHttp();
            lifetime = new CancellationTokenSource();
            nextCheck = Time.unscaledTime + 5f;
        }

        private void OnDestroy()
        {
            if (Current == this)
            {
                Current = null;
            }
            // Cancelling lifetime aborts any check or download started with its token.
            lifetime?.Cancel();
            http?.Dispose();
        }

        private void Update()
        {
            if (Busy || Installing || Time.unscaledTime < nextCheck || !UpdateCore.HasConfig(root))
            {
                return;
            }
            // CheckAsync is started without awaiting. It sets Busy before its first await, so the
            // next frame does not start a second check.
            CheckAsync();
        }

        public void LibraryReady()
        {
            // Succeeds at most once and is ignored during the first three seconds. If
            // UpdateCore.Healthy throws, ready stays false, so a later call tries again.
            if (ready || Time.unscaledTime < 3f)
            {
                return;
            }
            try
            {
                UpdateCore.Healthy(root, runtime);
                ready = true;
            }
            catch (Exception)
            {
                Status = "Could not confirm startup. Check write access to the installation folder.";
            }
        }

        public async Task CheckAsync()
        {
            if (Busy || Installing)
            {
                return;
            }
            Busy = true;
            Status = "Checking for updates...";
            try
            {
                UpdateConfig config = UpdateCore.Config(root);
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    // The 20-second timeout is linked to lifetime, so destroying the manager also
                    // cancels the fetch.
                    timeout.CancelAfter(TimeSpan.FromSeconds(20d));
                    SignedRelease signed = await UpdateCore.FetchAsync(http, config, timeout.Token);
                    Release candidate = UpdateCore.Verify(signed, config, -1L, DateTime.UtcNow, false);
                    // The newest known sequence is the larger of the stored state and the running
                    // build's release.json. Example: state 12, release.json 14 and initial 10 give
                    // 14. A candidate with sequence 14 is then rejected, and 15 is accepted only
                    // if its version is also above Application.version.
                    long highest = UpdateCore.State(root).HighestSequence;
                    string current = Path.Combine(runtime, "release.json");
                    if (File.Exists(current))
                    {
                        highest = Math.Max(highest, UpdateCore.Read<Release>(current).Sequence);
                    }
                    // A version string that Version cannot parse throws and is reported as a
                    // failed check.
                    if (candidate.Sequence <= Math.Max(highest, config.InitialSequence) || new Version(candidate.Version) <= new Version(Application.version))
                    {
                        release = null;
                        envelope = null;
                        Status = "You have the latest available Trainer version.";
                        return;
                    }
                    release = candidate;
                    envelope = signed;
                    Status = "Trainer " + release.Version + " is available.";
                }
            }
            catch (FileNotFoundException)
            {
                // A FileNotFoundException anywhere in the check is reported as an unconfigured
                // channel rather than as a failure.
                Status = "Trainer update channel is not configured for this build.";
            }
            catch (Exception exception)
            {
                Status = "Update check failed: " + exception.Message;
            }
            finally
            {
                Busy = false;
                // Whatever the outcome, the next automatic check is five minutes away.
                nextCheck = Time.unscaledTime + 300f;
            }
        }

        public async Task InstallAsync()
        {
            if (Busy || Installing || release == null)
            {
                return;
            }
            Busy = true;
            received = 0L;
            try
            {
                // The token and device ID come from the terminal's settings folder in the user
                // profile. Missing or blank files stop the install with a sign-in message.
                string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "Lynx", "Lynx", "TickTerminalBench", "user_data", "settings");
                string tokenPath = Path.Combine(settings, "auth_token.txt");
                string devicePath = Path.Combine(settings, "device_id.txt");
                if (!File.Exists(tokenPath) || !File.Exists(devicePath))
                {
                    throw new InvalidOperationException("Sign in to Lynx Terminal on this computer, then retry the update.");
                }
                string token = File.ReadAllText(tokenPath).Trim();
                string device = File.ReadAllText(devicePath).Trim();
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(device))
                {
                    throw new InvalidOperationException("Sign in to Lynx Terminal on this computer, then retry the update.");
                }
                // The stored envelope is verified again, this time against the stored highest
                // sequence, before anything is downloaded.
                Release verified = UpdateCore.Verify(envelope, UpdateCore.Config(root), UpdateCore.State(root).HighestSequence, DateTime.UtcNow, true);
                string archive = Path.Combine(root, "update-cache", verified.DirectoryName + ".zip");
                Status = "Downloading with your Terminal account...";
                // The progress callback may run on another thread, hence the Interlocked exchange.
                await UpdateCore.DownloadAuthenticatedAsync(http, verified, archive, token, device, n => Interlocked.Exchange(ref received, n), lifetime.Token);
                // The verified envelope is saved beside the archive under the same directory name.
                UpdateCore.WriteAtomic(Path.Combine(root, "update-cache", verified.DirectoryName + ".json"), envelope);
                using (Process self = Process.GetCurrentProcess())
                {
                    // The prefix ends with a separator, so a sibling folder whose name starts the
                    // same way does not match. This check runs after the download has finished.
                    string prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (Process other in Process.GetProcessesByName("Lynx.Trainer"))
                    {
                        using (other)
                        {
                            if (other.Id != self.Id && !other.HasExited && other.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("Update downloaded. Close the other Trainer windows and episodes, then retry.");
                            }
                        }
                    }
                }
                string updater = Path.Combine(runtime, "Lynx.Trainer.Updater.exe");
                // The updater must be in the build folder and the start executable in the root.
                if (!File.Exists(updater) || !File.Exists(Path.Combine(root, "Lynx.Trainer.Start.exe")))
                {
                    throw new FileNotFoundException("Trainer update helper is missing. Reinstall the complete Trainer build.");
                }
                Process.Start(new ProcessStartInfo(updater, "--install \"" + root.TrimEnd('\\') + "\" --release " + verified.DirectoryName)
                {
                    UseShellExecute = false,
                    WorkingDirectory = runtime
                });
                // Installing is set only after the updater has been launched. It stays true while
                // quitting, so Update starts no further checks.
                Installing = true;
                Status = "Restarting Trainer...";
                Application.Quit();
            }
            catch (Exception exception)
            {
                Status = "Update not installed: " + exception.Message;
            }
            finally
            {
                Busy = false;
            }
        }
    }
}
