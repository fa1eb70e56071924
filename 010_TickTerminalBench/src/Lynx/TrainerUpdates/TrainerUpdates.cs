/*
 * Updates the trainer in a fixed sequence: Config loads the update settings, FetchAsync pulls a
 * size-capped signed envelope, Verify checks its RSA signature and the release fields,
 * DownloadAsync or DownloadAuthenticatedAsync stream the package to disk and check its SHA-256,
 * ExtractVerified unpacks it into a new versions directory, and Activate records it as current.
 * All install state lives in current.json under the root and is written through WriteAtomic.
 * Activate marks a release as pending health; a later Healthy call clears that flag, while
 * Rollback restores the previous directory. RuntimeDirectory turns that state into the folder to
 * run from, or the root when nothing is installed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.TrainerUpdates {
    /// <summary>
    /// Settings read from trainer-updates.json or its default copy. Modulus and Exponent are the
    /// base64 parts of the RSA public key that Verify uses, and InitialSequence sets a floor that a
    /// release must exceed to count as new.
    /// </summary>
    [DataContract]
    public sealed class UpdateConfig {
        [DataMember] public string Product;
        /// <summary>
        /// Verify accepts only trainer-stable or trainer-preview here, and the release channel must
        /// equal it exactly.
        /// </summary>
        [DataMember] public string Channel = "trainer-stable";
        [DataMember] public string ManifestUrl;
        [DataMember] public string Modulus;
        [DataMember] public string Exponent;
        [DataMember] public long InitialSequence;
    }

    /// <summary>
    /// Envelope fetched from ManifestUrl: Payload is base64 JSON of a Release, and Signature is the
    /// base64 RSA signature over those decoded bytes, not over the parsed object.
    /// </summary>
    [DataContract]
    public sealed class SignedRelease {
        [DataMember] public string Payload;
        [DataMember] public string Signature;
    }

    [DataContract]
    public sealed class Release {
        [DataMember] public string Product;
        [DataMember] public string Version;
        /// <summary>
        /// Verify and Activate compare this against InstallState.HighestSequence and refuse
        /// anything not strictly higher.
        /// </summary>
        [DataMember] public long Sequence;
        [DataMember] public string Channel;
        [DataMember] public string Url;
        [DataMember] public string Sha256;
        [DataMember] public long Size;
        /// <summary>
        /// Exact total of all entry lengths in the archive; ExtractVerified rejects both an overrun
        /// and a shortfall.
        /// </summary>
        [DataMember] public long UnpackedSize;
        /// <summary>
        /// Must parse to a UTC-kind timestamp, such as one ending in Z, since RoundtripKind gives
        /// values with an offset or no marker a non-UTC kind and Verify rejects them.
        /// </summary>
        [DataMember] public string ExpiresUtc;
        [DataMember] public string Notes;
        [DataMember] public int Protocol;
        [DataMember] public int DataSchema;
        /// <summary>
        /// Folder name under versions; for example, Sequence 42 and Version 1.4.0 give 42-1.4.0,
        /// which is the shape RuntimeDirectory's pattern accepts.
        /// </summary>
        public string DirectoryName { get { return Sequence.ToString(CultureInfo.InvariantCulture) + "-" + Version; } }
    }

    /// <summary>
    /// Contents of current.json. Current and Previous hold DirectoryName values, or null for the
    /// build in the root, and HighestSequence blocks activating any sequence that was already
    /// attempted.
    /// </summary>
    [DataContract]
    public sealed class InstallState {
        [DataMember] public string Current;
        [DataMember] public string Previous;
        [DataMember] public long HighestSequence;
        [DataMember] public bool PendingHealth;
        [DataMember] public int LaunchAttempts;
        [DataMember] public string LastError;
    }

    public static class UpdateCore {
        /// <summary>
        /// Hard ceilings applied no matter what a signed release declares.
        /// </summary>
        public const long MaxPackageSize = 4294967296L; // 4 GB
        public const long MaxUnpackedSize = 8589934592L; // 8 GB

        /// <summary>
        /// DataContractJsonSerializer writes only [DataMember] members, so Release.DirectoryName is
        /// never stored.
        /// </summary>
        public static byte[] Json<T>(T value) {
            using (MemoryStream stream = new MemoryStream()) {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }
        public static T Parse<T>(byte[] bytes) {
            using (MemoryStream stream = new MemoryStream(bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
        /// <summary>
        /// Has no existence check, so a missing file throws; State avoids this by checking first.
        /// </summary>
        public static T Read<T>(string path) { return Parse<T>(File.ReadAllBytes(path)); }

        /// <summary>
        /// Writes to a uniquely named temp file beside the target, flushes it, then swaps it in, so
        /// a crash leaves either the old JSON or the new one, never a half-written file.
        /// </summary>
        public static void WriteAtomic<T>(string path, T value) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The GUID suffix keeps concurrent writers from sharing a temp name, and CreateNew
            // fails instead of overwriting a file that already exists.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] bytes = Json(value);
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to the disk before the swap, not just out of
                    // the .NET buffer.
                    stream.Flush(true);
                }
                // File.Replace keeps the old contents as path.bak and needs an existing target, so
                // the first write uses Move instead.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// When current.json is absent this returns an empty state: no Current, HighestSequence 0,
        /// not pending.
        /// </summary>
        public static InstallState State(string root) {
            string path = Path.Combine(root, "current.json");
            return File.Exists(path) ? Read<InstallState>(path) : new InstallState();
        }

        /// <summary>
        /// An empty Current means the build in the root itself is active.
        /// </summary>
        public static string RuntimeDirectory(string root, InstallState state) {
            if (String.IsNullOrEmpty(state.Current)) return root;
            // Only names shaped like DirectoryName pass, e.g. 42-1.4.0 or 42-1.4.0.7. Digits,
            // single dots and one hyphen cannot form a separator or a .. segment, so the result
            // stays directly under versions.
            if (!Regex.IsMatch(state.Current, "^\\d+-\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?$")) throw new InvalidDataException("Invalid version directory");
            return Path.Combine(root, "versions", state.Current);
        }

        /// <summary>
        /// Either the user file or the bundled default is enough; Config prefers the user file when
        /// both exist.
        /// </summary>
        public static bool HasConfig(string root) { return File.Exists(Path.Combine(root, "trainer-updates.json")) || File.Exists(Path.Combine(root, "trainer-updates-default.json")); }
        public static UpdateConfig Config(string root) {
            string file = Path.Combine(root, "trainer-updates.json");
            return Read<UpdateConfig>(File.Exists(file) ? file : Path.Combine(root, "trainer-updates-default.json"));
        }

        /// <summary>
        /// Checks run in order: payload size, then signature, then fields, so nothing in the
        /// payload is parsed until the signature over its exact bytes has verified. Passing
        /// requireNew as false skips only the sequence test, so a release that is already installed
        /// can be verified again.
        /// </summary>
        public static Release Verify(SignedRelease envelope, UpdateConfig config, long highest, DateTime utcNow, bool requireNew = true) {
            byte[] payload = Convert.FromBase64String(envelope.Payload);
            // Caps the decoded payload at 64 KB before any RSA or JSON work.
            if (payload.Length > 64 * 1024) throw new InvalidDataException("Release description too large");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                // Keeps the imported public key out of the machine key store.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(config.Modulus), Exponent = Convert.FromBase64String(config.Exponent) });
                // Keys under 2048 bits are refused even when the signature would verify.
                // VerifyData hashes the payload with SHA-256 and checks a PKCS#1 v1.5 signature.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.Signature))) throw new InvalidDataException("Invalid release signature");
            }
            Release release = Parse<Release>(payload);
            DateTime expiry;
            // A release is new only if its sequence is above both the recorded highest and the
            // configured floor: with highest 40 and InitialSequence 45, sequence 45 fails and 46
            // passes. Version must be three or four dotted numbers, Sha256 must be 64 hex digits,
            // and the expiry must be strictly after utcNow.
            if (release.Product != "lynx-trainer" || config.Product != "lynx-trainer" || (config.Channel != "trainer-stable" && config.Channel != "trainer-preview") || release.Protocol != 1 || release.DataSchema != 1 || release.Channel != config.Channel || (requireNew && release.Sequence <= Math.Max(highest, config.InitialSequence)) ||
                release.Size <= 0 || release.Size > MaxPackageSize || release.UnpackedSize <= 0 || release.UnpackedSize > MaxUnpackedSize || !Regex.IsMatch(release.Version ?? "", "^\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?$") || !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                !DateTime.TryParse(release.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expiry) || expiry.Kind != DateTimeKind.Utc || expiry <= utcNow) throw new InvalidDataException("Incompatible, expired or non-newer release");
            // Called only for its check of the scheme and credentials; the returned Uri is
            // discarded, and a bad URL throws.
            Https(release.Url);
            return release;
        }
        /// <summary>
        /// Requires an absolute https URL with no user-info part; any other scheme, http included,
        /// throws.
        /// </summary>
        public static Uri Https(string url) {
            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != "https" || !String.IsNullOrEmpty(parsed.UserInfo)) throw new InvalidDataException("HTTPS update URL required");
            return parsed;
        }

        /// <summary>
        /// With redirects disabled, a 3xx reply reaches EnsureSuccessStatusCode and throws instead
        /// of being followed to another location.
        /// </summary>
        public static HttpClient CreateHttp() {
            HttpClientHandler httpHandler = new HttpClientHandler { AllowAutoRedirect = false };
            HttpClient http = new HttpClient(httpHandler); http.Timeout = TimeSpan.FromMinutes(30);
            return http;
        }
        /// <summary>
        /// Reads only the headers first, then streams the body in 8 KB chunks and stops once it
        /// would pass 128 KB, so an oversized body is never fully buffered. The result is
        /// unverified until it goes through Verify.
        /// </summary>
        public static async Task<SignedRelease> FetchAsync(HttpClient http, UpdateConfig config, CancellationToken token) {
            using (HttpResponseMessage response = await http.GetAsync(Https(config.ManifestUrl), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                    byte[] chunk = new byte[8192]; int read;
                    using (MemoryStream output = new MemoryStream()) {
                        while ((read = await input.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false)) > 0) {
                            if (output.Length + read > 128 * 1024) throw new InvalidDataException("Manifest too large");
                            output.Write(chunk, 0, read);
                        }
                        return Parse<SignedRelease>(output.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Returns the lowercase hex of the file's SHA-256, the same form as the Sha256 field;
        /// callers still compare without regard to case.
        /// </summary>
        public static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Demands the requested bytes plus a 512 MB reserve on the drive that holds path; for
        /// example, a 1 GB request needs 1.5 GB free. A negative request is rejected, and checked
        /// turns an overflowing sum into OverflowException.
        /// </summary>
        public static void RequireFreeSpace(string path, long additionalBytes) {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            if (additionalBytes < 0 || drive.AvailableFreeSpace < checked(additionalBytes + 512L * 1024 * 1024)) throw new IOException("Not enough free disk space for the update and working reserve.");
        }
        /// <summary>
        /// Sends no credentials; the URL only has to pass Https.
        /// </summary>
        public static Task DownloadAsync(HttpClient http, Release release, string destination, Action<long> progress, CancellationToken token) { return DownloadPackageAsync(http, release, destination, progress, token, null, null); }
        /// <summary>
        /// Sends the token and device id only to one host on port 443 (or LYNX_UPDATE_HOST), with no query or
        /// fragment and a path such as /lynx/trainer/stable/Lynx-Trainer-42-1.4.0.zip, so the
        /// credentials never go to a URL this check does not pin.
        /// </summary>
        public static Task DownloadAuthenticatedAsync(HttpClient http, Release release, string destination, string authToken, string deviceId, Action<long> progress, CancellationToken token) {
            Uri url = Https(release.Url);
            string updateHost = Environment.GetEnvironmentVariable("LYNX_UPDATE_HOST");
            if (url.Host + ":" + url.Port != (String.IsNullOrWhiteSpace(updateHost) ? "203.0.113.10:443" : updateHost) || url.Query.Length != 0 || url.Fragment.Length != 0 || !Regex.IsMatch(url.AbsolutePath, "^/lynx/trainer/(stable|preview)/Lynx-Trainer-[0-9]+-[0-9]+\\.[0-9]+\\.[0-9]+(?:\\.[0-9]+)?\\.zip$"))
                throw new InvalidDataException("Untrusted authenticated update URL");
            if (String.IsNullOrWhiteSpace(authToken) || String.IsNullOrWhiteSpace(deviceId)) throw new InvalidOperationException("Sign in with your verified email before downloading updates.");
            // The length limit and the CR/LF ban stop either value from breaking a header or
            // adding header lines.
            if (authToken.Length > 256 || deviceId.Length > 256 || authToken.IndexOfAny(new char[] { '\r', '\n' }) >= 0 || deviceId.IndexOfAny(new char[] { '\r', '\n' }) >= 0) throw new InvalidDataException("Invalid update session");
            return DownloadPackageAsync(http, release, destination, progress, token, authToken, deviceId);
        }
        /// <summary>
        /// Streams the body to destination.partial and moves it into place only after the size and
        /// SHA-256 match, so destination never holds an unverified package. The finally removes the
        /// partial file after any failure or cancellation.
        /// </summary>
        static async Task DownloadPackageAsync(HttpClient http, Release release, string destination, Action<long> progress, CancellationToken token, string authToken, string deviceId) {
            string partial = destination + ".partial";
            // Checks for room for the package plus its unpacked size before anything is written.
            RequireFreeSpace(destination, checked(release.Size + release.UnpackedSize));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            try {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Https(release.Url))) {
                    if (authToken != null) { request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken); request.Headers.Add("X-Device-ID", deviceId); }
                    using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                        // 401 and 403 get a message asking the user to sign in again; other
                        // failures fall through to EnsureSuccessStatusCode.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden) throw new InvalidOperationException("Update access denied. Sign in with your email again and retry.");
                        response.EnsureSuccessStatusCode();
                        // A declared Content-Length must equal the signed size; when it is absent,
                        // the running total in the loop enforces the size instead.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size) throw new InvalidDataException("Package size mismatch");
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true)) {
                            byte[] chunk = new byte[64 * 1024]; long total = 0; int read;
                            while ((read = await input.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false)) > 0) {
                                total += read;
                                // Stops as soon as the data passes the signed size, instead of
                                // after the whole body is on disk.
                                if (total > release.Size) throw new InvalidDataException("Package exceeds signed size");
                                await output.WriteAsync(chunk, 0, read, token).ConfigureAwait(false);
                                if (progress != null) progress(total);
                                // Keep peak workstation disk/CPU load deliberately slow for 4 GB updates.
                                await Task.Delay(10, token).ConfigureAwait(false);
                            }
                            // Catches a body that ends early; for example, 999 of 1000 signed
                            // bytes fails here, before hashing.
                            if (total != release.Size) throw new InvalidDataException("Incomplete package");
                        }
                    }
                }
                // A cancellation that arrives after the last read still aborts before the package
                // is hashed and moved into place.
                token.ThrowIfCancellationRequested();
                if (!String.Equals(Hash(partial), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package checksum mismatch");
                // File.Move cannot overwrite, so an older file at destination is deleted first.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(partial, destination);
            } finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        /// <summary>
        /// Hashes the archive again before opening it, so a file changed after download is refused,
        /// and requires a target that does not exist yet, so files from two extractions never mix.
        /// Each entry is checked for path, link and size problems before it is written. The result
        /// must contain the Unity player files and a release.json that names the same release.
        /// </summary>
        public static void ExtractVerified(string archive, string target, Release release) {
            if (new FileInfo(archive).Length != release.Size || !String.Equals(Hash(archive), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package checksum mismatch");
            if (Directory.Exists(target)) throw new IOException("Install directory already exists");
            Directory.CreateDirectory(target);
            // The trailing separator makes the prefix test exact, so a sibling folder such as
            // 42-1.4.0x is not taken to be inside 42-1.4.0.
            string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Case-insensitive set of resolved destinations, so two entries that differ only in
            // case count as duplicates.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                if (zip.Entries.Count > 100000) throw new InvalidDataException("Too many archive entries");
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    string name = entry.FullName.Replace('\\', '/');
                    // Backslashes are already turned into /, so rooted names and names with a
                    // drive or stream colon are caught here.
                    if (String.IsNullOrEmpty(name) || name.StartsWith("/") || name.Contains(":")) throw new InvalidDataException("Unsafe archive path");
                    foreach (string segment in name.TrimEnd('/').Split('/')) {
                        // Each segment must be a plain name: not . or .., no trailing dot or
                        // space, no invalid file-name characters, and no reserved device name such
                        // as CON or COM1.txt.
                        if (String.IsNullOrEmpty(segment) || segment == "." || segment == ".." || segment.EndsWith(".") || segment.EndsWith(" ") || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(segment, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe archive path");
                    }
                    // The upper 16 bits of ExternalAttributes carry Unix mode bits, where type
                    // 0xA000 is a symbolic link; 0x400 is the Windows reparse-point attribute.
                    int mode = (entry.ExternalAttributes >> 16) & 0xF000;
                    if (mode == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Archive links forbidden");
                    string destination = Path.GetFullPath(Path.Combine(target, name.Replace('/', Path.DirectorySeparatorChar)));
                    // The resolved path must stay under root, and a false result from HashSet.Add
                    // means a repeated entry.
                    if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !paths.Add(destination)) throw new InvalidDataException("Duplicate or escaping archive path");
                    // Sums the declared lengths before writing, so the limit trips before an
                    // oversized entry reaches disk; checked guards the sum against overflow.
                    total = checked(total + entry.Length);
                    if (total > release.UnpackedSize || total > MaxUnpackedSize) throw new InvalidDataException("Archive exceeds signed size");
                    // Names ending in / are directories with no bytes; they are created and then
                    // skipped.
                    if (name.EndsWith("/")) { Directory.CreateDirectory(destination); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream source = entry.Open())
                    using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write)) {
                        byte[] buffer = new byte[64 * 1024]; long written = 0; int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                            written += read;
                            // Limits the bytes actually written by the declared length, so an
                            // entry whose header understates its data cannot write more than it
                            // declared.
                            if (written > entry.Length) throw new InvalidDataException("Expanded entry exceeds declared size");
                            output.Write(buffer, 0, read);
                        }
                        if (written != entry.Length) throw new InvalidDataException("Incomplete archive entry");
                    }
                }
            }
            // The total must equal the signed value exactly, so an archive with entries missing
            // also fails.
            if (total != release.UnpackedSize) throw new InvalidDataException("Unpacked size mismatch");
            foreach (string required in new[] { "Lynx.Trainer.exe", "UnityPlayer.dll", "Lynx.Trainer.Start.exe", "Lynx.Trainer.Updater.exe", "Lynx.Trainer_Data/globalgamemanagers" })
                if (!File.Exists(Path.Combine(target, required))) throw new InvalidDataException("Incomplete Unity release: " + required);
            // The release.json inside the package must match the signed release on product,
            // sequence, channel and version.
            Release installed = Read<Release>(Path.Combine(target, "release.json"));
            if (installed.Product != "lynx-trainer" || installed.Sequence != release.Sequence || installed.Channel != release.Channel || installed.Version != release.Version) throw new InvalidDataException("Version mismatch");
        }

        /// <summary>
        /// Refuses any sequence not above HighestSequence, so a release that was tried and rolled
        /// back is never activated again. The old Current becomes Previous for Rollback, and
        /// PendingHealth stays true until Healthy runs from the new directory.
        /// </summary>
        public static void Activate(string root, Release release) {
            InstallState state = State(root);
            if (release.Sequence <= state.HighestSequence) throw new InvalidDataException("Release already attempted");
            state.Previous = state.Current; state.Current = release.DirectoryName; state.HighestSequence = release.Sequence; state.PendingHealth = true; state.LaunchAttempts = 0; state.LastError = null;
            WriteAtomic(Path.Combine(root, "current.json"), state);
        }
        /// <summary>
        /// Does nothing once the version is healthy, so a late call cannot undo a confirmed
        /// release. HighestSequence is kept, and if Previous was null, Current becomes null and the
        /// root build is active again.
        /// </summary>
        public static void Rollback(string root, string reason) {
            InstallState state = State(root);
            if (!state.PendingHealth) return;
            state.Current = state.Previous; state.Previous = null; state.PendingHealth = false; state.LaunchAttempts = 0; state.LastError = reason;
            WriteAtomic(Path.Combine(root, "current.json"), state);
        }
        /// <summary>
        /// Clears the pending flag only when the caller's directory is the one the state points to,
        /// comparing full paths without regard to case, so an older build that is still running
        /// cannot confirm a new one.
        /// </summary>
        public static void Healthy(string root, string runtimeDirectory) {
            InstallState state = State(root);
            if (!state.PendingHealth || !String.Equals(Path.GetFullPath(RuntimeDirectory(root, state)), Path.GetFullPath(runtimeDirectory), StringComparison.OrdinalIgnoreCase)) return;
            state.PendingHealth = false; state.LastError = null;
            WriteAtomic(Path.Combine(root, "current.json"), state);
        }
    }
}
