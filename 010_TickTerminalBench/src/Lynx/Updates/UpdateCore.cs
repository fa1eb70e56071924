/*
 * Runs the update lifecycle for one install root. Configuration comes from updates.json or its
 * default, and a small signed manifest is fetched over HTTPS. Verify checks the manifest's RSA
 * signature and release rules, the package is streamed to a .partial file and hash-checked, and
 * ExtractVerified unpacks it into a new versions directory under path and size limits. Activate
 * then records the release in current.json, which is always rewritten through WriteAtomic.
 * Activate sets PendingHealth; Healthy clears it once the new directory runs, or Rollback restores
 * Previous. HighestSequence only grows, so each sequence can be activated once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Lynx.Updates
{
    /// <summary>
    /// Settings read from updates.json or updates-default.json. Modulus and Exponent are base64 RSA
    /// public key parts that Verify imports, and InitialSequence is a floor that a new release's
    /// sequence must exceed even on a fresh install.
    /// </summary>
    [DataContract] public sealed class UpdateConfig
    {
        [DataMember] public string ManifestUrl;
        /// <summary>
        /// Verify rejects a release whose Channel differs from this value, using an exact,
        /// case-sensitive comparison.
        /// </summary>
        [DataMember] public string Channel = "stable";
        [DataMember] public string Modulus;
        [DataMember] public string Exponent;
        [DataMember] public long InitialSequence;
    }

    /// <summary>
    /// Manifest envelope: Payload is base64 JSON of a Release, and Signature is a base64 RSA
    /// SHA-256 signature over those decoded bytes.
    /// </summary>
    [DataContract] public sealed class SignedRelease
    {
        [DataMember] public string Payload;
        [DataMember] public string Signature;
    }

    /// <summary>
    /// Verify range-checks these fields: Size and UnpackedSize must lie in (0, limit], Sha256 must
    /// be 64 hex digits, Version must be three or four numeric parts, and Protocol and DataSchema
    /// must be 1.
    /// </summary>
    [DataContract] public sealed class Release
    {
        [DataMember] public string Version;
        [DataMember] public long Sequence;
        [DataMember] public string Channel;
        [DataMember] public string Url;
        [DataMember] public string Sha256;
        [DataMember] public long Size;
        [DataMember] public long UnpackedSize;
        [DataMember] public string ExpiresUtc;
        [DataMember] public string Notes;
        [DataMember] public int Protocol;
        [DataMember] public int DataSchema;

        /// <summary>
        /// Name of this release's directory under versions; Sequence 42 with Version 1.4.0 gives
        /// 42-1.4.0, the shape RuntimeDirectory accepts.
        /// </summary>
        public string DirectoryName
        {
            get { return Sequence.ToString(CultureInfo.InvariantCulture) + "-" + Version; }
        }
    }

    /// <summary>
    /// Contents of current.json. Current and Previous are version directory names, HighestSequence
    /// is the largest sequence ever activated, and PendingHealth marks an activation that Healthy
    /// has not yet confirmed.
    /// </summary>
    [DataContract] public sealed class InstallState
    {
        [DataMember] public string Current;
        [DataMember] public string Previous;
        [DataMember] public long HighestSequence;
        [DataMember] public bool PendingHealth;
        [DataMember] public int LaunchAttempts;
        [DataMember] public string LastError;
    }

    public static class UpdateCore
    {
        /// <summary>
        /// These limits are applied by Verify, and the unpacked limit also caps the running total
        /// during extraction.
        /// </summary>
        public const long MaxPackageSize = 4294967296L;   // 4 GiB
        public const long MaxUnpackedSize = 8589934592L;  // 8 GiB

        /// <summary>
        /// Uses the data contract JSON serializer, so only [DataMember] fields are written or read.
        /// </summary>
        public static byte[] Json<T>(T value)
        {
            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream()) { s.WriteObject(stream, value); return stream.ToArray(); }
        }

        public static T Parse<T>(byte[] bytes)
        {
            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream(bytes)) return (T)s.ReadObject(stream);
        }

        /// <summary>
        /// Retries only when the low 16 bits of the HResult are 32 or 33, sleeping 50 ms between
        /// tries. Any other error is rethrown at once; these two are rethrown after attempt 40,
        /// about two seconds of waiting.
        /// </summary>
        static T RetrySharingViolation<T>(Func<T> operation)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return operation(); }
                catch (IOException ex)
                {
                    int error = ex.HResult & 0xFFFF;
                    if ((error != 32 && error != 33) || attempt >= 40) throw;
                    Thread.Sleep(50);
                }
            }
        }

        public static T Read<T>(string path)
        {
            return RetrySharingViolation(() =>
            {
                // Read, write and delete sharing means this reader does not block other handles
                // from changing or replacing the file meanwhile. The whole file is buffered before
                // it is parsed.
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (MemoryStream buffer = new MemoryStream()) { input.CopyTo(buffer); return Parse<T>(buffer.ToArray()); }
            });
        }

        /// <summary>Durable UTF-8 replacement without a half-written current.json.</summary>
        public static void WriteAtomic<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The temporary file sits in the same directory under a unique name, so the later
            // replace or move stays on one volume. CreateNew fails instead of overwriting an
            // existing file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Flush(true) pushes the bytes to disk before the swap makes them the current
                    // file.
                    byte[] payload = Json(value); output.Write(payload, 0, payload.Length); output.Flush(true);
                }
                RetrySharingViolation(() => {
                    // An existing file is swapped in one step, with the old copy kept as .bak. On
                    // a first write there is nothing to replace, so a plain move is used. The
                    // finally removes the temp file only when a failure left it behind.
                    if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path); return true; });
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Retries a missing current.json three times, 50 ms apart, to cover the moment of a
        /// concurrent replace. If the file is still missing but a .bak exists, state was written
        /// before, so the error is rethrown rather than returning empty state. With neither file,
        /// the install is treated as fresh.
        /// </summary>
        public static InstallState State(string root)
        {
            string statePath = Path.Combine(root, "current.json");
            for (int attempt = 0; ; attempt++)
            {
                try { return Read<InstallState>(statePath); }
                catch (FileNotFoundException)
                {
                    if (attempt < 3) { Thread.Sleep(50); continue; }
                    if (File.Exists(statePath + ".bak")) throw;
                    return new InstallState();
                }
            }
        }

        /// <summary>
        /// Returns the root itself when no version is recorded, otherwise versions/Current. Current
        /// must match sequence-version, such as 42-1.4.0, so a value with separators or .. is
        /// rejected.
        /// </summary>
        public static string RuntimeDirectory(string root, InstallState state)
        {
            if (string.IsNullOrEmpty(state.Current)) return root;
            if (!Regex.IsMatch(state.Current, @"^\d+-\d+\.\d+\.\d+(?:\.\d+)?$"))
                throw new InvalidDataException("Invalid version directory");
            return Path.Combine(root, "versions", state.Current);
        }

        public static bool HasConfig(string root)
        {
            return File.Exists(Path.Combine(root, "updates.json")) || File.Exists(Path.Combine(root, "updates-default.json"));
        }

        /// <summary>Read only update configuration; this never triggers a network or install operation.</summary>
        public static UpdateConfig Config(string root)
        {
            // A user updates.json takes precedence over the shipped default; if neither exists,
            // Read throws FileNotFoundException.
            string user = Path.Combine(root, "updates.json");
            return Read<UpdateConfig>(File.Exists(user) ? user : Path.Combine(root, "updates-default.json"));
        }

        /// <summary>Validate an envelope without applying it. It cannot change installed state.</summary>
        public static Release Verify(SignedRelease envelope, UpdateConfig config, long highest, DateTime utcNow, bool requireNew = true)
        {
            byte[] payload = Convert.FromBase64String(envelope.Payload);
            // The size cap runs before any signature or parsing work.
            if (payload.Length > 65536) throw new InvalidDataException("Release description too large");

            Release release;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // The imported public key is not stored in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(config.Modulus), Exponent = Convert.FromBase64String(config.Exponent) });
                // Keys under 2048 bits are refused even when the signature matches. The signature
                // is checked over the raw decoded payload bytes with SHA-256.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.Signature)))
                    throw new InvalidDataException("Invalid release signature");
            }

            // The payload is parsed only after the signature check has passed.
            release = Parse<Release>(payload);
            DateTime expires;
            // With requireNew, the sequence must exceed both the highest activated sequence and
            // the configured floor; highest 12 and InitialSequence 10 need at least 13. ExpiresUtc
            // must parse as a UTC round-trip time later than utcNow, so a time with an offset or
            // with no zone fails the Kind test.
            if (release.Protocol != 1 || release.DataSchema != 1 || release.Channel != config.Channel ||
                (requireNew && release.Sequence <= Math.Max(highest, config.InitialSequence)) ||
                release.Size <= 0 || release.Size > MaxPackageSize ||
                release.UnpackedSize <= 0 || release.UnpackedSize > MaxUnpackedSize ||
                !Regex.IsMatch(release.Version ?? "", @"^\d+\.\d+\.\d+(?:\.\d+)?$") ||
                !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$") ||
                !DateTime.TryParse(release.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) ||
                expires.Kind != DateTimeKind.Utc || expires <= utcNow)
                throw new InvalidDataException("Incompatible, expired or non-newer release");
            // The download URL is checked here too, so a non-HTTPS link or one carrying user info
            // fails before any download starts.
            Https(release.Url);
            return release;
        }

        public static Uri Https(string url)
        {
            Uri uri;
            // Accepts only an absolute https URI with no user info.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidDataException("HTTPS update URL required");
            return uri;
        }

        public static HttpClient CreateHttp()
        {
            // Redirects are not followed, so a 3xx response fails the callers'
            // EnsureSuccessStatusCode instead of being fetched from another location.
            HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.Timeout = TimeSpan.FromMinutes(30);
            return client;
        }

        public static async Task<SignedRelease> FetchAsync(HttpClient http, UpdateConfig config, CancellationToken token)
        {
            // The body is read in 8 KiB pieces after the headers arrive, so an oversized manifest
            // is stopped at 128 KiB rather than buffered whole.
            using (HttpResponseMessage response = await http.GetAsync(Https(config.ManifestUrl), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buffer = new byte[8192]; int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        if (output.Length + read > 131072) throw new InvalidDataException("Manifest too large");
                        output.Write(buffer, 0, read);
                    }
                    return Parse<SignedRelease>(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Produces lowercase hex; callers compare it case-insensitively with the signed Sha256.
        /// </summary>
        public static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Needs the requested bytes plus a 512 MiB reserve on the volume that holds path; a 1 GiB
        /// package with 3 GiB unpacked needs 4.5 GiB free. A negative request throws, and so does
        /// an overflowing sum, because the addition is checked.
        /// </summary>
        public static void RequireFreeSpace(string path, long additionalBytes)
        {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            if (additionalBytes < 0 || drive.AvailableFreeSpace < checked(additionalBytes + 512L * 1024 * 1024))
                throw new IOException("Not enough free disk space for the update and working reserve.");
        }

        public static Task DownloadAsync(HttpClient http, Release release, string destination, Action<long> progress, CancellationToken token)
        {
            return DownloadPackageAsync(http, release, destination, progress, token, null, null);
        }

        public static Task DownloadAuthenticatedAsync(HttpClient http, Release release, string destination, string authToken, string deviceId, Action<long> progress, CancellationToken token)
        {
            // Sends the bearer and device headers only to one host and port (203.0.113.10:443, or
            // LYNX_UPDATE_HOST), with no query or fragment and a path of the form
            // /lynx/preview/Lynx-sequence-version.zip. Both values are length-limited and may not
            // contain CR or LF, so each stays a single header line.
            Uri uri = Https(release.Url);
            string updateHost = Environment.GetEnvironmentVariable("LYNX_UPDATE_HOST");
            if (uri.Host + ":" + uri.Port != (string.IsNullOrWhiteSpace(updateHost) ? "203.0.113.10:443" : updateHost) || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
                !Regex.IsMatch(uri.AbsolutePath, @"^/lynx/preview/Lynx-[0-9]+-[0-9]+\.[0-9]+\.[0-9]+(?:\.[0-9]+)?\.zip$"))
                throw new InvalidDataException("Untrusted authenticated update URL");
            if (string.IsNullOrWhiteSpace(authToken) || string.IsNullOrWhiteSpace(deviceId))
                throw new InvalidOperationException("Sign in with your verified email before downloading updates.");
            if (authToken.Length > 256 || deviceId.Length > 256 ||
                authToken.IndexOfAny(new[] { '\r', '\n' }) >= 0 || deviceId.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new InvalidDataException("Invalid update session");
            return DownloadPackageAsync(http, release, destination, progress, token, authToken, deviceId);
        }

        static async Task DownloadPackageAsync(HttpClient http, Release release, string destination, Action<long> progress, CancellationToken token, string authToken, string deviceId)
        {
            // The package is written to destination.partial and renamed only after its size and
            // hash match. Free space is required for the package and its unpacked content
            // together.
            string partial = destination + ".partial";
            RequireFreeSpace(destination, checked(release.Size + release.UnpackedSize));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Https(release.Url)))
                {
                    if (authToken != null)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
                        request.Headers.Add("X-Device-ID", deviceId);
                    }
                    using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // A 401 or 403 is reported as a sign-in problem before the generic status
                    // check.
                    if ((int)response.StatusCode == 401 || (int)response.StatusCode == 403) throw new InvalidOperationException("Update access denied. Sign in with your email again and retry.");
                    response.EnsureSuccessStatusCode();
                    // A declared Content-Length must equal the signed size; when there is no such
                    // header, the byte count below still enforces the size.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size)
                        throw new InvalidDataException("Package size mismatch");
                    using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        byte[] buffer = new byte[65536]; long downloaded = 0; int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            downloaded += read;
                            // The running total stops a body as soon as it passes the signed size,
                            // and the check after the loop rejects one that ends short. progress
                            // receives the cumulative byte count.
                            if (downloaded > release.Size) throw new InvalidDataException("Package exceeds signed size");
                            await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                            if (progress != null) progress(downloaded);
                            await Task.Delay(10, token).ConfigureAwait(false);
                        }
                        if (downloaded != release.Size) throw new InvalidDataException("Incomplete package");
                    }
                }
                }
                // Cancellation is checked again before hashing the whole file.
                token.ThrowIfCancellationRequested();
                if (!string.Equals(Hash(partial), release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Package checksum mismatch");
                // File.Move does not overwrite, so an older destination is deleted first. The
                // finally removes any partial file left by a failure or cancellation.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(partial, destination);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }

        public static void ExtractVerified(string archive, string target, Release release)
        {
            // Size and hash are checked again on the file as it is on disk. The target must not
            // exist yet, so extraction never merges with files already there.
            if (new FileInfo(archive).Length != release.Size || !string.Equals(Hash(archive), release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Package checksum mismatch");
            if (Directory.Exists(target)) throw new IOException("Install directory already exists");
            Directory.CreateDirectory(target);
            // targetRoot ends in a separator, so the prefix test cannot match a sibling such as
            // versions/42-1.4.0x.
            string targetRoot = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Catches two entries that resolve to one path, compared case-insensitively.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            using (ZipArchive archiveView = ZipFile.OpenRead(archive))
            {
                if (archiveView.Entries.Count > 100000) throw new InvalidDataException("Too many archive entries");
                foreach (ZipArchiveEntry entry in archiveView.Entries)
                {
                    // An entry is rejected if it is rooted or contains a colon, or if any segment
                    // is empty, a dot or dot-dot, or ends in a dot or space. The same applies to
                    // invalid characters and reserved device names. A trailing slash marks a
                    // directory and is trimmed before the split.
                    string name = entry.FullName.Replace('\\', '/');
                    if (string.IsNullOrEmpty(name) || name.StartsWith("/", StringComparison.Ordinal) || name.Contains(":"))
                        throw new InvalidDataException("Unsafe archive path");
                    foreach (string segment in name.TrimEnd('/').Split('/'))
                    {
                        if (string.IsNullOrEmpty(segment) || segment == "." || segment == ".." || segment.EndsWith(".") || segment.EndsWith(" ") || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                            Regex.IsMatch(segment, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase))
                            throw new InvalidDataException("Unsafe archive path");
                    }
                    // The upper 16 bits hold the file mode from the archive; if either mask test
                    // flags the entry as a link, the whole archive is refused.
                    int attributes = entry.ExternalAttributes >> 16;
                    if ((attributes & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                        throw new InvalidDataException("Archive links forbidden");
                    // The resolved full path must still lie under targetRoot, which guards beyond
                    // the segment checks.
                    string destination = Path.GetFullPath(Path.Combine(target, name.Replace('/', Path.DirectorySeparatorChar)));
                    if (!destination.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase) || !seen.Add(destination))
                        throw new InvalidDataException("Duplicate or escaping archive path");
                    // Declared lengths are summed with overflow checking before any bytes are
                    // written, and the sum may not pass the signed unpacked size.
                    total = checked(total + entry.Length);
                    if (total > release.UnpackedSize || total > MaxUnpackedSize)
                        throw new InvalidDataException("Archive exceeds signed size");
                    // A directory entry adds its declared length, usually zero, and only creates
                    // the folder.
                    if (name.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(destination); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream source = entry.Open())
                    using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                    {
                        byte[] buffer = new byte[65536];
                        long expanded = 0;
                        int count;
                        // Bytes actually inflated are counted against the entry's declared Length,
                        // so an entry that expands past it or falls short is rejected.
                        while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            expanded += count;
                            if (expanded > entry.Length) throw new InvalidDataException("Expanded entry exceeds declared size");
                            output.Write(buffer, 0, count);
                        }
                        if (expanded != entry.Length) throw new InvalidDataException("Incomplete archive entry");
                    }
                }
            }
            // The total must equal UnpackedSize exactly. The core executables and the Unity data
            // file must then be present, and the packaged release.json must carry the signed
            // version.
            if (total != release.UnpackedSize) throw new InvalidDataException("Unpacked size mismatch");
            foreach (string required in new[] { "Lynx.Runtime.exe", "UnityPlayer.dll", "Lynx.Start.exe", "Lynx.Updater.exe", "Lynx.Runtime_Data/globalgamemanagers" })
                if (!File.Exists(Path.Combine(target, required))) throw new InvalidDataException("Incomplete Unity release: " + required);
            if (Read<Release>(Path.Combine(target, "release.json")).Version != release.Version) throw new InvalidDataException("Version mismatch");
        }

        /// <summary>Activate only after the caller has confirmed that the extracted runtime matches the signed release.</summary>
        public static void Activate(string root, Release release)
        {
            // Fresh state is read, and a sequence at or below HighestSequence is refused, so a
            // rolled-back release cannot be activated again. Previous takes the running version so
            // Rollback can return to it.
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

        public static void Rollback(string root, string reason)
        {
            InstallState state = State(root);
            // Does nothing once Healthy has confirmed the activation. Otherwise Current returns to
            // Previous, which is null after a first install, so RuntimeDirectory falls back to
            // root. HighestSequence is kept.
            if (!state.PendingHealth) return;
            state.Current = state.Previous;
            state.Previous = null;
            state.PendingHealth = false;
            state.LaunchAttempts = 0;
            state.LastError = reason;
            WriteAtomic(Path.Combine(root, "current.json"), state);
        }

        public static void Healthy(string root, string runtimeDirectory)
        {
            InstallState state = State(root);
            // Only a process running from the directory named in current.json can clear
            // PendingHealth; a process on an older version cannot confirm a newer activation.
            if (!state.PendingHealth || !string.Equals(Path.GetFullPath(RuntimeDirectory(root, state)), Path.GetFullPath(runtimeDirectory), StringComparison.OrdinalIgnoreCase)) return;
            state.PendingHealth = false;
            state.LastError = null;
            WriteAtomic(Path.Combine(root, "current.json"), state);
        }
    }
}
