/*
 * Turns per-frame measurements into one-minute quality reports, stores them as JSON files in a
 * per-user outbox folder, and uploads them in the background. Frame is called every frame with
 * counters from outside; after 60 seconds Seal finalizes the window, converts cumulative counters
 * to deltas and takes the order histograms. Seal writes the file off the main thread only when a
 * signed-in user exists. Update starts Send every 15 seconds, which posts up to four files for the
 * current user, deletes each one the server acknowledges and renames refused ones. A failed pass
 * delays the next try to 60 seconds, and OnDestroy seals a last window and cancels requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Updates;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class QualityTelemetryClient : MonoBehaviour
    {
        public static readonly string Endpoint = TradeStatsClient.TelemetryServer + "/api/quality/v1/windows";
        /// <summary>
        /// Upload body: the stored window plus device and installation identity; appVersion is
        /// taken from the stored window, so a report keeps the version that produced it.
        /// </summary>
        [Serializable] private sealed class Envelope { public string deviceId; public string installationId; public string appVersion; public string ownerSubject; public QualityMetrics.Window window; public int schemaVersion = 1; }
        /// <summary>
        /// Server reply; Send treats anything other than status "accepted" with acknowledged 1 as a
        /// failure.
        /// </summary>
        [Serializable] private sealed class Ack { public string status; public int acknowledged; }
        public static QualityTelemetryClient Current { get; private set; }
        public string Status { get; private set; } = "Waiting for telemetry";
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private HttpClient http; private string root; private string installation; private string version; private string cpu; private string gpu; private string session;
        private int ram; private int sequence; private int pendingWrites; private long dropped; private long previousWriterDropped; private long previousWriterErrors; private long previousLocalDropped;
        private bool busy; private float nextSend; private double began; private double continuous; private bool lastActive; private readonly Queue<double> freezes = new Queue<double>();
        private readonly Queue<Tuple<double, double>> rates = new Queue<Tuple<double, double>>(); private int rateSecond = -1; private double rollingRate;
        private QualityMetrics.Window window;
        private void Awake()
        {
            // Editor runs, the benchmark flag and a stored setting of "0" leave the component
            // disabled with Current unset and QualityMetrics off, so nothing is collected.
            if (Application.isEditor || Environment.GetCommandLineArgs().Any(x => x == "--lynx-pipeline-benchmark")) { enabled = false; return; }
            var store = UserDataStore.Instance;
            if (store.GetSetting("quality_telemetry_enabled", "") == "0") { enabled = false; return; }
            Current = this; QualityMetrics.Enabled = true;
            root = Path.Combine(store.DatabasePath, "quality_outbox"); installation = store.GetSetting("trade_stats_installation_id", "");
            // The installation id is created once and stored, so it stays the same across runs.
            if (string.IsNullOrEmpty(installation)) { installation = Guid.NewGuid().ToString("N"); store.SetSetting("trade_stats_installation_id", installation); }
            version = Application.version; cpu = SystemInfo.processorType; gpu = SystemInfo.graphicsDeviceName; ram = SystemInfo.systemMemorySize;
            // release.json beside the data folder overrides the version; any read failure keeps
            // Application.version and changes only Status.
            try { var releasePath = Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..")), "release.json"); if (File.Exists(releasePath)) version = UpdateCore.Read<Release>(releasePath).Version; } catch { Status = "Release metadata unavailable"; }
            session = TelemetrySessionManager.SessionId;
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            // Redirects are off, and the server certificate is accepted only for the endpoint's
            // host, within its validity period, and when the SHA-256 of its raw bytes equals the
            // built-in fingerprint.
            string host = new Uri(Endpoint).Host;
            handler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => {
                if (cert == null || request.RequestUri.Host != host || DateTime.UtcNow > cert.NotAfter.ToUniversalTime() || DateTime.UtcNow < cert.NotBefore.ToUniversalTime()) return false;
                using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", "").ToLowerInvariant() == "e69a0dd2ac09c376b8edf043e016e29f9791c2f9b44e90cf7a3b0bc7e2394c29";
            };
            // Reset must run here, because Frame returns early while window is null.
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) }; Reset(Time.realtimeSinceStartupAsDouble);
        }
        private void Reset(double now)
        {
            // Each window gets a fresh event id, which later becomes its file name, and the next
            // sequence number.
            began = now; window = new QualityMetrics.Window { sessionId = session, eventId = Guid.NewGuid().ToString("N"), sequence = ++sequence, appVersion = version,
                startedUtc = DateTime.UtcNow.ToString("O"), cpu = cpu, gpu = gpu, ramMb = ram, width = Screen.width, height = Screen.height };
        }
        public void Frame(double ms, bool active, double rate, int pending, int history, long localDropped)
        {
            if (window == null) return;
            var now = Time.realtimeSinceStartupAsDouble;
            // Frames in the first 30 seconds after startup, or during training, are treated as
            // inactive.
            active = active && now >= 30.0 && !TrainingSession.Enabled;
            // A frame is measured only when both it and the previous frame were active, so the
            // first active frame after a pause is excluded. Any other frame counts as excluded and
            // resets all rolling state.
            if (active && lastActive)
            {
                // The rate is sampled at most once per whole second, and rollingRate is the
                // highest sample of the last 300 seconds: samples 40 at t=100 and 25 at t=350 give
                // 40 until t passes 400.
                if ((int)now != rateSecond)
                {
                    rateSecond = (int)now; rates.Enqueue(Tuple.Create(now, rate));
                    while (rates.Count != 0 && rates.Peek().Item1 < now - 300.0) rates.Dequeue();
                    rollingRate = 0.0; foreach (var sample in rates) rollingRate = Math.Max(rollingRate, sample.Item2);
                }
                window.frames.Add(ms, 1.0); window.activeSeconds += ms / 1000.0; continuous += ms / 1000.0; window.rateMax = Math.Max(window.rateMax, Math.Max(rate, rollingRate));
                // A 300 ms frame counts toward both freeze totals, but only frames over 100 ms
                // enter the rolling queue.
                if (ms > 100.0) { freezes.Enqueue(now); window.freezes100++; } if (ms > 250.0) window.freezes250++;
                while (freezes.Count != 0 && freezes.Peek() < now - 300.0) freezes.Dequeue(); window.rollingFreezes300Max = Math.Max(window.rollingFreezes300Max, freezes.Count);
            }
            else { window.excludedFrames++; continuous = 0.0; freezes.Clear(); rates.Clear(); rollingRate = 0.0; rateSecond = -1; }
            lastActive = active;
            // Overwritten every frame, so the sealed window reports the current streak, not its
            // longest.
            window.continuousActiveSeconds = continuous;
            // localDropped is a running total from the caller; Seal turns it into the change since
            // the previous window.
            window.queueMax = Math.Max(window.queueMax, pending); window.historyQueueMax = Math.Max(window.historyQueueMax, history); window.localDropped = localDropped;
            // Sealing happens inside Frame, so a window closes only while frames keep arriving.
            if (now - began >= 60.0) Seal(now);
        }
        private void Seal(double now)
        {
            if (window == null) return;
            window.seconds = now - began; window.endedUtc = DateTime.UtcNow.ToString("O");
            var writer = TelemetryAsyncWriter.Snapshot();
            // Writer and local counters are cumulative, so subtracting the previous snapshot gives
            // this window's share: 12 then 15 drops yields 3. Math.Max stops a counter reset from
            // giving a negative.
            window.writerDropped = Math.Max(0, writer.Dropped - previousWriterDropped); previousWriterDropped = writer.Dropped;
            window.writerErrors = Math.Max(0, writer.Errors - previousWriterErrors); previousWriterErrors = writer.Errors;
            var local = window.localDropped; window.localDropped = Math.Max(0, local - previousLocalDropped); previousLocalDropped = local;
            // Exchange reads and zeroes the upload drops atomically, because background writes
            // increment that counter concurrently.
            window.uploadDropped = Interlocked.Exchange(ref dropped, 0);
            QualityMetrics.TakeOrders(window);
            var auth = LicenseClient.Current;
            // Without a validated signed-in user the window is discarded, though it is still reset
            // below.
            if (auth != null && auth.IsValidated && auth.HasAuthSession && !string.IsNullOrWhiteSpace(auth.AuthEmail))
            {
                // The folder name hashes the trimmed, lower-cased email, so differences in case or
                // spacing map to the same outbox.
                window.ownerSubject = "usr_" + TradeStatsClient.Hash("lynx-user:" + auth.AuthEmail.Trim().ToLowerInvariant());
                var directory = Path.Combine(root, window.ownerSubject); var json = JsonUtility.ToJson(window); var eventId = window.eventId;
                // At most two writes run at once; a third is counted as dropped instead of queued.
                if (Interlocked.Increment(ref pendingWrites) <= 2) Task.Run(() =>
                {
                    try
                    {
                        Directory.CreateDirectory(directory);
                        // The folder holds at most 1440 files, and the "*.json*" pattern also
                        // counts .tmp and .rejected leftovers; beyond that the window is dropped.
                        if (Directory.GetFiles(directory, "*.json*").Length >= 1440) { Interlocked.Increment(ref dropped); return; }
                        var target = Path.Combine(directory, eventId + ".json");
                        var bytes = Encoding.UTF8.GetBytes(json);
                        // The file is written under a .tmp name with CreateNew and flushed to disk
                        // before the rename, so Send, which lists only "*.json", never reads a
                        // half-written report.
                        using (var stream = new FileStream(target + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                        File.Move(target + ".tmp", target);
                    }
                    catch { Interlocked.Increment(ref dropped); }
                    finally { Interlocked.Decrement(ref pendingWrites); }
                }); else { Interlocked.Decrement(ref pendingWrites); Interlocked.Increment(ref dropped); }
            }
            // Runs whether or not the window was saved, starting the next minute.
            Reset(now);
        }
        /// <summary>
        /// busy prevents overlapping sends; nextSend is set before Send starts, and Send's failure
        /// handler can push it further out.
        /// </summary>
        private void Update() { if (!busy && Time.unscaledTime >= nextSend) { nextSend = Time.unscaledTime + 15f; _ = Send(); } }
        private async Task Send()
        {
            var auth = LicenseClient.Current;
            // Uploads cover only the currently signed-in user; other users' folders wait until
            // those users sign in.
            if (auth == null || !auth.IsValidated || !auth.HasAuthSession || string.IsNullOrWhiteSpace(auth.AuthEmail)) return;
            var token = auth.AuthToken; var device = auth.DeviceId;
            var subject = "usr_" + TradeStatsClient.Hash("lynx-user:" + auth.AuthEmail.Trim().ToLowerInvariant());
            var directory = Path.Combine(root, subject);
            busy = true;
            try
            {
                // Files are sorted by path and at most four are taken per pass; names are random
                // event ids, so this is not time order.
                var files = await Task.Run(() => Directory.Exists(directory) ? Directory.GetFiles(directory, "*.json").OrderBy(x => x).Take(4).ToArray() : Array.Empty<string>());
                for (var n = 0; n < files.Length; n++)
                {
                    // Stops when the token has changed or shutdown has begun, so no report goes
                    // out under a different token.
                    var path = files[n]; if (auth.AuthToken != token || lifetime.IsCancellationRequested) break;
                    var json = await Task.Run(() => File.ReadAllText(path)); QualityMetrics.Window w;
                    // Files that fail to parse, carry another contract string or belong to another
                    // subject are renamed to .rejected, which the "*.json" listing skips.
                    try { w = JsonUtility.FromJson<QualityMetrics.Window>(json); if (w == null || w.contract != QualityMetrics.Contract || w.ownerSubject != subject) throw new InvalidDataException(); }
                    catch { await Task.Run(() => File.Move(path, path + ".rejected")); Status = "Invalid quality report retained"; continue; }
                    var envelope = new Envelope { deviceId = device, installationId = installation, appVersion = w.appVersion, ownerSubject = subject, window = w };
                    using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    request.Content = new StringContent(JsonUtility.ToJson(envelope), Encoding.UTF8, "application/json");
                    // Cancelling lifetime aborts the request, and the resulting exception lands in
                    // the catch below.
                    using var response = await http.SendAsync(request, lifetime.Token);
                    // 400 and 409 mean the server refused this report, so it is set aside and the
                    // loop continues; other non-success codes throw and end the pass.
                    if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Conflict) { await Task.Run(() => File.Move(path, path + ".rejected")); Status = "Rejected quality report retained"; continue; }
                    response.EnsureSuccessStatusCode(); var ack = JsonUtility.FromJson<Ack>(await response.Content.ReadAsStringAsync());
                    if (ack == null || ack.status != "accepted" || ack.acknowledged != 1) throw new InvalidDataException();
                    // The file is deleted only after a well-formed acceptance, so any earlier
                    // failure leaves it to be retried.
                    await Task.Run(() => File.Delete(path)); Status = "Quality telemetry synced";
                }
            }
            catch (Exception) { Status = "Quality telemetry retry pending"; nextSend = Time.unscaledTime + 60f; }
            finally { busy = false; }
        }
        private void OnDestroy()
        {
            // Only the registered instance seals and shuts down, and a window shorter than one
            // second is not sealed.
            if (Current != this) return; if (Time.realtimeSinceStartupAsDouble - began > 1.0) Seal(Time.realtimeSinceStartupAsDouble);
            // Turning QualityMetrics off stops order recording after shutdown.
            lifetime.Cancel(); http?.Dispose(); Current = null; QualityMetrics.Enabled = false;
        }
    }
}
