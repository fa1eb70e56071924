/*
 * Runs an update pipeline for an installed application. It reads local JSON config and install
 * state, fetches a signed release manifest over HTTPS, checks its RSA signature and fields,
 * downloads the package with size and SHA-256 checks, and extracts it into a fresh version
 * directory under strict path rules. It then records activation, rollback or health in
 * current.json. All JSON passes through Json and Parse, and every install-state change is written
 * by WriteAtomic. Data flows Config, FetchAsync, Verify, a download method, ExtractVerified, then
 * Activate, with Healthy or Rollback later settling the pending-health flag.
 */
using System;
using System.Collections.Generic;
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
    public static class UpdateCore
    {
        /// <summary>
        /// Upper bounds that Verify applies to the signed package and unpacked sizes;
        /// ExtractVerified also checks its running unpacked total against MaxUnpackedSize.
        /// </summary>
        public const long MaxPackageSize = 4294967296;
        public const long MaxUnpackedSize = 8589934592;

        /// <summary>
        /// Serializes with the data contract of the static type T and returns the whole stream
        /// content, which WriteAtomic writes out as the file bytes.
        /// </summary>
        public static byte[] Json<T>(T value)
        {
            using (var memory = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(memory, value);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Inverse of Json; malformed JSON makes the serializer throw, and the cast fails if the
        /// result is not a T.
        /// </summary>
        public static T Parse<T>(byte[] bytes)
        {
            using (var memory = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(memory);
        }

        public static T Read<T>(string path)
        {
            return Parse<T>(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside path and then swaps it in, so readers see
        /// either the old file or the complete new one. An existing file's previous contents are
        /// kept as path.bak by File.Replace.
        /// </summary>
        public static void WriteAtomic<T>(string path, T value)
        {
            // Uses the full path so a bare file name still yields a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwriting if a temp file of that name already
                // exists.
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] value_bytes = Json(value);
                    file.Write(value_bytes, 0, value_bytes.Length);
                    // Forces the bytes to disk before the swap, so a crash right after the rename
                    // cannot leave an empty state file.
                    file.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
                else File.Move(temporary, path);
            }
            finally
            {
                // After a successful swap the temp file is gone, so this only cleans up when
                // serialization, writing or the swap threw.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// A missing current.json yields a default InstallState, which callers treat as a fresh
        /// install.
        /// </summary>
        public static InstallState State(string root)
        {
            string path = Path.Combine(root, "current.json");
            return File.Exists(path) ? Read<InstallState>(path) : new InstallState();
        }

        /// <summary>
        /// An empty Current means the application runs from root itself. Otherwise Current must
        /// look like sequence-dash-version. For example, "12-1.4.0" gives root/versions/12-1.4.0,
        /// and the pattern admits no separators or "..", so the result stays under versions.
        /// </summary>
        public static string RuntimeDirectory(string root, InstallState state)
        {
            if (string.IsNullOrEmpty(state.Current)) return root;
            if (!Regex.IsMatch(state.Current, @"^\d+-\d+\.\d+\.\d+(?:\.\d+)?$")) throw new InvalidDataException("Invalid version directory");
            return Path.Combine(root, "versions", state.Current);
        }

        public static bool HasConfig(string root)
        {
            return File.Exists(Path.Combine(root, "trainer-updates.json")) || File.Exists(Path.Combine(root, "trainer-updates-default.json"));
        }

        /// <summary>
        /// trainer-updates.json wins over the default file; if neither exists, Read throws, so
        /// HasConfig lets callers check first.
        /// </summary>
        public static UpdateConfig Config(string root)
        {
            string primary = Path.Combine(root, "trainer-updates.json");
            return Read<UpdateConfig>(File.Exists(primary) ? primary : Path.Combine(root, "trainer-updates-default.json"));
        }

        /// <summary>
        /// Decodes the payload and caps it at 64 KiB, then checks it against the configured RSA
        /// public key with SHA-256 before any parsing, so unsigned bytes never reach the
        /// deserializer. Keys under 2048 bits are rejected outright.
        /// </summary>
        public static Release Verify(SignedRelease envelope, UpdateConfig config, long highest, DateTime utcNow, bool requireNew = true)
        {
            byte[] payload = Convert.FromBase64String(envelope.Payload);
            if (payload.Length > 65536) throw new InvalidDataException("Release description too large");
            using (var key = new RSACryptoServiceProvider())
            {
                // Stops the imported public key from being stored in a persistent key container.
                key.PersistKeyInCsp = false;
                key.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(config.Modulus), Exponent = Convert.FromBase64String(config.Exponent) });
                if (key.KeySize < 2048 || !key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.Signature)))
                    throw new InvalidDataException("Invalid release signature");
            }
            Release release = Parse<Release>(payload);
            DateTime expires;
            // Every listed field must pass. For sequence, with highest 7 and InitialSequence 10
            // the release needs 11 or more; requireNew false skips only that test. Expiry must
            // parse with Kind Utc: a timestamp ending in Z does, while one with no offset
            // (Unspecified) or with an offset like +02:00 (Local) is rejected.
            if (release.Product != "lynx-trainer" || config.Product != "lynx-trainer"
                || (config.Channel != "trainer-stable" && config.Channel != "trainer-preview")
                || release.Protocol != 1 || release.DataSchema != 1 || release.Channel != config.Channel
                || (requireNew && release.Sequence <= Math.Max(highest, config.InitialSequence))
                || release.Size <= 0 || release.Size > MaxPackageSize || release.UnpackedSize <= 0 || release.UnpackedSize > MaxUnpackedSize
                || !Regex.IsMatch(release.Version ?? "", @"^\d+\.\d+\.\d+(?:\.\d+)?$")
                || !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$")
                || !DateTime.TryParse(release.ExpiresUtc, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.RoundtripKind, out expires) || expires.Kind != DateTimeKind.Utc
                || expires <= utcNow)
                throw new InvalidDataException("Incompatible, expired or non-newer release");
            // Validates the download URL now, so a release with a non-HTTPS or credential-bearing
            // URL fails verification instead of failing later.
            Https(release.Url);
            return release;
        }

        /// <summary>
        /// Accepts only absolute https URIs with empty user-info and returns the parsed Uri.
        /// </summary>
        public static Uri Https(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidDataException("HTTPS update URL required");
            return uri;
        }

        public static HttpClient CreateHttp()
        {
            // Redirects are disabled, so a 3xx response is not followed and fails
            // EnsureSuccessStatusCode instead.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromMinutes(30);
            return http;
        }

        public static async Task<SignedRelease> FetchAsync(HttpClient http, UpdateConfig config, CancellationToken token)
        {
            using (var response = await http.GetAsync(Https(config.ManifestUrl), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var memory = new MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        // Reads in 8 KiB chunks and aborts as soon as the body would pass 131072
                        // bytes, whatever Content-Length says.
                        if (memory.Length + read > 131072) throw new InvalidDataException("Manifest too large");
                        memory.Write(buffer, 0, read);
                    }
                    return Parse<SignedRelease>(memory.ToArray());
                }
            }
        }

        /// <summary>
        /// Gives 64 lowercase hex characters, matching the format Verify requires of
        /// release.Sha256; callers still compare ignoring case.
        /// </summary>
        public static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Requires the requested bytes plus a 512 MiB reserve free on the volume holding path. For
        /// example, 100 MiB extra needs 612 MiB free. Negative input is rejected, and checked
        /// throws OverflowException instead of wrapping.
        /// </summary>
        public static void RequireFreeSpace(string path, long additionalBytes)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            if (additionalBytes < 0 || drive.AvailableFreeSpace < checked(additionalBytes + 512L * 1024 * 1024))
                throw new IOException("Not enough free disk space for the update and working reserve.");
        }

        /// <summary>
        /// Plain download with no Authorization or device headers.
        /// </summary>
        public static Task DownloadAsync(HttpClient http, Release release, string destination, Action<long> progress, CancellationToken token)
        {
            return DownloadPackageAsync(http, release, destination, progress, token, null, null);
        }

        public static Task DownloadAuthenticatedAsync(HttpClient http, Release release, string destination, string authToken, string deviceId, Action<long> progress, CancellationToken token)
        {
            var uri = Https(release.Url);
            // The bearer token is only sent to one fixed host on port 443, with no query or
            // fragment and a path of the form /lynx/trainer/stable/Lynx-Trainer-12-1.4.0.zip.
            if (uri.Host != "203.0.113.10" || uri.Port != 443 || uri.Query.Length != 0 || uri.Fragment.Length != 0
                || !Regex.IsMatch(uri.AbsolutePath, @"^/lynx/trainer/(stable|preview)/Lynx-Trainer-[0-9]+-[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?\.zip$"))
                throw new InvalidDataException("Untrusted authenticated update URL");
            if (string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException("Sign in with your verified email before downloading updates.");
            // The length cap and CR/LF ban keep either value from adding extra lines to the
            // request headers.
            if (authToken.Length > 256 || deviceId.Length > 256 || authToken.IndexOfAny(new[] { '\r', '\n' }) >= 0 || deviceId.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new InvalidDataException("Invalid update session");
            return DownloadPackageAsync(http, release, destination, progress, token, authToken, deviceId);
        }

        /// <summary>
        /// Streams into destination.partial, checks its length and hash, then moves it into place.
        /// The finally block deletes the partial file on any failure, so destination is replaced
        /// only after all checks pass.
        /// </summary>
        private static async Task DownloadPackageAsync(HttpClient http, Release release, string destination, Action<long> progress, CancellationToken token, string authToken, string deviceId)
        {
            string partial = destination + ".partial";
            // Reserves room for both the package and its later extraction before anything is
            // written.
            RequireFreeSpace(destination, checked(release.Size + release.UnpackedSize));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, Https(release.Url)))
                {
                    if (authToken != null)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
                        request.Headers.Add("X-Device-ID", deviceId);
                    }
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            throw new InvalidOperationException("Update access denied. Sign in with your email again and retry.");
                        response.EnsureSuccessStatusCode();
                        // A sent Content-Length must equal the signed size; without one, the
                        // running total in the loop enforces the bound.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size) throw new InvalidDataException("Package size mismatch");
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            byte[] buffer = new byte[65536];
                            long total = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                            {
                                total += read;
                                // Stops as soon as the stream passes the signed size, so an
                                // oversized body is never fully written.
                                if (total > release.Size) throw new InvalidDataException("Package exceeds signed size");
                                await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                                // progress receives the cumulative byte count, not the chunk size.
                                if (progress != null) progress(total);
                                await Task.Delay(10, token).ConfigureAwait(false);
                            }
                            if (total != release.Size) throw new InvalidDataException("Incomplete package");
                        }
                    }
                }
                // Catches a cancellation that arrived after the final read, before the costly
                // hash.
                token.ThrowIfCancellationRequested();
                if (!string.Equals(Hash(partial), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package checksum mismatch");
                // File.Move cannot overwrite, so an older file at destination is removed first.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(partial, destination);
            }
            finally
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
        }

        /// <summary>
        /// Re-checks the archive's size and hash, so a package downloaded earlier must still match
        /// the verified release. target must not already exist, so a version is never merged into
        /// an existing directory.
        /// </summary>
        public static void ExtractVerified(string archive, string target, Release release)
        {
            if (new FileInfo(archive).Length != release.Size || !string.Equals(Hash(archive), release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Package checksum mismatch");
            if (Directory.Exists(target)) throw new IOException("Install directory already exists");
            Directory.CreateDirectory(target);
            // The trailing separator stops a sibling such as versions/12-1.4.0x from passing the
            // prefix test for versions/12-1.4.0.
            string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Case-insensitive, so entries differing only in case, which collide on Windows file
            // systems, count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long unpacked = 0;
            using (var zip = ZipFile.OpenRead(archive))
            {
                if (zip.Entries.Count > 100000) throw new InvalidDataException("Too many archive entries");
                foreach (var entry in zip.Entries)
                {
                    string rel = entry.FullName.Replace('\\', '/');
                    if (string.IsNullOrEmpty(rel) || rel.StartsWith("/") || rel.Contains(":")) throw new InvalidDataException("Unsafe archive path");
                    // Rejects any segment that is empty (as in "a//b"), "." or "..", ends in a dot
                    // or space, holds invalid characters, or is a reserved device name such as
                    // "nul.txt".
                    foreach (string part in rel.TrimEnd('/').Split('/')) if (string.IsNullOrEmpty(part) || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe archive path");
                    // The high 16 bits of ExternalAttributes hold a Unix mode, whose type bits
                    // 0xA000 mean a symbolic link. 0x400 is the Windows reparse-point attribute.
                    int mode = entry.ExternalAttributes >> 16;
                    if ((mode & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0) throw new InvalidDataException("Archive links forbidden");
                    string output = Path.GetFullPath(Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // A second guard after the name checks: the resolved path must lie under root
                    // and must not repeat an earlier entry.
                    if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !seen.Add(output)) throw new InvalidDataException("Duplicate or escaping archive path");
                    // Adds the declared entry length; the copy loop below makes actual bytes match
                    // it, so the sum reflects what gets written.
                    unpacked = checked(unpacked + entry.Length);
                    if (unpacked > release.UnpackedSize || unpacked > MaxUnpackedSize) throw new InvalidDataException("Archive exceeds signed size");
                    // Entries ending in "/" are directories and only create a folder.
                    if (rel.EndsWith("/")) { Directory.CreateDirectory(output); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using (var input = entry.Open())
                    using (var dest = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                    {
                        byte[] buffer = new byte[65536];
                        long copied = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            copied += read;
                            if (copied > entry.Length) throw new InvalidDataException("Expanded entry exceeds declared size");
                            dest.Write(buffer, 0, read);
                        }
                        if (copied != entry.Length) throw new InvalidDataException("Incomplete archive entry");
                    }
                }
            }
            // The total must equal the signed value exactly, not just stay below it.
            if (unpacked != release.UnpackedSize) throw new InvalidDataException("Unpacked size mismatch");
            // Each of these files must exist in the extracted tree.
            foreach (string required in new[] { "Lynx.Trainer.exe", "UnityPlayer.dll", "Lynx.Trainer.Start.exe", "Lynx.Trainer.Updater.exe", "Lynx.Trainer_Data/globalgamemanagers" })
                if (!File.Exists(Path.Combine(target, required))) throw new InvalidDataException("Incomplete Unity release: " + required);
            // The release.json inside the package must agree with the signed manifest; if the file
            // is missing, Read throws.
            Release inside = Read<Release>(Path.Combine(target, "release.json"));
            if (inside.Product != "lynx-trainer" || inside.Sequence != release.Sequence || inside.Channel != release.Channel || inside.Version != release.Version)
                throw new InvalidDataException("Version mismatch");
        }

        /// <summary>
        /// Refuses any sequence not above HighestSequence. It keeps the old Current as Previous for
        /// rollback and marks health pending with zero launch attempts. Because HighestSequence
        /// rises here, a release that is later rolled back cannot be activated again.
        /// </summary>
        public static void Activate(string root, Release release)
        {
            InstallState state = State(root);
            if (release.Sequence <= state.HighestSequence) throw new InvalidDataException("Release already attempted");
            state.Previous = state.Current;
            state.Current = release.DirectoryName;
            state.HighestSequence = release.Sequence;
            state.PendingHealth = true;
            state.LaunchAttempts = 0;
            state.LastError = null;
            WriteAtomic(Path.Combine(root, "current.json"), state);
        }

        /// <summary>
        /// Acts only while health is pending. It restores Previous as Current, where an empty value
        /// means root per RuntimeDirectory, and records the reason; HighestSequence is left raised.
        /// </summary>
        public static void Rollback(string root, string reason)
        {
            InstallState state = State(root);
            if (!state.PendingHealth) return;
            state.Current = state.Previous;
            state.Previous = null;
            state.PendingHealth = false;
            state.LaunchAttempts = 0;
            state.LastError = reason;
            WriteAtomic(Path.Combine(root, "current.json"), state);
        }

        /// <summary>
        /// Clears the pending flag only when the reporting directory resolves to the same full path
        /// as the current runtime, so a report from the previous version cannot confirm the new
        /// one.
        /// </summary>
        public static void Healthy(string root, string runtimeDirectory)
        {
            InstallState state = State(root);
            if (!state.PendingHealth || !String.Equals(Path.GetFullPath(RuntimeDirectory(root, state)), Path.GetFullPath(runtimeDirectory), StringComparison.OrdinalIgnoreCase)) return;
            state.PendingHealth = false;
            state.LastError = null;
            WriteAtomic(Path.Combine(root, "current.json"), state);
        }
    }
}
