/*
 * Drives a self-update from configuration to a confirmed install. Config picks the settings file,
 * FetchAsync reads the signed release envelope with a size cap, and Verify checks its RSA
 * signature and fields against the config and the highest sequence seen. DownloadAsync or
 * DownloadAuthenticatedAsync then stream the package to disk with size and SHA-256 checks, and
 * ExtractVerified unpacks it into a new version directory. Activate, Rollback and Healthy share
 * one state file, current.json, under the install root. Activate marks the new version pending,
 * and Healthy or Rollback then settles it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.TrainerUpdates
{
    /// <summary>
    /// Every method is static and stateless; the only shared state is the files under the root
    /// directory passed in.
    /// </summary>
    public static class UpdateCore
    {
        /// <summary>
        /// Upper bounds on signed sizes, checked both in Verify and again while unpacking.
        /// </summary>
        public const long MaxPackageSize = 4L * 1024 * 1024 * 1024;
        public const long MaxUnpackedSize = 8L * 1024 * 1024 * 1024;
        /// <summary>
        /// Serializes with DataContractJsonSerializer into a memory buffer and returns the whole
        /// buffer as a byte array.
        /// </summary>
        public static byte[] Json<T>(T value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value); return ms.ToArray();
            }
        }
        /// <summary>
        /// Casts the deserialized object to T, so a payload that parses to another type fails here
        /// rather than later.
        /// </summary>
        public static T Parse<T>(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
        public static T Read<T>(string path) { return Parse<T>(File.ReadAllBytes(path)); }
        /// <summary>
        /// Writes the JSON to a uniquely named temporary file beside the target, flushes it to
        /// disk, then swaps it in, so readers see either the old or the new file, never a
        /// half-written one.
        /// </summary>
        public static void WriteAtomic<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The random suffix keeps concurrent writers from colliding, and CreateNew fails
            // rather than overwriting if the name already exists.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] b = Json(value); fs.Write(b, 0, b.Length); fs.Flush(true);
                }
                // File.Replace keeps the previous content as path.bak. After a successful Replace
                // or Move the temporary file is gone, so the finally block only cleans up after a
                // failure.
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// A missing state file means nothing has been installed through the updater yet, so a
        /// default InstallState is returned.
        /// </summary>
        public static InstallState State(string root)
        {
            string path = Path.Combine(root, "current.json"); if (!File.Exists(path)) return new InstallState();
            return Read<InstallState>(path);
        }
        /// <summary>
        /// With no current version the application runs from the root itself; otherwise the name
        /// must look like "12-1.4.0" (sequence, dash, version) before it is combined into a path.
        /// </summary>
        public static string RuntimeDirectory(string root, InstallState state)
        {
            if (string.IsNullOrEmpty(state.Current)) return root;
            // The pattern allows only digits, dots and one dash, so a tampered state file cannot
            // point outside the versions folder.
            if (!Regex.IsMatch(state.Current, @"^\d+-\d+\.\d+\.\d+(?:\.\d+)?$")) throw new InvalidDataException("Invalid version directory");
            return Path.Combine(root, "versions", state.Current);
        }
        public static bool HasConfig(string root) { return File.Exists(Path.Combine(root, "trainer-updates.json")) || File.Exists(Path.Combine(root, "trainer-updates-default.json")); }
        /// <summary>
        /// A user file takes precedence; if it is absent the default file is read, and a missing
        /// default then throws from File.ReadAllBytes.
        /// </summary>
        public static UpdateConfig Config(string root)
        {
            string user = Path.Combine(root, "trainer-updates.json");
            return Read<UpdateConfig>(File.Exists(user) ? user : Path.Combine(root, "trainer-updates-default.json"));
        }
        /// <summary>
        /// Checks the payload size first, then the signature, and only then parses JSON, so
        /// unsigned input never reaches the deserializer.
        /// </summary>
        public static Release Verify(SignedRelease envelope, UpdateConfig config, long highest, DateTime utcNow, bool requireNew = true)
        {
            byte[] payload = Convert.FromBase64String(envelope.Payload);
            if (payload.Length > 65536) throw new InvalidDataException("Release description too large");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // The key comes from config as base64 modulus and exponent, and PersistKeyInCsp =
                // false keeps it out of the machine key store.
                rsa.PersistKeyInCsp = false; rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(config.Modulus), Exponent = Convert.FromBase64String(config.Exponent) });
                // Keys under 2048 bits are rejected even if the signature matches.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.Signature))) throw new InvalidDataException("Invalid release signature");
            }
            Release release = Parse<Release>(payload);
            // Sequence example: with highest 7 and InitialSequence 10 the release needs sequence
            // 11 or more; requireNew false skips only this comparison. The expiry must parse as a
            // UTC timestamp, for example one ending in Z, and lie strictly after utcNow.
            DateTime expires; if (release.Product != "lynx-trainer" || config.Product != "lynx-trainer" || (config.Channel != "trainer-stable" && config.Channel != "trainer-preview") || release.Protocol != 1 || release.DataSchema != 1 || release.Channel != config.Channel || (requireNew && release.Sequence <= Math.Max(highest, config.InitialSequence)) || release.Size <= 0 || release.Size > MaxPackageSize || release.UnpackedSize <= 0 || release.UnpackedSize > MaxUnpackedSize || !Regex.IsMatch(release.Version ?? "", @"^\d+\.\d+\.\d+(?:\.\d+)?$") || !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$") || !DateTime.TryParse(release.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) || expires.Kind != DateTimeKind.Utc || expires <= utcNow) throw new InvalidDataException("Incompatible, expired or non-newer release");
            // The download URL is validated here too, so a verified release always carries an
            // HTTPS address.
            Https(release.Url); return release;
        }
        /// <summary>
        /// Requires an absolute https URI with no user-name or password part; the parsed Uri is
        /// returned for callers that need it.
        /// </summary>
        public static Uri Https(string url) { Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidDataException("HTTPS update URL required"); return uri; }
        public static HttpClient CreateHttp()
        {
            // Redirects are turned off, so a response may only come from the URL that was
            // validated.
            HttpClientHandler h = new HttpClientHandler(); h.AllowAutoRedirect = false;
            return new HttpClient(h) { Timeout = TimeSpan.FromMinutes(30) };
        }
        /// <summary>
        /// Reads only headers first, then streams the body in 8 KB chunks so an oversized manifest
        /// is stopped before it is fully buffered.
        /// </summary>
        public static async Task<SignedRelease> FetchAsync(HttpClient http, UpdateConfig config, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.GetAsync(Https(config.ManifestUrl), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream body = new MemoryStream())
                {
                    byte[] buffer = new byte[8192]; int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        // The 131072-byte cap is checked before each write; Verify separately caps
                        // the decoded payload at 65536 bytes.
                        if (body.Length + read > 131072) throw new InvalidDataException("Manifest too large");
                        body.Write(buffer, 0, read);
                    }
                    return Parse<SignedRelease>(body.ToArray());
                }
            }
        }
        /// <summary>
        /// Produces lowercase hex without separators: bytes AB 01 become "AB-01" from BitConverter,
        /// then "ab01".
        /// </summary>
        public static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream fs = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant(); }
        public static void RequireFreeSpace(string path, long additionalBytes)
        {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            // Keeps a 512 MB reserve on top of the request; for a 100 MB package unpacking to 300
            // MB, 912 MB must be free. A negative request is rejected, and checked turns an
            // overflowing sum into an exception.
            if (additionalBytes < 0 || drive.AvailableFreeSpace < checked(additionalBytes + 512L * 1024 * 1024)) throw new IOException("Not enough free disk space for the update and working reserve.");
        }
        public static Task DownloadAsync(HttpClient http, Release release, string destination, Action<long> progress, CancellationToken token)
        {
            return DownloadPackageAsync(http, release, destination, progress, token, null, null);
        }

        /// <summary>
        /// Before any token is sent, the URL must match one fixed host on port 443 with no query or
        /// fragment and a package path under the stable or preview folder.
        /// </summary>
        public static Task DownloadAuthenticatedAsync(HttpClient http, Release release, string destination, string authToken, string deviceId, Action<long> progress, CancellationToken token)
        {
            Uri requested = Https(release.Url);
            if (requested.Host != "203.0.113.10" || requested.Port != 443 || requested.Query.Length != 0 || requested.Fragment.Length != 0 || !Regex.IsMatch(requested.AbsolutePath, @"^/lynx/trainer/(stable|preview)/Lynx-Trainer-[0-9]+-[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?\.zip$")) throw new InvalidDataException("Untrusted authenticated update URL");
            if (string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(deviceId)) throw new InvalidOperationException("Sign in with your verified email before downloading updates.");
            // Line breaks are refused in both values, and each is limited to 256 characters,
            // before they are placed in request headers.
            if (authToken.Length > 256 || deviceId.Length > 256 || authToken.IndexOfAny(new[] { '\r', '\n' }) >= 0 || deviceId.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new InvalidDataException("Invalid update session");
            return DownloadPackageAsync(http, release, destination, progress, token, authToken, deviceId);
        }

        /// <summary>
        /// Shared by both public download methods; a null authToken means no Authorization or
        /// device header is added.
        /// </summary>
        private static async Task DownloadPackageAsync(HttpClient http, Release release, string destination, Action<long> progress, CancellationToken token, string authToken, string deviceId)
        {
            string partial = destination + ".partial";
            // Space for both the package and its unpacked form is required before the download
            // starts, since extraction follows on the same drive.
            RequireFreeSpace(destination, checked(release.Size + release.UnpackedSize));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Https(release.Url)))
                {
                    if (authToken != null) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken); request.Headers.Add("X-Device-ID", deviceId); }
                    using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // 401 and 403 get a sign-in message before EnsureSuccessStatusCode would throw
                    // a generic error.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden) throw new InvalidOperationException("Update access denied. Sign in with your email again and retry.");
                    response.EnsureSuccessStatusCode();
                    // A declared Content-Length must equal the signed size, but a response without
                    // one is still accepted and checked while streaming.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size) throw new InvalidDataException("Package size mismatch");
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using (FileStream target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        byte[] buffer = new byte[65536]; long total = 0; int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            // The running total is compared with the signed size after each read,
                            // so a server sending extra bytes is cut off early.
                            total += read; if (total > release.Size) throw new InvalidDataException("Package exceeds signed size");
                            await target.WriteAsync(buffer, 0, read, token).ConfigureAwait(false); if (progress != null) progress(total);
                            await Task.Delay(10, token).ConfigureAwait(false);
                        }
                        // A short body is rejected even though the stream ended normally.
                        if (total != release.Size) throw new InvalidDataException("Incomplete package");
                    }
                }
                }
                // The whole file is hashed only after a cancellation check, and it replaces the
                // destination only if the hash matches.
                token.ThrowIfCancellationRequested();
                if (!string.Equals(Hash(partial), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package checksum mismatch");
                // Any earlier file at the destination is deleted first because File.Move does not
                // overwrite.
                if (File.Exists(destination)) File.Delete(destination); File.Move(partial, destination);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        /// <summary>
        /// Hashes the archive again so a file changed since download is not unpacked; the target
        /// must not exist yet, so a version is only ever installed into a fresh directory.
        /// </summary>
        public static void ExtractVerified(string archive, string target, Release release)
        {
            if (new FileInfo(archive).Length != release.Size || !string.Equals(Hash(archive), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package checksum mismatch");
            if (Directory.Exists(target)) throw new IOException("Install directory already exists");
            Directory.CreateDirectory(target);
            // The trailing separator makes the prefix test exact: with root C:\app\v1\ a path
            // under C:\app\v10 does not pass.
            string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0; using (ZipArchive archiveFile = ZipFile.OpenRead(archive))
            {
                if (archiveFile.Entries.Count > 100000) throw new InvalidDataException("Too many archive entries");
                foreach (ZipArchiveEntry entry in archiveFile.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    // Backslashes are first turned into slashes, so absolute, drive-qualified and
                    // mixed-separator names are all caught by one check.
                    if (name.Length == 0 || name.StartsWith("/") || name.Contains(":")) throw new InvalidDataException("Unsafe archive path");
                    // Each path segment must be a plain Windows file name: no empty, dot or
                    // dot-dot segments, no trailing dot or space, no invalid characters and no
                    // reserved device names.
                    foreach (string part in name.TrimEnd('/').Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe archive path");
                    // Entries whose external attribute bits match these values are refused as
                    // links instead of being written as files.
                    int mode = (entry.ExternalAttributes >> 16) & 61440; if (mode == 40960 || (entry.ExternalAttributes & 1024) != 0) throw new InvalidDataException("Archive links forbidden");
                    string output = Path.GetFullPath(Path.Combine(target, name.Replace('/', Path.DirectorySeparatorChar)));
                    // The comparison ignores case, so two entries differing only in case count as
                    // duplicates.
                    if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !names.Add(output)) throw new InvalidDataException("Duplicate or escaping archive path");
                    // Declared sizes are summed before any bytes are written and capped by both
                    // the signed size and MaxUnpackedSize.
                    total = checked(total + entry.Length); if (total > release.UnpackedSize || total > MaxUnpackedSize) throw new InvalidDataException("Archive exceeds signed size");
                    if (name.EndsWith("/")) Directory.CreateDirectory(output); else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        using (Stream source = entry.Open()) using (FileStream target2 = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                        {
                            byte[] buffer = new byte[65536]; int n; long written = 0;
                            // The bytes actually written are counted against the entry's declared
                            // length, so an entry that inflates beyond it is stopped.
                            while ((n = source.Read(buffer, 0, buffer.Length)) > 0) { written += n; if (written > entry.Length) throw new InvalidDataException("Expanded entry exceeds declared size"); target2.Write(buffer, 0, n); }
                            if (written != entry.Length) throw new InvalidDataException("Incomplete archive entry");
                        }
                    }
                }
            }
            // The summed declared sizes must equal the signed unpacked size exactly, not just stay
            // under it.
            if (total != release.UnpackedSize) throw new InvalidDataException("Unpacked size mismatch");
            string[] requiredFiles = { "Lynx.Trainer.exe", "UnityPlayer.dll", "Lynx.Trainer.Start.exe", "Lynx.Trainer.Updater.exe", "Lynx.Trainer_Data/globalgamemanagers" };
            foreach (string required in requiredFiles) if (!File.Exists(Path.Combine(target, required))) throw new InvalidDataException("Incomplete Unity release: " + required);
            // The embedded release.json must agree with the signed release on product, sequence,
            // channel and version.
            Release embedded = Read<Release>(Path.Combine(target, "release.json")); if (embedded.Product != "lynx-trainer" || embedded.Sequence != release.Sequence || embedded.Channel != release.Channel || embedded.Version != release.Version) throw new InvalidDataException("Version mismatch");
        }
        /// <summary>
        /// Rejects any sequence already recorded, then shifts Current to Previous and marks the new
        /// version pending with launch attempts reset.
        /// </summary>
        public static void Activate(string root, Release release)
        {
            InstallState s = State(root); if (release.Sequence <= s.HighestSequence) throw new InvalidDataException("Release already attempted");
            s.Previous = s.Current; s.Current = release.DirectoryName; s.HighestSequence = release.Sequence; s.PendingHealth = true; s.LaunchAttempts = 0; s.LastError = null; WriteAtomic(Path.Combine(root, "current.json"), s);
        }
        /// <summary>
        /// Does nothing unless a version is pending, so a confirmed version is never rolled back;
        /// the reason is stored in LastError.
        /// </summary>
        public static void Rollback(string root, string reason)
        {
            InstallState s = State(root); if (!s.PendingHealth) return; s.Current = s.Previous; s.Previous = null; s.PendingHealth = false; s.LaunchAttempts = 0; s.LastError = reason; WriteAtomic(Path.Combine(root, "current.json"), s);
        }
        /// <summary>
        /// Only a caller running from the directory of the current pending version can confirm it,
        /// so a process still running an older version leaves the pending flag set.
        /// </summary>
        public static void Healthy(string root, string runtimeDirectory)
        {
            InstallState s = State(root); if (!s.PendingHealth || !string.Equals(Path.GetFullPath(RuntimeDirectory(root, s)), Path.GetFullPath(runtimeDirectory), StringComparison.OrdinalIgnoreCase)) return;
            s.PendingHealth = false; s.LastError = null; WriteAtomic(Path.Combine(root, "current.json"), s);
        }
    }
}
