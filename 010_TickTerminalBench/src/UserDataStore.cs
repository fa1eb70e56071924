/*
 * Stores user settings, trade history, trade archives and an operation log as plain files under
 * one user_data folder, and keeps a key list so archived trades are not shown or imported again.
 * EnsureInitialized builds the folder layout, upgrades old trade file columns, rebuilds archive
 * keys from existing archives and imports old trade files before any public call reads or writes.
 * Each public method runs it first and quietly returns a fallback when it failed. Trade rows go
 * through one tab-separated layout (TradeHeader, FormatTradeRecord, TryParseTradeRecord). The
 * archived-key set is cached in memory and dropped whenever new keys are appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class UserDataStore
    {
        /// <summary>
        /// Written to the schema_version setting on every successful initialization.
        /// </summary>
        private const int SchemaVersion = 1;

        /// <summary>
        /// Created on first access of Instance. The constructor only computes paths, so creating
        /// the instance never touches the disk.
        /// </summary>
        private static UserDataStore instance;

        public static UserDataStore Instance
        {
            get { return instance ?? (instance = new UserDataStore()); }
        }

        /// <summary>
        /// Every path below sits under this folder, so the folder layout is fixed once the instance
        /// exists.
        /// </summary>
        private readonly string storeDirectory;
        private readonly string settingsDirectory;
        private readonly string tradeArchivesDirectory;
        private readonly string tradesPath;
        private readonly string archivedTradeKeysPath;
        private readonly string operationsPath;
        /// <summary>
        /// Stays false until every step of EnsureInitialized succeeds. Each public call retries
        /// initialization while it is false.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Cache of archived_trade_keys.tsv lines, excluding the header. Null means the next lookup
        /// reloads it from disk, and every method that appends keys resets it to null.
        /// </summary>
        private HashSet<string> archivedTradeKeys;

        private UserDataStore()
        {
            // TrainingSession.StorageRoot is read once here, so a later change to it does not move
            // an existing instance's files.
            string root = TrainingSession.StorageRoot;
            storeDirectory = Path.Combine(root, "user_data");
            settingsDirectory = Path.Combine(storeDirectory, "settings");
            tradeArchivesDirectory = Path.Combine(storeDirectory, "trade_archives");
            tradesPath = Path.Combine(storeDirectory, "paper_trades.tsv");
            archivedTradeKeysPath = Path.Combine(storeDirectory, "archived_trade_keys.tsv");
            operationsPath = Path.Combine(storeDirectory, "operation_log.tsv");
        }

        /// <summary>
        /// Public methods check this same flag. When it is false, reads return fallbacks or empty
        /// lists and writes are skipped, apart from WriteSettingAtomic.
        /// </summary>
        public bool IsAvailable { get { return initialized; } }
        public string DatabasePath { get { return storeDirectory; } }
        public string LegacyTradingManifest { get; private set; }

        /// <summary>
        /// Step order matters. The key file must exist before archive keys are bootstrapped. The
        /// trade file must have the current header before old rows are parsed. Archive keys must be
        /// loaded before the legacy import, so that already-archived trades are not brought back.
        /// </summary>
        public void EnsureInitialized()
        {
            // Later calls return at once. A failed run leaves the flag false, so the whole
            // sequence runs again on the next call.
            if (initialized) return;
            try
            {
                // The older trading data is preserved only outside training, when contract
                // execution is on. Its result stays readable through LegacyTradingManifest, and
                // the folder passed in is the storage root that contains user_data.
                if (TerminalExchangeSessions.ContractExecutionEnabled && !TrainingSession.Enabled)
                    LegacyTradingManifest = LegacyTradingMigration.Preserve(Path.GetDirectoryName(storeDirectory));
                // CreateDirectory also creates user_data itself, which the file writes below
                // depend on.
                Directory.CreateDirectory(settingsDirectory);
                Directory.CreateDirectory(tradeArchivesDirectory);
                EnsureArchivedTradeKeysFile();
                // A new trade file gets only the header. An existing one is upgraded to the
                // current column set before anything else parses it.
                if (!File.Exists(tradesPath))
                    File.AppendAllText(tradesPath, TradeHeader() + "\n");
                else
                    MigrateTradesTsv();
                // Rebuilds the key list from archive files, so trades in archives written before
                // the key file existed are still recognized as archived.
                EnsureArchivedTradeKeysFromArchives();
                // Old install folders are imported only outside training mode.
                if (!TrainingSession.Enabled)
                    ImportLegacyTradeHistory();
                if (!File.Exists(operationsPath))
                    File.AppendAllText(operationsPath, "time\tmessage\n");
                // This is the last step that can throw. If writing the setting fails,
                // initialization counts as failed even though every file above was created.
                SetSettingInternal("schema_version", SchemaVersion.ToString(CultureInfo.InvariantCulture));
                initialized = true;
            }
            catch (Exception exception)
            {
                // Any failure disables the store for this call without throwing to the caller. The
                // warning names the exception type and message.
                initialized = false;
                Debug.LogWarning("UserDataStore disabled: " + exception.GetType().Name + " " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the whole file text, with no trimming, or the fallback when the store is
        /// unavailable, the key has no file or reading fails.
        /// </summary>
        public string GetSetting(string key, string fallback = "")
        {
            EnsureInitialized();
            if (!initialized) return fallback;
            try
            {
                string path = SettingPath(key);
                return File.Exists(path) ? File.ReadAllText(path) : fallback;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore get setting failed: " + exception.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Unlike SetSetting, this throws IOException when the store is unavailable. Callers that
        /// need to know the write happened should use it. Null is stored as an empty value.
        /// </summary>
        public void WriteSettingAtomic(string key, string value)
        {
            EnsureInitialized();
            if (!initialized)
                throw new IOException("User settings are unavailable.");
            AtomicUserFile.Write(SettingPath(key), value ?? string.Empty);
        }

        /// <summary>
        /// Failures are logged and swallowed. A caller cannot tell whether the value was written.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            EnsureInitialized();
            if (!initialized) return;
            try { SetSettingInternal(key, value); }
            catch (Exception exception) { Debug.LogWarning("UserDataStore set setting failed: " + exception.Message); }
        }

        /// <summary>
        /// Discards the success flag of TryInsertTradeRecord.
        /// </summary>
        public void InsertTradeRecord(TradeStateSimulator.TradeRecord record)
        {
            TryInsertTradeRecord(record);
        }

        /// <summary>
        /// Returns true both when a row is appended and when a matching row already exists. It
        /// returns false only when the store is unavailable or file access throws.
        /// </summary>
        public bool TryInsertTradeRecord(TradeStateSimulator.TradeRecord record)
        {
            EnsureInitialized();
            if (!initialized) return false;
            try
            {
                // Duplicates are checked only for records with a contract scope. A match needs the
                // same scope, cycle and side, and the real/emulated flag is not compared. Records
                // without a scope are always appended. The scan reads the whole file on every
                // insert.
                if (!string.IsNullOrEmpty(record.ContractScope) && File.Exists(tradesPath))
                {
                    foreach (string line in File.ReadLines(tradesPath))
                    {
                        TradeStateSimulator.TradeRecord existing;
                        if (TryParseTradeRecord(line, out existing)
                            && existing.ContractScope == record.ContractScope
                            && existing.ContractCycle == record.ContractCycle
                            && existing.IsLong == record.IsLong)
                            return true;
                    }
                }
                // Appends one formatted line. The header written at initialization must already be
                // present for loaders, which skip the first line.
                File.AppendAllText(tradesPath, FormatTradeRecord(record) + "\n");
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore insert trade failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Rewrites the whole history with a fresh header. Null or empty input leaves only the
        /// header. Archived-trade keys are not changed, so archived trades that are written back
        /// stay hidden from LoadTradeRecords.
        /// </summary>
        public void ReplaceTradeRecords(IList<TradeStateSimulator.TradeRecord> records)
        {
            EnsureInitialized();
            if (!initialized) return;
            try
            {
                using (StreamWriter writer = new StreamWriter(tradesPath, false))
                {
                    writer.WriteLine(TradeHeader());
                    if (records != null)
                        for (int i = 0; i < records.Count; i++)
                            writer.WriteLine(FormatTradeRecord(records[i]));
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore replace trades failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the full path of the new archive, or an empty string when the store is
        /// unavailable, the list is null or empty, or writing fails.
        /// </summary>
        public string ArchiveTradeRecords(IReadOnlyList<TradeStateSimulator.TradeRecord> records)
        {
            EnsureInitialized();
            if (!initialized || records == null || records.Count == 0) return string.Empty;
            try
            {
                Directory.CreateDirectory(tradeArchivesDirectory);
                DateTime stamp = DateTime.Now;
                // The file name comes from local time to the second, for example
                // trades_20240102_030405.tsv, which matches the trades_*.tsv pattern used when
                // listing.
                string path = Path.Combine(tradeArchivesDirectory, "trades_" + stamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".tsv");
                using (StreamWriter writer = new StreamWriter(path, false))
                {
                    writer.WriteLine(TradeHeader());
                    for (int i = 0; i < records.Count; i++)
                        writer.WriteLine(FormatTradeRecord(records[i]));
                }
                // The archive is logged before its keys are recorded. If key marking fails, the
                // archive still exists and the next initialization rebuilds the keys from it.
                AppendOperation("TRADE_HISTORY_ARCHIVED file=" + Path.GetFileName(path) + " count=" + records.Count.ToString(CultureInfo.InvariantCulture));
                // After this the archived trades are filtered out of LoadTradeRecords and skipped
                // by the legacy import, but they are not removed from paper_trades.tsv.
                MarkTradeRecordsArchived(records);
                return path;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore archive trades failed: " + exception.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a summary for every trades_*.tsv file that has at least one parsable record,
        /// newest first by file creation time. On an error, the summaries built so far are returned
        /// without sorting.
        /// </summary>
        public List<TradeArchiveSummary> ListTradeArchives()
        {
            EnsureInitialized();
            List<TradeArchiveSummary> archives = new List<TradeArchiveSummary>(32);
            if (!initialized || !Directory.Exists(tradeArchivesDirectory))
                return archives;
            try
            {
                string[] paths = Directory.GetFiles(tradeArchivesDirectory, "trades_*.tsv");
                for (int i = 0; i < paths.Length; i++)
                {
                    List<TradeStateSimulator.TradeRecord> records = LoadTradeArchive(paths[i]);
                    // Empty or unreadable archives are left out, which also keeps
                    // BuildArchiveSummary from indexing an empty list.
                    if (records.Count <= 0) continue;
                    archives.Add(BuildArchiveSummary(paths[i], records));
                }
                archives.Sort(static (a, b) => DateTime.Compare(b.CreatedAt, a.CreatedAt));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore list archives failed: " + exception.Message);
            }
            return archives;
        }

        /// <summary>
        /// Returns an empty list when the store is unavailable, the path is empty or the file is
        /// missing. The path is not required to be inside the archive folder.
        /// </summary>
        public List<TradeStateSimulator.TradeRecord> LoadTradeArchive(string path)
        {
            EnsureInitialized();
            if (!initialized || string.IsNullOrEmpty(path) || !File.Exists(path))
                return new List<TradeStateSimulator.TradeRecord>(0);
            return LoadTradeArchiveNoInit(path);
        }

        /// <summary>
        /// Static and free of the initialization check, so EnsureArchivedTradeKeysFromArchives can
        /// call it while initialization is still running.
        /// </summary>
        private static List<TradeStateSimulator.TradeRecord> LoadTradeArchiveNoInit(string path)
        {
            List<TradeStateSimulator.TradeRecord> records = new List<TradeStateSimulator.TradeRecord>(512);
            try
            {
                string[] lines = File.ReadAllLines(path);
                // Starts at index 1 to skip the header. Blank or unparsable lines are dropped
                // without an error.
                for (int i = 1; i < lines.Length; i++)
                {
                    TradeStateSimulator.TradeRecord record;
                    if (TryParseTradeRecord(lines[i], out record))
                    {
                        records.Add(record);
                    }
                }
            }
            catch (Exception exception)
            {
                // A read failure returns whatever was parsed before it, which is usually nothing
                // because ReadAllLines reads the whole file first.
                Debug.LogWarning("UserDataStore load archive failed: " + exception.Message);
            }
            return records;
        }

        public void DeleteTradeArchive(string path)
        {
            EnsureInitialized();
            if (!initialized || string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                // Both sides are made absolute so relative paths and ".." segments are compared as
                // resolved paths.
                string full = Path.GetFullPath(path);
                string root = Path.GetFullPath(tradeArchivesDirectory);
                // Deletes only files whose full path begins with the archive folder path, compared
                // case-insensitively. Anything else returns silently.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
                File.Delete(full);
                AppendOperation("TRADE_HISTORY_ARCHIVE_DELETED file=" + Path.GetFileName(full));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore delete archive failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Read-only figures for one archive file, filled by BuildArchiveSummary. Net and win
        /// figures are in percent on a 0–100 scale, and Mode is one of REAL, EMU or MIXED.
        /// </summary>
        public readonly struct TradeArchiveSummary
        {
            public readonly string Path;
            public readonly string Name;
            public readonly DateTime CreatedAt;
            public readonly DateTime From;
            public readonly DateTime To;
            public readonly int TradeCount;
            public readonly float NetUsd;
            public readonly float NetPercent;
            public readonly float WinRate;
            public readonly float ProfitFactor;
            public readonly float Discipline;
            public readonly string Mode;

            public TradeArchiveSummary(string path, string name, DateTime createdAt, DateTime from, DateTime to, int tradeCount, float netUsd, float netPercent, float winRate, float profitFactor, float discipline, string mode)
            {
                Path = path; Name = name; CreatedAt = createdAt; From = from; To = to; TradeCount = tradeCount;
                NetUsd = netUsd; NetPercent = netPercent; WinRate = winRate; ProfitFactor = profitFactor;
                Discipline = discipline; Mode = mode;
            }
        }

        /// <summary>
        /// Requires a non-empty list. Example: PnL values +30, +10 and -20 with 100 margin each
        /// give net 20, gross 40, loss 20, profit factor 2, win rate 66.67 and net percent 20 / 300
        /// × 100 = 6.67.
        /// </summary>
        private static TradeArchiveSummary BuildArchiveSummary(string path, List<TradeStateSimulator.TradeRecord> records)
        {
            // Seeds the date range from the first record. The loop then widens it to the earliest
            // open and the latest close, so the records need not be sorted.
            DateTime from = records[0].OpenedAt;
            DateTime to = records[0].ClosedAt;
            float net = 0f;
            float gross = 0f;
            float loss = 0f;
            float margin = 0f;
            float tilt = 0f;
            int wins = 0;
            int tilted = 0;
            int realCount = 0;
            int emuCount = 0;
            for (int i = 0; i < records.Count; i++)
            {
                TradeStateSimulator.TradeRecord record = records[i];
                if (record.OpenedAt < from) from = record.OpenedAt;
                if (record.ClosedAt > to) to = record.ClosedAt;
                net += record.PnlUsd;
                // Negative margins count as zero, so they cannot shrink the base used for the net
                // percentage.
                margin += Mathf.Max(0f, record.MarginUsd);
                // Break-even trades, with PnL exactly zero, count toward neither wins nor losses,
                // but they still count in the win-rate denominator.
                if (record.PnlUsd > 0f) { wins++; gross += record.PnlUsd; }
                else if (record.PnlUsd < 0f) loss += -record.PnlUsd;
                // A trade counts toward discipline when either tilt value is positive, but the
                // score uses only the entry tilt. An entry tilt of 20 scores 80, and a trade with
                // only exit tilt scores 100.
                if (record.EntryTiltRisk > 0f || record.ExitTiltRisk > 0f)
                {
                    tilt += Mathf.Clamp(100f - record.EntryTiltRisk, 0f, 100f);
                    tilted++;
                }
                if (record.IsReal) realCount++;
                else emuCount++;
            }
            // An archive with both real and emulated trades reports MIXED. Otherwise it reports
            // REAL when any trade is real, and EMU in every other case.
            string mode = realCount > 0 && emuCount > 0 ? "MIXED" : realCount > 0 ? "REAL" : "EMU";
            // When losses are at or below 0.0001, the profit factor is 999 if there was any gross
            // profit, and 0 otherwise. This avoids dividing by zero.
            float profitFactor = loss > 0.0001f ? gross / loss : (gross > 0f ? 999f : 0f);
            float winRate = records.Count > 0 ? wins / (float)records.Count * 100f : 0f;
            float netPercent = margin > 0.0001f ? net / margin * 100f : 0f;
            float discipline = tilted > 0 ? tilt / tilted : 0f;
            // CreatedAt comes from the file system's creation time, not the time stamp in the file
            // name, so copied or restored archives sort by when the copy was made.
            DateTime created = File.GetCreationTime(path);
            return new TradeArchiveSummary(path, Path.GetFileNameWithoutExtension(path), created, from, to, records.Count, net, netPercent, winRate, profitFactor, discipline, mode);
        }

        /// <summary>
        /// Returns at most the last maxRecords data lines, with archived trades then removed, so
        /// the result can be shorter. For a header plus 100 rows and maxRecords 10, reading starts
        /// at index max(1, 101 − 10) = 91 and covers rows 91 through 100.
        /// </summary>
        public List<TradeStateSimulator.TradeRecord> LoadTradeRecords(int maxRecords)
        {
            EnsureInitialized();
            // Only the initial capacity is clamped to 1–10000. A maxRecords of 0 or less is
            // treated as 1 when choosing which lines to read.
            List<TradeStateSimulator.TradeRecord> records = new List<TradeStateSimulator.TradeRecord>(Mathf.Clamp(maxRecords, 1, 10000));
            if (!initialized || !File.Exists(tradesPath)) return records;
            try
            {
                string[] lines = File.ReadAllLines(tradesPath);
                for (int i = Mathf.Max(1, lines.Length - Mathf.Max(1, maxRecords)); i < lines.Length; i++)
                {
                    TradeStateSimulator.TradeRecord record;
                    if (TryParseTradeRecord(lines[i], out record) && !IsTradeRecordArchivedInternal(record))
                        records.Add(record);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore load trades failed: " + exception.Message);
            }
            return records;
        }

        /// <summary>
        /// False when the store is unavailable, even if the trade appears in an archive.
        /// </summary>
        public bool IsTradeRecordArchived(TradeStateSimulator.TradeRecord record)
        {
            EnsureInitialized();
            return initialized && IsTradeRecordArchivedInternal(record);
        }

        public void AppendOperation(string message)
        {
            EnsureInitialized();
            if (!initialized) return;
            try
            {
                // Each entry is one row of local time in round-trip "O" format, a tab and the
                // escaped message, so embedded tabs or newlines cannot break the row layout.
                TradingJournal.Append(
                    operationsPath,
                    DateTime.Now.ToString("O", CultureInfo.InvariantCulture) + "\t" + EscapeTsv(message) + "\n",
                    "");
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore append log failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Writes without checking initialization and lets exceptions reach the caller.
        /// EnsureInitialized depends on the exception to mark initialization as failed.
        /// </summary>
        private void SetSettingInternal(string key, string value)
        {
            File.WriteAllText(SettingPath(key), value ?? string.Empty);
        }

        /// <summary>
        /// Decides which columns are missing from header text alone. When all four column groups
        /// are present, the file is left untouched. Otherwise the header is replaced with the
        /// current one and the rows are padded as below, then the whole file is rewritten.
        /// </summary>
        private void MigrateTradesTsv()
        {
            try
            {
                string[] lines = File.ReadAllLines(tradesPath);
                if (lines.Length == 0) return;
                bool hasFee = lines[0].Contains("fee_usd");
                bool hasTilt = lines[0].Contains("entry_tilt_risk") && lines[0].Contains("exit_tilt_risk");
                bool hasReal = lines[0].Contains("is_real");
                bool hasOrderKind = lines[0].Contains("entry_order_kind") && lines[0].Contains("exit_order_kind");
                if (hasFee && hasTilt && hasReal && hasOrderKind) return;
                lines[0] = TradeHeader();
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split('\t');
                    // A 15-column row from before fees existed becomes a 25-column row. A "0" fee
                    // is inserted after the PnL percent, eight zero score and tilt columns and
                    // "EMU" are added, and the reason and both visual indexes shift one place
                    // right.
                    if (!hasFee && parts.Length == 15)
                        lines[i] = string.Join("\t", new[] { parts[0], parts[1], parts[2], parts[3], parts[4], parts[5], parts[6], parts[7], parts[8], parts[9], parts[10], parts[11], "0", parts[12], parts[13], parts[14], "0", "0", "0", "0", "0", "0", "0", "0", "EMU" });
                    else if (!hasTilt && parts.Length >= 22)
                        lines[i] = lines[i] + "\t0\t0";
                    // Columns are counted again after the earlier padding, so a row that just
                    // gained its tilt columns can also get the "EMU" flag in the same pass.
                    if (!hasReal && (hasFee || parts.Length != 15) && lines[i].Split('\t').Length >= 24)
                        lines[i] = lines[i] + "\tEMU";
                }
                File.WriteAllLines(tradesPath, lines);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore trades migration failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Merges trade rows from older install folders into the current history. It skips rows
        /// that are already present, archived or duplicated across old files. Imported rows are
        /// sorted by close time and appended, keeping their original trade ids.
        /// </summary>
        private void ImportLegacyTradeHistory()
        {
            try
            {
                List<TradeStateSimulator.TradeRecord> imported = new List<TradeStateSimulator.TradeRecord>(256);
                // Keys of every row already in the current file. Adding each imported key here
                // also drops repeats found in later legacy files.
                HashSet<string> existing = new HashSet<string>(StringComparer.Ordinal);

                if (File.Exists(tradesPath))
                {
                    string[] lines = File.ReadAllLines(tradesPath);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        TradeStateSimulator.TradeRecord record;
                        if (TryParseTradeRecord(lines[i], out record))
                            existing.Add(BuildTradeKey(record));
                    }
                }

                IEnumerable<string> legacyFiles = GetLegacyTradeFiles();
                foreach (string legacyPath in legacyFiles)
                {
                    // Skips missing files, and also the current trade file when one of the legacy
                    // locations resolves to it. That comparison ignores case.
                    if (!File.Exists(legacyPath) || string.Equals(Path.GetFullPath(legacyPath), Path.GetFullPath(tradesPath), StringComparison.OrdinalIgnoreCase))
                        continue;

                    string[] lines = File.ReadAllLines(legacyPath);
                    for (int i = 1; i < lines.Length; i++)
                    {
                        TradeStateSimulator.TradeRecord record;
                        if (!TryParseLegacyTradeRecord(lines[i], legacyPath, out record) || IsTradeRecordArchivedInternal(record))
                            continue;
                        string key = BuildTradeKey(record);
                        // HashSet.Add returns false for a key that is already present, so only the
                        // first occurrence of each trade is kept.
                        if (!existing.Add(key))
                            continue;
                        imported.Add(record);
                    }
                }

                if (imported.Count == 0)
                    return;

                // Only the imported batch is sorted. It is appended after the existing rows, so
                // the file as a whole may not be in close-time order.
                imported.Sort(static (a, b) => DateTime.Compare(a.ClosedAt, b.ClosedAt));
                using (StreamWriter writer = File.AppendText(tradesPath))
                {
                    for (int i = 0; i < imported.Count; i++)
                        writer.WriteLine(FormatTradeRecord(imported[i]));
                }
                Debug.Log("UserDataStore imported legacy trade history count=" + imported.Count.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore legacy trades import failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Creates the key file with its header only when it is missing. Existing keys are never
        /// rewritten.
        /// </summary>
        private void EnsureArchivedTradeKeysFile()
        {
            if (!File.Exists(archivedTradeKeysPath))
                File.AppendAllText(archivedTradeKeysPath, "type\tkey\n");
        }

        private void EnsureArchivedTradeKeysFromArchives()
        {
            try
            {
                if (!Directory.Exists(tradeArchivesDirectory))
                    return;
                // Starts from the keys already on disk so that only new keys are appended. Running
                // this on every initialization therefore adds no duplicate lines.
                HashSet<string> existing = LoadArchivedTradeKeySet();
                List<string> additions = new List<string>();
                string[] paths = Directory.GetFiles(tradeArchivesDirectory, "trades_*.tsv");
                for (int p = 0; p < paths.Length; p++)
                {
                    List<TradeStateSimulator.TradeRecord> records = LoadTradeArchiveNoInit(paths[p]);
                    for (int i = 0; i < records.Count; i++)
                        AddArchivedTradeKeys(records[i], existing, additions);
                }
                if (additions.Count > 0)
                    File.AppendAllLines(archivedTradeKeysPath, additions);
                // Drops the in-memory cache so the next archive check reads the keys that were
                // just appended.
                archivedTradeKeys = null;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore archived trade key bootstrap failed: " + exception.Message);
            }
        }

        private void MarkTradeRecordsArchived(IReadOnlyList<TradeStateSimulator.TradeRecord> records)
        {
            if (records == null || records.Count == 0) return;
            try
            {
                EnsureArchivedTradeKeysFile();
                HashSet<string> existing = LoadArchivedTradeKeySet();
                // Sized for about two keys per record, though up to three can be added per record.
                List<string> additions = new List<string>(records.Count * 2);
                for (int i = 0; i < records.Count; i++)
                    AddArchivedTradeKeys(records[i], existing, additions);
                if (additions.Count > 0)
                    File.AppendAllLines(archivedTradeKeysPath, additions);
                archivedTradeKeys = null;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("UserDataStore mark archived trades failed: " + exception.Message);
            }
        }

        private static void AddArchivedTradeKeys(TradeStateSimulator.TradeRecord record, HashSet<string> existing, List<string> additions)
        {
            string nativeKey = NativeArchivedTradeKey(record);
            if (nativeKey != null && existing.Add(nativeKey))
                additions.Add(nativeKey);
            string identityKey = "I\t" + BuildTradeIdentityKey(record);
            if (existing.Add(identityKey))
                additions.Add(identityKey);
            string key = "R\t" + BuildTradeKey(record);
            if (existing.Add(key))
                additions.Add(key);
        }

        /// <summary>
        /// Skips the header line and blank lines. Each remaining line is stored whole, so a key is
        /// its prefix, a tab and the rest of the row.
        /// </summary>
        private HashSet<string> LoadArchivedTradeKeySet()
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            if (!File.Exists(archivedTradeKeysPath))
                return keys;
            string[] lines = File.ReadAllLines(archivedTradeKeysPath);
            for (int i = 1; i < lines.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                    keys.Add(lines[i]);
            }
            return keys;
        }

        /// <summary>
        /// Records with a contract scope and cycle are matched by their native key, and all others
        /// by their identity key. A match on the R trade key marks a record as archived in both
        /// cases.
        /// </summary>
        private bool IsTradeRecordArchivedInternal(TradeStateSimulator.TradeRecord record)
        {
            if (archivedTradeKeys == null)
                archivedTradeKeys = LoadArchivedTradeKeySet();
            string nativeKey = NativeArchivedTradeKey(record);
            return (nativeKey != null ? archivedTradeKeys.Contains(nativeKey) : archivedTradeKeys.Contains("I\t" + BuildTradeIdentityKey(record)))
                || archivedTradeKeys.Contains("R\t" + BuildTradeKey(record));
        }

        /// <summary>
        /// Returns null unless both contract scope and cycle are present. Example: scope S, cycle
        /// 7, long and emulated gives the fields N, S, 7, LONG and EMU joined by tabs.
        /// </summary>
        private static string NativeArchivedTradeKey(TradeStateSimulator.TradeRecord record)
        {
            if (string.IsNullOrEmpty(record.ContractScope) || string.IsNullOrEmpty(record.ContractCycle))
                return null;
            return "N\t" + EscapeTsv(record.ContractScope) + "\t" +
                   EscapeTsv(record.ContractCycle) + "\t" +
                   (record.IsLong ? "LONG" : "SHORT") + "\t" +
                   (record.IsReal ? "REAL" : "EMU");
        }

        /// <summary>
        /// Lazy iterator, so the folder creation and the yields happen only as the caller
        /// enumerates. Two levels above persistentDataPath is the folder that holds per-company
        /// folders.
        /// </summary>
        private IEnumerable<string> GetLegacyTradeFiles()
        {
            string persistent = Application.persistentDataPath;
            DirectoryInfo parent = Directory.Exists(persistent) ? new DirectoryInfo(persistent) : Directory.CreateDirectory(persistent);
            DirectoryInfo companyRoot = parent.Parent != null ? parent.Parent.Parent : null;
            // Nothing is yielded when persistentDataPath has fewer than two parent levels.
            if (companyRoot == null)
                yield break;

            // Three earlier install roots, each named by company, product and a TickTerminalBench
            // folder.
            string[] roots = new[]
            {
                Path.Combine(companyRoot.FullName, "Melrovio", "Melrovio Trading Terminal", "TickTerminalBench"),
                Path.Combine(companyRoot.FullName, "DefaultCompany", "UnityTickTerminalBench", "TickTerminalBench"),
                Path.Combine(companyRoot.FullName, "DefaultCompany", "Melrovio Trading Terminal", "TickTerminalBench")
            };

            for (int i = 0; i < roots.Length; i++)
            {
                // For each root, the tab-separated file inside user_data is yielded first and the
                // comma-separated file at the root second. The file extension later selects the
                // parser.
                yield return Path.Combine(roots[i], "user_data", "paper_trades.tsv");
                yield return Path.Combine(roots[i], "paper_trades.csv");
            }
        }

        /// <summary>
        /// Only the .tsv extension, compared case-insensitively, selects tab parsing. Every other
        /// file is parsed as comma-separated.
        /// </summary>
        private static bool TryParseLegacyTradeRecord(string line, string path, out TradeStateSimulator.TradeRecord record)
        {
            if (path.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase))
                return TryParseTradeRecord(line, out record);
            return TryParseCsvTradeRecord(line, out record);
        }

        /// <summary>
        /// Uses the same column order as the tab format, but splits on every comma with no quote
        /// handling. A quoted field that contains a comma therefore shifts the later columns and
        /// usually fails to parse.
        /// </summary>
        private static bool TryParseCsvTradeRecord(string line, out TradeStateSimulator.TradeRecord record)
        {
            record = default(TradeStateSimulator.TradeRecord);
            if (string.IsNullOrWhiteSpace(line)) return false;
            string[] parts = line.Split(',');
            // At least 16 columns are required, up to the exit visual index. Columns 16 to 23
            // default to 0 and the real flag defaults to false when they are absent.
            if (parts.Length < 16) return false;

            int id;
            DateTime opened;
            DateTime closed;
            float entry;
            float exit;
            float margin;
            float notional;
            int leverage;
            float pnl;
            float pnlPct;
            float fee;
            float entryVisual;
            float exitVisual;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return false;
            if (!DateTime.TryParse(parts[3], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out opened)) return false;
            if (!DateTime.TryParse(parts[4], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out closed)) return false;
            if (!TryParseFloat(parts[5], out entry) || !TryParseFloat(parts[6], out exit) || !TryParseFloat(parts[7], out margin) || !TryParseFloat(parts[8], out notional)) return false;
            if (!int.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out leverage)) return false;
            if (!TryParseFloat(parts[10], out pnl) || !TryParseFloat(parts[11], out pnlPct) || !TryParseFloat(parts[12], out fee)) return false;
            if (!TryParseFloat(parts[14], out entryVisual) || !TryParseFloat(parts[15], out exitVisual)) return false;
            float entryDump = TryParseOptionalFloat(parts, 16);
            float entryScam = TryParseOptionalFloat(parts, 17);
            float entryDqV2 = TryParseOptionalFloat(parts, 18);
            float exitDump = TryParseOptionalFloat(parts, 19);
            float exitScam = TryParseOptionalFloat(parts, 20);
            float exitDqV2 = TryParseOptionalFloat(parts, 21);
            float entryTilt = TryParseOptionalFloat(parts, 22);
            float exitTilt = TryParseOptionalFloat(parts, 23);
            bool isReal = TryParseOptionalReal(parts, 24);
            record = new TradeStateSimulator.TradeRecord(
                id,
                UnescapeCsv(parts[1]),
                string.Equals(parts[2], "LONG", StringComparison.OrdinalIgnoreCase),
                entry,
                exit,
                margin,
                notional,
                leverage,
                pnl,
                pnlPct,
                fee,
                UnescapeCsv(parts[13]),
                opened,
                closed,
                entryVisual,
                exitVisual,
                entryDump,
                entryScam,
                entryDqV2,
                exitDump,
                exitScam,
                exitDqV2,
                entryTilt,
                exitTilt,
                isReal,
                parts.Length > 25 ? parts[25] : null,
                parts.Length > 26 ? parts[26] : null,
                parts.Length > 27 ? UnescapeCsv(parts[27]) : null,
                parts.Length > 28 ? UnescapeCsv(parts[28]) : null,
                parts.Length > 29 ? UnescapeCsv(parts[29]) : null);
            return true;
        }

        /// <summary>
        /// Defines the 30-column order that every tab-separated reader and writer in this class
        /// relies on. The index of each name here is the index TryParseTradeRecord reads.
        /// </summary>
        internal static string TradeHeader()
        {
            return "trade_id\tsymbol\tside\topened_at\tclosed_at\tentry_price\texit_price\tmargin_usd\tnotional_usd\tleverage\tpnl_usd\tpnl_percent\tfee_usd\treason\tentry_visual_index\texit_visual_index\tentry_dump_rebound\tentry_scam_risk\tentry_dump_quality_v2\texit_dump_rebound\texit_scam_risk\texit_dump_quality_v2\tentry_tilt_risk\texit_tilt_risk\tis_real\tentry_order_kind\texit_order_kind\tcontract_scope\tcontract_cycle\tcontract_exchange";
        }

        /// <summary>
        /// One row in TradeHeader's column order, read back by TryParseTradeRecord. Dates are
        /// round-trip ISO, text is tab-escaped and is_real is REAL or EMU.
        /// </summary>
        public static string FormatTradeRecord(TradeStateSimulator.TradeRecord record)
        {
            return string.Join("\t", new[]
            {
                record.Id.ToString(CultureInfo.InvariantCulture),
                EscapeTsv(record.Symbol),
                record.IsLong ? "LONG" : "SHORT",
                record.OpenedAt.ToString("O", CultureInfo.InvariantCulture),
                record.ClosedAt.ToString("O", CultureInfo.InvariantCulture),
                FormatFloat(record.EntryPrice),
                FormatFloat(record.ExitPrice),
                FormatFloat(record.MarginUsd),
                FormatFloat(record.NotionalUsd),
                record.Leverage.ToString(CultureInfo.InvariantCulture),
                FormatFloat(record.PnlUsd),
                FormatFloat(record.PnlPercent),
                FormatFloat(record.FeeUsd),
                EscapeTsv(record.Reason),
                FormatFloat(record.EntryVisualIndex),
                FormatFloat(record.ExitVisualIndex),
                FormatFloat(record.EntryDumpRebound),
                FormatFloat(record.EntryScamRisk),
                FormatFloat(record.EntryDumpQualityV2),
                FormatFloat(record.ExitDumpRebound),
                FormatFloat(record.ExitScamRisk),
                FormatFloat(record.ExitDumpQualityV2),
                FormatFloat(record.EntryTiltRisk),
                FormatFloat(record.ExitTiltRisk),
                record.IsReal ? "REAL" : "EMU",
                EscapeTsv(record.EntryOrderKind),
                EscapeTsv(record.ExitOrderKind),
                EscapeTsv(record.ContractScope),
                EscapeTsv(record.ContractCycle),
                EscapeTsv(record.ContractExchange)
            });
        }

        /// <summary>
        /// Id and symbol: the same id on another symbol is another trade.
        /// </summary>
        private static string BuildTradeIdentityKey(TradeStateSimulator.TradeRecord record)
        {
            return record.Id.ToString(CultureInfo.InvariantCulture) + "\t" + EscapeTsv((record.Symbol ?? string.Empty).Trim().ToUpperInvariant());
        }

        /// <summary>
        /// What the trade was, whatever id it was given: symbol, side, both times and prices, and
        /// the real/emulated flag. Legacy imports and archives match on it.
        /// </summary>
        private static string BuildTradeKey(TradeStateSimulator.TradeRecord record)
        {
            return string.Join("\t", new[]
            {
                EscapeTsv((record.Symbol ?? string.Empty).Trim().ToUpperInvariant()),
                record.IsLong ? "LONG" : "SHORT",
                record.OpenedAt.ToString("O", CultureInfo.InvariantCulture),
                record.ClosedAt.ToString("O", CultureInfo.InvariantCulture),
                FormatFloat(record.EntryPrice),
                FormatFloat(record.ExitPrice),
                record.IsReal ? "REAL" : "EMU"
            });
        }

        /// <summary>
        /// Trims the key and replaces each character that is invalid in file names on the current
        /// platform with an underscore, so "a/b" maps to a_b.txt. Different keys can map to the
        /// same file this way.
        /// </summary>
        private string SettingPath(string key)
        {
            string safe = (key ?? string.Empty).Trim();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalid.Length; i++)
                safe = safe.Replace(invalid[i], '_');
            return Path.Combine(settingsDirectory, safe + ".txt");
        }

        /// <summary>
        /// Invariant culture with up to eight decimals and no trailing zeros, so 2.5 becomes "2.5"
        /// and 3 becomes "3".
        /// </summary>
        private static string FormatFloat(float value)
        {
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Columns 0 to 15 are required, and a missing column or a bad number, date or id rejects
        /// the line. Columns 16 to 23 default to 0, column 24 sets the real flag, and columns 25 to
        /// 29 are null when absent.
        /// </summary>
        private static bool TryParseTradeRecord(string line, out TradeStateSimulator.TradeRecord record)
        {
            record = default(TradeStateSimulator.TradeRecord);
            if (string.IsNullOrWhiteSpace(line)) return false;
            string[] parts = line.Split('\t');
            if (parts.Length < 16) return false;

            int id;
            DateTime opened;
            DateTime closed;
            float entry;
            float exit;
            float margin;
            float notional;
            int leverage;
            float pnl;
            float pnlPct;
            float fee;
            float entryVisual;
            float exitVisual;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return false;
            // Dates are parsed in invariant culture, and values without a zone are treated as
            // local time.
            if (!DateTime.TryParse(parts[3], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out opened)) return false;
            if (!DateTime.TryParse(parts[4], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out closed)) return false;
            if (!TryParseFloat(parts[5], out entry) || !TryParseFloat(parts[6], out exit) || !TryParseFloat(parts[7], out margin) || !TryParseFloat(parts[8], out notional)) return false;
            if (!int.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out leverage)) return false;
            if (!TryParseFloat(parts[10], out pnl) || !TryParseFloat(parts[11], out pnlPct) || !TryParseFloat(parts[12], out fee)) return false;
            if (!TryParseFloat(parts[14], out entryVisual) || !TryParseFloat(parts[15], out exitVisual)) return false;
            float entryDump = TryParseOptionalFloat(parts, 16);
            float entryScam = TryParseOptionalFloat(parts, 17);
            float entryDqV2 = TryParseOptionalFloat(parts, 18);
            float exitDump = TryParseOptionalFloat(parts, 19);
            float exitScam = TryParseOptionalFloat(parts, 20);
            float exitDqV2 = TryParseOptionalFloat(parts, 21);
            float entryTilt = TryParseOptionalFloat(parts, 22);
            float exitTilt = TryParseOptionalFloat(parts, 23);
            bool isReal = TryParseOptionalReal(parts, 24);

            record = new TradeStateSimulator.TradeRecord(
                id,
                UnescapeTsv(parts[1]),
                string.Equals(parts[2], "LONG", StringComparison.OrdinalIgnoreCase),
                entry,
                exit,
                margin,
                notional,
                leverage,
                pnl,
                pnlPct,
                fee,
                UnescapeTsv(parts[13]),
                opened,
                closed,
                entryVisual,
                exitVisual,
                entryDump,
                entryScam,
                entryDqV2,
                exitDump,
                exitScam,
                exitDqV2,
                entryTilt,
                exitTilt,
                isReal,
                parts.Length > 25 ? parts[25] : null,
                parts.Length > 26 ? parts[26] : null,
                parts.Length > 27 ? UnescapeTsv(parts[27]) : null,
                parts.Length > 28 ? UnescapeTsv(parts[28]) : null,
                parts.Length > 29 ? UnescapeTsv(parts[29]) : null);
            return true;
        }

        /// <summary>
        /// Returns 0 for a missing index or text that does not parse, so short or damaged rows
        /// still load, with neutral scores.
        /// </summary>
        private static float TryParseOptionalFloat(string[] parts, int index)
        {
            float value;
            return parts != null && index >= 0 && index < parts.Length && TryParseFloat(parts[index], out value)
                ? value
                : 0f;
        }

        /// <summary>
        /// Accepts REAL, TRUE or 1, trimmed and ignoring case. Any other value, including EMU or an
        /// empty field, means emulated.
        /// </summary>
        private static bool TryParseOptionalReal(string[] parts, int index)
        {
            if (parts == null || index < 0 || index >= parts.Length) return false;
            string raw = (parts[index] ?? string.Empty).Trim();
            return string.Equals(raw, "REAL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "TRUE", StringComparison.OrdinalIgnoreCase)
                || raw == "1";
        }

        /// <summary>
        /// Invariant culture, so "-1.5e2" parses to -150 whatever the user's locale is.
        /// </summary>
        private static bool TryParseFloat(string value, out float result)
        {
            return float.TryParse(value, NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// The backslash is escaped first so that escapes added afterwards are not doubled. A tab
        /// inside a value becomes a backslash followed by t, which keeps each record on one line.
        /// </summary>
        private static string EscapeTsv(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Reverses EscapeTsv, turning escaped newline, return and tab back into characters before
        /// collapsing doubled backslashes. Null becomes an empty string.
        /// </summary>
        private static string UnescapeTsv(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\n", "\n")
                .Replace("\\r", "\r")
                .Replace("\\t", "\t")
                .Replace("\\\\", "\\");
        }

        /// <summary>
        /// Only a value wrapped in quotes is changed: the outer quotes are removed and doubled
        /// quotes are collapsed, so "a""b" becomes a"b. Any other value is returned unchanged.
        /// </summary>
        private static string UnescapeCsv(string value)
        {
            string escaped = value ?? string.Empty;
            if (escaped.Length >= 2 && escaped[0] == '"' && escaped[escaped.Length - 1] == '"')
                escaped = escaped.Substring(1, escaped.Length - 2).Replace("\"\"", "\"");
            return escaped;
        }
    }
}
