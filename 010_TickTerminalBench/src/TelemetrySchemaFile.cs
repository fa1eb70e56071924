/*
 * Decides where run telemetry files live and what their first line says. At startup,
 * TelemetrySessionManager creates a per-run directory under the persistent data path. It moves any
 * non-empty listed files left in the base diagnostics directory into a timestamped archive and
 * deletes empty ones. It then records the run in telemetry_session.tsv and latest_session.tsv.
 * TelemetrySchemaFile guarantees that a file begins with an expected header line; a file whose
 * header differs is renamed aside before a fresh one is started.
 */
namespace TickTerminalBench
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using UnityEngine;

    /// <summary>
    /// Makes the first line of each TSV telemetry stream a durable schema contract.
    /// A newer schema archives the old file instead of mixing incompatible columns.
    /// </summary>
    public static class TelemetrySchemaFile
    {
        /// <summary>
        /// Returns true only when an existing file with a different first line was moved aside and
        /// replaced. A missing file gets the header and returns false, and a matching header leaves
        /// the file untouched. The comparison is exact and ordinal, so a trailing space or
        /// reordered columns count as a new schema.
        /// </summary>
        public static bool EnsureHeader(string path, string expectedHeader, string schemaName)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Telemetry path is required.", nameof(path));

            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            if (!File.Exists(path))
            {
                AppendLineShared(path, expectedHeader);
                return false;
            }

            // Opened with FileShare.ReadWrite so the check works while another handle is
            // appending.
            string currentHeader = ReadFirstLineShared(path);
            // A zero-length file or an empty first line gives nothing to compare, so the whole
            // file is rewritten to hold only the expected header.
            if (string.IsNullOrEmpty(currentHeader))
            {
                File.WriteAllText(path, expectedHeader + Environment.NewLine);
                return false;
            }

            if (string.Equals(currentHeader, expectedHeader, StringComparison.Ordinal))
                return false;

            // The old file is renamed rather than copied, so its rows never mix with rows of the
            // new schema; the header then starts a fresh file at the original path.
            string archivePath = BuildArchivePath(path, schemaName);
            File.Move(path, archivePath);
            AppendLineShared(path, expectedHeader);
            return true;
        }

        /// <summary>
        /// Opens, appends one line and closes on each call. FileShare.ReadWrite lets it run while
        /// other handles on the file are open.
        /// </summary>
        public static void AppendLineShared(string path, string line)
        {
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var writer = new StreamWriter(stream))
                writer.WriteLine(line);
        }

        private static string ReadFirstLineShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadLine();
        }

        /// <summary>
        /// Builds name.schema.stamp.ext beside the original, using a UTC stamp with one-second
        /// resolution. For example, ui_runtime.tsv with schema "v2 rows" becomes
        /// ui_runtime.v2_rows.&lt;stamp&gt;.tsv, and on a collision
        /// ui_runtime.v2_rows.&lt;stamp&gt;.1.tsv, then .2 and so on. A blank schema name uses
        /// schema-mismatch.
        /// </summary>
        private static string BuildArchivePath(string path, string schemaName)
        {
            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            string fileName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string safeSchema = string.IsNullOrWhiteSpace(schemaName) ? "schema-mismatch" : SafeName(schemaName);
            string archivePath = Path.Combine(directory, fileName + "." + safeSchema + "." + stamp + extension);

            int suffix = 1;
            while (File.Exists(archivePath))
            {
                archivePath = Path.Combine(directory,
                    fileName + "." + safeSchema + "." + stamp + "." +
                    suffix.ToString(CultureInfo.InvariantCulture) + extension);
                suffix++;
            }

            return archivePath;
        }

        /// <summary>
        /// Keeps letters, digits, hyphens and underscores and turns every other character into an
        /// underscore, so "a.b/c" becomes "a_b_c". The length is unchanged after trimming.
        /// </summary>
        private static string SafeName(string value)
        {
            char[] chars = value.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_')
                    chars[i] = '_';
            }

            return new string(chars);
        }
    }

    /// <summary>
    /// Keeps a coherent run-scoped telemetry directory. Active run files go to a
    /// per-session directory under the persistent data path; prior active files are
    /// moved into an archive directory at cold startup so analyzers never compare mixed runs.
    /// </summary>
    public static class TelemetrySessionManager
    {
        /// <summary>
        /// Guards the one-time preparation. The properties below read the fields without it and
        /// return empty strings until PrepareSession has run.
        /// </summary>
        private static readonly object Sync = new object();
        private static string sessionId = string.Empty;
        private static string baseDiagnosticsDirectory = string.Empty;
        private static string diagnosticsDirectory = string.Empty;
        private static bool prepared;

        /// <summary>
        /// Only these names, directly in the base diagnostics directory, are archived or deleted at
        /// startup; files in live session folders are left alone.
        /// </summary>
        private static readonly string[] SessionTelemetryFiles = new[]
        {
            "telemetry_session.tsv",
            "dump_indicators_v3.jsonl",
            "decision_indicators_v1.jsonl",
            "chart_latency.log",
            "chart_open_profiles.tsv",
            "chart_open_profile_stages.tsv",
            "chart_apply_audit.tsv",
            "chart_apply_accepted_frames.tsv",
            "chart_timestamp_bursts.tsv",
            "chart_apply_accepted_status.tsv",
            "detect_footprint.tsv",
            "gap_repair_lifecycle.tsv",
            "gap_lifecycle_state.tsv",
            "gap_post_apply_verification.tsv",
            "gap_repair_summary.tsv",
            "chart_filter_watcher.tsv",
            "chart_filter_watcher_summary.tsv",
            "canonical_shadow_stats.tsv",
            "canonical_bootstrap.tsv",
            "chart_telemetry_errors.log",
            "chart_pipeline_health.tsv",
            "ui_runtime.tsv",
            "ui_hitches.log",
            "telemetry_writer_status.tsv",
            "terminal_readiness.tsv",
            "a02_latency.tsv",
            "scenario_stages.tsv",
            "chart_pipeline_io_coverage.tsv",
        };

        public static string SessionId => sessionId;
        public static string BaseDiagnosticsDirectory => baseDiagnosticsDirectory;
        public static string DiagnosticsDirectory => diagnosticsDirectory;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void PrepareOnStartup()
        {
            PrepareSession();
        }

        /// <summary>
        /// Runs at most once per process even when it fails. Because prepared is set before the
        /// try, a failure is logged and not retried, and the properties keep whatever was assigned
        /// before it.
        /// </summary>
        public static void PrepareSession()
        {
            lock (Sync)
            {
                if (prepared)
                    return;
                prepared = true;

                try
                {
                    string baseDir = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath,
                        "TickTerminalBench", "diagnostics");
                    baseDiagnosticsDirectory = baseDir;
                    // The UTC start time plus the process id, so two instances started in the same
                    // second still get distinct folders.
                    sessionId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                        "-" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
                    System.IO.Directory.CreateDirectory(baseDir);
                    string sessionDir = System.IO.Path.Combine(baseDir, "live", sessionId);
                    diagnosticsDirectory = sessionDir;
                    System.IO.Directory.CreateDirectory(sessionDir);

                    // The archive folder name comes from its own UtcNow read. The folder is
                    // created only when a non-empty file needs moving, so a run with nothing to
                    // archive leaves no empty folder.
                    string archiveRoot = System.IO.Path.Combine(baseDir, "archive",
                        DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                    bool archivedAny = false;

                    for (int i = 0; i < SessionTelemetryFiles.Length; i++)
                    {
                        string path = System.IO.Path.Combine(baseDir, SessionTelemetryFiles[i]);
                        if (!System.IO.File.Exists(path))
                            continue;

                        var info = new System.IO.FileInfo(path);
                        // Zero-length leftovers hold no rows, so they are deleted rather than
                        // archived; a failed delete is ignored.
                        if (info.Length <= 0)
                        {
                            TryDelete(path);
                            continue;
                        }

                        if (!archivedAny)
                        {
                            System.IO.Directory.CreateDirectory(archiveRoot);
                            archivedAny = true;
                        }

                        string archivePath = System.IO.Path.Combine(archiveRoot, SessionTelemetryFiles[i]);
                        // A name collision in the archive folder gets a numbered suffix, e.g.
                        // ui_runtime.1.tsv, instead of overwriting.
                        if (System.IO.File.Exists(archivePath))
                            archivePath = BuildUniquePath(archivePath);
                        System.IO.File.Move(path, archivePath);
                    }

                    // Written after archiving, so archivedPreviousSession reflects whether this
                    // startup moved any file.
                    WriteSessionStarted(sessionDir, sessionId, archivedAny, archivedAny ? archiveRoot : string.Empty);
                    WriteLatestSessionPointer(baseDir, sessionId, sessionDir);
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("Telemetry session prepare failed: " +
                        ex.GetType().Name + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Overwrites latest_session.tsv with a header and a single row on each start, so it names
        /// only the newest session directory.
        /// </summary>
        private static void WriteLatestSessionPointer(string baseDir, string currentSessionId, string sessionDir)
        {
            string path = System.IO.Path.Combine(baseDir, "latest_session.tsv");
            string header = "utc\tlocalTime\tsessionId\tdiagnosticsDir";
            string row = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\t" +
                DateTime.Now.ToString("O", CultureInfo.InvariantCulture) + "\t" +
                SafeField(currentSessionId) + "\t" + SafeField(sessionDir);
            System.IO.File.WriteAllText(path, header + Environment.NewLine + row + Environment.NewLine);
        }

        /// <summary>
        /// Writes the header only when the file is new, then appends one session_started row whose
        /// sixteen tab-separated fields follow the header order.
        /// </summary>
        private static void WriteSessionStarted(string diagnosticsDir, string currentSessionId,
            bool archivedPreviousSession, string archiveDir)
        {
            string path = System.IO.Path.Combine(diagnosticsDir, "telemetry_session.tsv");
            if (!System.IO.File.Exists(path))
            {
                System.IO.File.AppendAllText(path,
                    "utc\tlocalTime\tsessionId\tevent\tproduct\tcompany\tappVersion\tunityVersion\tprocessId\t" +
                    "persistentDataPath\tdataPath\texecutablePath\texecutableLastWriteUtc\tdiagnosticsDir\t" +
                    "archivedPreviousSession\tarchiveDir" + Environment.NewLine);
            }

            string exePath = GetExecutablePath();
            string exeLastWriteUtc = string.Empty;
            // Any failure reading the executable's timestamp leaves that column empty instead of
            // aborting the row.
            try
            {
                if (!string.IsNullOrEmpty(exePath) && System.IO.File.Exists(exePath))
                    exeLastWriteUtc = System.IO.File.GetLastWriteTimeUtc(exePath).ToString("O", CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            string row =
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\t" +
                DateTime.Now.ToString("O", CultureInfo.InvariantCulture) + "\t" +
                SafeField(currentSessionId) + "\tsession_started\t" +
                SafeField(UnityEngine.Application.productName) + "\t" +
                SafeField(UnityEngine.Application.companyName) + "\t" +
                SafeField(UnityEngine.Application.version) + "\t" +
                SafeField(UnityEngine.Application.unityVersion) + "\t" +
                Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "\t" +
                SafeField(UnityEngine.Application.persistentDataPath) + "\t" +
                SafeField(UnityEngine.Application.dataPath) + "\t" +
                SafeField(exePath) + "\t" +
                SafeField(exeLastWriteUtc) + "\t" +
                SafeField(diagnosticsDir) + "\t" +
                archivedPreviousSession.ToString(CultureInfo.InvariantCulture) + "\t" +
                SafeField(archiveDir);

            System.IO.File.AppendAllText(path, row + Environment.NewLine);
        }

        /// <summary>
        /// MainModule may be null or throw depending on the platform; both cases give an empty
        /// string.
        /// </summary>
        private static string GetExecutablePath()
        {
            try
            {
                return Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Tabs and line breaks become spaces so a value cannot split a TSV row or shift its
        /// columns. Null becomes empty.
        /// </summary>
        private static string SafeField(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            return value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Tries name.1.ext, name.2.ext and so on until it finds a name that is not taken.
        /// </summary>
        private static string BuildUniquePath(string path)
        {
            string directory = System.IO.Path.GetDirectoryName(path) ?? string.Empty;
            string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
            string extension = System.IO.Path.GetExtension(path);
            int suffix = 1;
            string candidate = path;
            while (System.IO.File.Exists(candidate))
            {
                candidate = System.IO.Path.Combine(directory,
                    fileName + "." + suffix.ToString(CultureInfo.InvariantCulture) + extension);
                suffix++;
            }
            return candidate;
        }

        private static void TryDelete(string path)
        {
            try
            {
                System.IO.File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
