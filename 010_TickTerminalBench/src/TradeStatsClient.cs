/*
 * Queues closed-trade statistics as one JSON file per trade and uploads them in the background.
 * Enqueue screens each TradeRecord with SupportsV1Export, writes accepted ones atomically into a
 * folder named by the hash of the signed-in email, and sets unsupported ones aside locally. Update
 * starts Send every ten seconds while no send is running. Send posts up to twenty files, one
 * record per request, and deletes a file only after a valid acknowledgment. Rejected or unreadable
 * files move to a rejected folder, other failures leave files for a later pass, and the HttpClient
 * built in Awake accepts only one pinned certificate.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TradeStatsClient : MonoBehaviour
    {
        /// <summary>
        /// Every upload goes to this one endpoint on the telemetry server (LYNX_TELEMETRY_URL points
        /// it elsewhere); the certificate callback in Awake accepts only that host, and only the
        /// pinned certificate.
        /// </summary>
        public static readonly string Endpoint = TelemetryServer + "/api/trade-stats/v1/batches";
        /// <summary>The telemetry server both uploads go to: LYNX_TELEMETRY_URL when it is an https address (the pin needs
        /// TLS), else the address the code names.</summary>
        internal static string TelemetryServer => Environment.GetEnvironmentVariable("LYNX_TELEMETRY_URL")?.Trim() is string url && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? url.TrimEnd('/') : "https://203.0.113.10:4185";
        /// <summary>
        /// Compared with the lowercase hex SHA-256 of the certificate's full raw bytes, not its
        /// public key, so a renewed certificate is refused until this value changes, even one with
        /// the same key.
        /// </summary>
        public const string CertificateSHA256 = "e69a0dd2ac09c376b8edf043e016e29f9791c2f9b44e90cf7a3b0bc7e2394c29";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still refers to this instance, so a
        /// newer instance's registration survives the older one's destruction.
        /// </summary>
        public static TradeStatsClient Current { get; private set; }
        public string Status { get; private set; } = "Waiting";
        /// <summary>
        /// Cancelled in OnDestroy; Send passes its token to SendAsync and checks it between files,
        /// so teardown aborts the request in flight and ends the batch.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
        private System.Net.Http.HttpClient http;
        /// <summary>
        /// nextSend is an unscaled-time deadline and busy is true for the whole of a running Send;
        /// together they keep Update from starting sends that overlap.
        /// </summary>
        private float nextSend;
        private bool busy;
        /// <summary>
        /// root is the outbox folder under the user database path; installation is a saved random
        /// id sent in every envelope.
        /// </summary>
        private string root;
        private string installation;

        [Serializable]
        public sealed class Record {
            public string eventId;
            public int id;
            public string symbol;
            public string exchange;
            public bool isLong;
            public float entryPrice;
            public float exitPrice;
            public float marginUsd;
            public float notionalUsd;
            public int leverage;
            public float pnlUsd;
            public float pnlPercent;
            public float feeUsd;
            public string reason;
            public string openedAt;
            public string closedAt;
            public float entryVisualIndex;
            public float exitVisualIndex;
            public bool isReal;
            public float entryDumpRebound;
            public float entryScamRisk;
            public float entryDumpQualityV2;
            public float exitDumpRebound;
            public float exitScamRisk;
            public float exitDumpQualityV2;
            public float entryTiltRisk;
            public float exitTiltRisk;
        }

        /// <summary>
        /// Request body; Send always puts exactly one record in trades, and schemaVersion stays at
        /// 1.
        /// </summary>
        [Serializable] private sealed class Envelope { public int schemaVersion = 1; public string deviceId, installationId, appVersion, ownerSubject; public Record[] trades; }
        /// <summary>
        /// Reply body; Send requires status "accepted" and acknowledged equal to 1, matching the
        /// single record sent.
        /// </summary>
        [Serializable] private sealed class Ack { public string status; public int acknowledged; }

        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes with the dashes removed, always 64 characters;
        /// equal input gives equal output, which is how Enqueue and Send reach the same owner
        /// folder.
        /// </summary>
        public static string Hash(string value) {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The installation id is created once: if the setting is empty, a new GUID in "N" form (32
        /// hex digits, no hyphens) is generated and saved, and later runs reuse it.
        /// </summary>
        private void Awake() {
            Current = this;
            var store = UserDataStore.Instance;
            root = System.IO.Path.Combine(store.DatabasePath, "trade_stats_outbox");
            installation = store.GetSetting("trade_stats_installation_id", "");
            if (string.IsNullOrEmpty(installation)) { installation = Guid.NewGuid().ToString("N"); store.SetSetting("trade_stats_installation_id", installation); }
            // Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode in Send,
            // which throws, and the file stays queued.
            var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false };
            // A certificate is accepted only when the host is the endpoint's, the current UTC time
            // falls within its validity dates, and its fingerprint equals CertificateSHA256.
            string host = new Uri(Endpoint).Host;
            handler.ServerCertificateCustomValidationCallback = (request, cert, chain, errors) => {
                if (cert == null || request.RequestUri.Host != host ||
                    DateTime.UtcNow > cert.NotAfter.ToUniversalTime() ||
                    DateTime.UtcNow < cert.NotBefore.ToUniversalTime()) return false;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", "").ToLowerInvariant() == CertificateSHA256;
            };
            // Each request gives up after ten seconds; Send catches the resulting cancellation
            // like a shutdown, so a timeout does not add the 30-second backoff.
            http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        }

        /// <summary>
        /// A trade qualifies only if all of these hold: it has no contract scope or names an
        /// exchange, the exchange is empty or matches the one accepted name ignoring case, the fee
        /// is finite, and the symbol is 2 to 40 uppercase letters or digits. For example, "ETHUSDT"
        /// with no scope and a fee of 0.12 passes. A scoped trade with no exchange fails, as do a
        /// NaN fee and "eth-usdt"; a null symbol is tested as empty and fails.
        /// </summary>
        internal static bool SupportsV1Export(TradeStateSimulator.TradeRecord trade) {
            return (string.IsNullOrEmpty(trade.ContractScope) ||
                !string.IsNullOrEmpty(trade.ContractExchange)) &&
                (string.IsNullOrEmpty(trade.ContractExchange) ||
                    string.Equals(trade.ContractExchange, "BYBIT", StringComparison.OrdinalIgnoreCase)) &&
                !float.IsNaN(trade.FeeUsd) && !float.IsInfinity(trade.FeeUsd) &&
                System.Text.RegularExpressions.Regex.IsMatch(
                    trade.Symbol ?? "", "^[A-Z0-9]{2,40}$");
        }
        /// <summary>
        /// Never throws; every outcome is reported through Status.
        /// </summary>
        public void Enqueue(TradeStateSimulator.TradeRecord trade) {
            try {
                if (!SupportsV1Export(trade)) {
                    Status = "Statistics export pending: venue/symbol or fee is unsupported by v1.";
                    // Keep a deterministic pending artifact locally without sending it.
                    if (!string.IsNullOrEmpty(root)) {
                        // Unsupported trades go into pending-native beside the owner folders,
                        // without any owner; Send lists only .json files inside an owner folder,
                        // so these are never uploaded.
                        string pendingDirectory = System.IO.Path.Combine(root, "pending-native");
                        System.IO.Directory.CreateDirectory(pendingDirectory);
                        string pendingEventId = Convert(trade, installation).eventId;
                        string pendingPath = System.IO.Path.Combine(pendingDirectory, pendingEventId + ".pending.tsv");
                        // An existing pending file for the same event id is kept and not
                        // overwritten.
                        if (!System.IO.File.Exists(pendingPath))
                            System.IO.File.WriteAllText(pendingPath, UserDataStore.FormatTradeRecord(trade) + "\n");
                    }
                    return;
                }
                var client = LicenseClient.Current;
                // Without a signed-in email the trade is stored nowhere, so it will not be
                // uploaded later either.
                if (client == null || string.IsNullOrWhiteSpace(client.AuthEmail)) { Status = "No trade owner"; return; }
                // The email is trimmed and lowercased before hashing, so letter case and
                // surrounding spaces never split one owner across folders; Send builds its folder
                // the same way.
                string ownerPath = System.IO.Path.Combine(root, Hash(client.AuthEmail.Trim().ToLowerInvariant()));
                System.IO.Directory.CreateDirectory(ownerPath);
                var record = Convert(trade, installation);
                string path = System.IO.Path.Combine(ownerPath, record.eventId + ".json");
                // A file already queued under this event id is left as it is, so a repeated event
                // id is uploaded only once.
                if (System.IO.File.Exists(path)) return;
                var encoded = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(record));
                // Written to a .tmp file, flushed to disk and then renamed, so Send's "*.json"
                // listing never picks up a half-written record; a .tmp left by an earlier failure
                // is overwritten by FileMode.Create.
                using (var stream = new System.IO.FileStream(path + ".tmp", System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                    stream.Write(encoded, 0, encoded.Length);
                    stream.Flush(true);
                }
                System.IO.File.Move(path + ".tmp", path);
                Status = "Queued";
            } catch (Exception error) {
                // Only the exception type is logged, not the trade, and the trade is not retried.
                Status = "Queue error";
                Debug.LogWarning("Trade statistics queue: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Unscaled time keeps uploads running when the game clock is paused or scaled. Send is
        /// started without being awaited; it sets busy before its first await, so the next frame
        /// already sees it running.
        /// </summary>
        private void Update() { if (!busy && Time.unscaledTime >= nextSend) { nextSend = Time.unscaledTime + 10; Send(); } }

        private async System.Threading.Tasks.Task Send() {
            var auth = LicenseClient.Current;
            // Returns before setting busy, so a session that is not signed in or not validated
            // simply tries again in ten seconds.
            if (auth == null || !auth.IsValidated || !auth.HasAuthSession || string.IsNullOrWhiteSpace(auth.AuthEmail)) return;
            busy = true;
            try {
                // The token is read once; the loop stops if it changes, so no later file in the
                // batch is sent under the old token.
                string token = auth.AuthToken, device = auth.DeviceId;
                string directory = System.IO.Path.Combine(root, Hash(auth.AuthEmail.Trim().ToLowerInvariant()));
                if (!System.IO.Directory.Exists(directory)) return;
                // At most 20 files per pass, in whatever order the file system lists them; the
                // list is copied to an array first, so moving or deleting files inside the loop
                // cannot disturb the enumeration.
                foreach (var path in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.IO.Directory.EnumerateFiles(directory, "*.json"), 20))) {
                    if (auth.AuthToken != token || lifetime.IsCancellationRequested) break;
                    Record record;
                    // A file that cannot be read or parsed is set aside, and the batch continues
                    // with the next one.
                    try { record = JsonUtility.FromJson<Record>(System.IO.File.ReadAllText(path)); }
                    catch (Exception) { Quarantine(path); continue; }
                    // ownerSubject hashes the email with a fixed prefix, so it never equals the
                    // folder-name hash of the same email.
                    var envelope = new Envelope { deviceId = device, installationId = installation, appVersion = Application.version, ownerSubject = "usr_" + Hash("lynx-user:" + auth.AuthEmail.Trim().ToLowerInvariant()), trades = new[] { record } };
                    using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, Endpoint)) {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        request.Content = new System.Net.Http.StringContent(JsonUtility.ToJson(envelope), System.Text.Encoding.UTF8, "application/json");
                        using (var response = await http.SendAsync(request, lifetime.Token)) {
                            // 400 and 409 are treated as final for this record, so it is set aside
                            // and the next file is tried; any other non-success code throws on the
                            // next line and ends the batch.
                            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || response.StatusCode == System.Net.HttpStatusCode.Conflict) { Quarantine(path); continue; }
                            response.EnsureSuccessStatusCode();
                            var acknowledgment = JsonUtility.FromJson<Ack>(await response.Content.ReadAsStringAsync());
                            // A success status is not enough: any reply other than status
                            // "accepted" with acknowledged 1 throws, and the file is left for a
                            // later pass.
                            if (acknowledgment == null || acknowledgment.status != "accepted" || acknowledgment.acknowledged != 1) throw new System.IO.InvalidDataException("Invalid acknowledgment");
                        }
                    }
                    // The file is deleted only after a valid acknowledgment, so a crash before
                    // this line resends the same record, with the same eventId, on a later pass.
                    System.IO.File.Delete(path); Status = "Synced";
                }
            } catch (OperationCanceledException) { Status = "Retry pending"; }
            catch (Exception error) { Status = "Retry pending"; Debug.LogWarning("Trade statistics sync: " + error.GetType().Name); nextSend = Time.unscaledTime + 30; }
            finally { busy = false; }
        }

        /// <summary>
        /// Moves the file into a rejected subfolder with the current UTC tick count appended. The
        /// name then no longer ends in .json, so Send's non-recursive listing skips it, and
        /// repeated rejections of one event id do not collide.
        /// </summary>
        private void Quarantine(string path) {
            string rejectedDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), "rejected");
            System.IO.Directory.CreateDirectory(rejectedDirectory);
            System.IO.File.Move(path, System.IO.Path.Combine(rejectedDirectory, System.IO.Path.GetFileName(path) + "." + DateTime.UtcNow.Ticks));
            Status = "Rejected record retained";
            Debug.LogWarning("Trade statistics record retained for review");
        }

        /// <summary>
        /// Signals cancellation before disposing the client, so an upload in flight ends as a
        /// cancellation; Current is cleared only if no newer instance has taken it over.
        /// </summary>
        private void OnDestroy() { lifetime.Cancel(); http?.Dispose(); if (Current == this) Current = null; }
    }
}
