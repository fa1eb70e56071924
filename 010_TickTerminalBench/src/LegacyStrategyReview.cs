/*
 * Reads saved strategy files as bounded, read-only snapshots and turns each one into review rows
 * that list saved identities, settings and issues, then formats a text report that ends with
 * manual recovery steps. Read loads the bytes under a size cap, hashes them, and parses them into
 * an element tree whose nodes carry their JSON type in a type attribute. It then checks version,
 * account and environment, and passes every saved row through Row with one identity set shared
 * across the file. Separately, LegacyTradingMigration copies a fixed list of legacy files into
 * hash-named archives and writes a manifest named by the hash of the whole source set, all under
 * an exclusive lock file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Lynx.TradingAdapters.Native;
namespace TickTerminalBench
{
    // Strict local legacy snapshots: no API, clipboard, selection, or submission.
    public static class LegacyStrategyReview
    {
        /// <summary>
        /// Returns the single child with this name, or null when it is absent and not required.
        /// More than one match always throws, so a repeated key is never quietly resolved to its
        /// first value.
        /// </summary>
        private static XElement Field(XElement node, string name, bool required = false)
        {
            XElement[] values = node.Elements(name).ToArray(); if (values.Length > 1 || required && values.Length != 1) throw new FormatException("Missing/duplicate field " + name);
            return values.FirstOrDefault();
        }
        /// <summary>
        /// Returns the empty string for a missing field or one typed null, so callers treat empty
        /// as absent. Nested content, more than 256 characters, or any character below 32 throws
        /// and fails the whole file review.
        /// </summary>
        private static string Text(XElement node, string name) { XElement value = Field(node, name); if (value == null || (string)value.Attribute("type") == "null") return ""; if (value.HasElements || value.Value.Length > 256 || value.Value.Any(c => c < 32)) throw new FormatException("Invalid saved field " + name); return value.Value; }
        /// <summary>
        /// A missing optional field yields no rows. Otherwise the field must be typed array with at
        /// most 256 children, and only the children named item are returned.
        /// </summary>
        private static IEnumerable<XElement> Array(XElement root, string name, bool optional = false) { XElement value = Field(root, name, !optional); if (value == null && optional) return Enumerable.Empty<XElement>(); if ((string)value.Attribute("type") != "array" || value.Elements().Count() > 256) throw new FormatException("Invalid/oversized " + name); return value.Elements("item"); }
        /// <summary>
        /// The identities set is shared by every row of one file, so a repeated StrategyId,
        /// OrderId, ClientId or PositionId on a later row adds a note instead of throwing. Issue
        /// starts with a fixed caveat and collects appended notes.
        /// </summary>
        private static LegacyStrategyReviewRow Row(XElement row, string kind, HashSet<string> identities)
        {
            if ((string)row.Attribute("type") != "object") throw new FormatException("Invalid saved strategy row"); LegacyStrategyReviewRow result = new LegacyStrategyReviewRow { Kind = kind, Symbol = Text(row, "Symbol"), SavedPhase = Text(row, "Phase"), Issue = "Saved evidence only; native state unverified. No import/resume." };
            // Keys carry the field name, so StrategyId 7 and OrderId 7 do not collide; the other
            // names here are listed but not checked for duplicates. For example, two rows that
            // both hold OrderId=9 get the duplicate note only on the second row.
            var ids = new List<string>(); foreach (string name in new[] { "StrategyId", "OrderId", "ClientId", "PreviousOrder", "PreviousClient", "PositionId", "LocalId", "Run" }) { string value = Text(row, name); if (value.Length > 0) { if (name == "StrategyId" || name == "OrderId" || name == "ClientId" || name == "PositionId") { if (!identities.Add(name + ":" + value)) result.Issue += " Duplicate saved identity; unresolved."; } ids.Add(name + "=" + value); } }
            // Child IDs get the same nesting, length and control-character checks as Text but are
            // never added to the duplicate set.
            XElement children = Field(row, "ChildIds"); if (children != null) { if ((string)children.Attribute("type") != "array" || children.Elements().Count() > 256) throw new FormatException("Invalid child identities"); foreach (XElement child in children.Elements("item")) { if (child.HasElements || child.Value.Length > 256 || child.Value.Any(c => c < 32)) throw new FormatException("Invalid child ID"); ids.Add("ChildId=" + child.Value); } }
            result.SavedIds = string.Join("; ", ids); if (ids.Count == 0) result.Issue += " Native IDs unavailable.";
            if (result.Symbol.Length == 0 || result.SavedPhase.Length == 0) result.Issue += " Missing symbol/phase.";
            // Only the exact strings 1 or 2 count as known for mode and side. Anything else,
            // including empty, adds a note and no default is chosen.
            string mode = Text(row, "Mode"), side = Text(row, "Side"); if ((mode != "1" && mode != "2") || (side != "1" && side != "2")) result.Issue += " Mode/leg unknown; never inferred.";
            var settings = new List<string>(); foreach (string name in new[] { "Mode", "Side", "Quantity", "ExecutedQuantity", "InitialBid", "Price", "PreviousPrice", "Ceiling", "MaxPrice", "ManualTakeProfit", "TpPercent", "SlPercent", "Entry", "InitialTake", "Best", "Stop", "Take", "StopBasis", "TakeBasis", "Trailing", "Decay", "Activation", "Distance", "Delay", "Target", "Duration", "Offset", "Timeout", "Started", "Deadline", "StartedMs", "DeadlineMs", "Revision", "QuoteMs", "StopRequested", "Protected", "SawPosition", "ChildrenConfirmed" }) { string value = Text(row, name); if (value.Length > 0) settings.Add(name + "=" + value); }
            // The nested settings object is optional and may be typed null; any other type that is
            // not object throws.
            XElement childSettings = Field(row, "Settings"); if (childSettings != null && (string)childSettings.Attribute("type") != "null") { if ((string)childSettings.Attribute("type") != "object") throw new FormatException("Invalid saved Chase settings"); foreach (string name in new[] { "OffsetPercent", "MaxRisePercent", "TimeoutSeconds", "CommonPolicy" }) { string value = Text(childSettings, name); if (value.Length > 0) settings.Add(name + "=" + value); } }
            result.SavedSettings = string.Join("; ", settings); return result;
        }
        /// <summary>
        /// Failures never reach the caller. A missing file or directory returns early with a status
        /// only, and any other exception ends in a Needs review status with an empty row list.
        /// </summary>
        public static LegacyStrategyFileReview Read(LegacyStrategyReviewSource source)
        {
            LegacyStrategyFileReview result = new LegacyStrategyFileReview { Source = source }; try
            {
                // The cap is 64 KB for the single-entry Chase kind and 1 MB for every other kind.
                int maxBytes = source.Kind == LegacyStrategyFileKind.BingXChase ? 65536 : 1048576; byte[] bytes;
                try
                {
                    // These share flags let other processes keep writing to or deleting the file
                    // during the read, so its length can change after the check below.
                    using (FileStream stream = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        if (stream.Length > maxBytes) throw new InvalidDataException("Saved file exceeds review size limit.");
                        // Each read asks for at most maxBytes + 1 minus what is already buffered,
                        // so a file that grew is caught by reading one byte past the cap. With a
                        // cap of 65536, once 65536 bytes are buffered the next request is for 1
                        // byte, and receiving it throws.
                        using (MemoryStream memory = new MemoryStream()) { byte[] chunk = new byte[4096]; int n; while ((n = stream.Read(chunk, 0, Math.Min(chunk.Length, maxBytes + 1 - (int)memory.Length))) > 0) { memory.Write(chunk, 0, n); if (memory.Length > maxBytes) throw new InvalidDataException("Saved file grew beyond review limit."); } bytes = memory.ToArray(); }
                    }
                }
                catch (FileNotFoundException) { result.Status = "No saved file. This does not prove native automation stopped."; return result; }
                catch (DirectoryNotFoundException) { result.Status = "No saved directory. Native state remains unverified."; return result; }
                // The hash covers the raw bytes before decoding, so it matches the file on disk,
                // including any byte order mark.
                using (SHA256 sha = SHA256.Create()) result.Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                // The strict decoder throws on invalid UTF-8 instead of substituting characters,
                // and a leading byte order mark is stripped before parsing.
                XElement root = NativeJson.Parse(new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF')); if ((string)root.Attribute("type") != "object") throw new FormatException("Invalid root object");
                var rows = new List<LegacyStrategyReviewRow>(); var identities = new HashSet<string>();
                if (source.Kind == LegacyStrategyFileKind.Bybit)
                {
                    // This journal kind must have no Version field, and every entry must carry the
                    // account under review.
                    if (Field(root, "Version") != null) throw new FormatException("Unsupported Bybit journal version");
                    foreach (XElement row in Array(root, "Entries")) { if (Text(row, "Account") != source.Account) throw new FormatException("Saved account mismatch"); rows.Add(Row(row, "Bybit native Chase", identities)); }
                }
                else
                {
                    // The environment becomes the text of a boolean so it can be compared with the
                    // saved Demo value.
                    string version = Text(root, "Version"); string environment = source.Context.Connection.Venue.Environment == Lynx.Trading.ExchangeEnvironment.Testnet ? "true" : "false";
                    // Both fields are required. Version must be a number equal to 1 or 2, Demo
                    // must be a boolean that matches the current environment, and Account must
                    // match the source.
                    if ((string)Field(root, "Version", true).Attribute("type") != "number" || (string)Field(root, "Demo", true).Attribute("type") != "boolean" || ((version != "1" && version != "2") || Text(root, "Account") != source.Account || Text(root, "Demo") != environment)) throw new FormatException("Saved schema/account/environment mismatch");
                    // Entry must be present but may be null, which gives an empty row list rather
                    // than an error.
                    if (source.Kind == LegacyStrategyFileKind.BingXChase) { XElement row = Field(root, "Entry", true); if ((string)row.Attribute("type") != "null") rows.Add(Row(row, "BingX Chase", identities)); }
                    else
                    {
                        foreach (XElement row in Array(root, "Items")) rows.Add(Row(row, "BingX local dynamic exit", identities));
                        // Entries is required only for version 1 and may be absent in version 2.
                        foreach (XElement row in Array(root, "Entries", version == "1")) rows.Add(Row(row, "BingX entry preset", identities));
                    }
                }
                // This is reached only after every row parses; a single bad row sends control to
                // the catch, which discards all rows.
                result.Rows = rows.AsReadOnly(); result.Status = "Read-only saved snapshot. Actual native state unknown; originals retained.";
            }
            catch (Exception error) { result.Rows = System.Array.Empty<LegacyStrategyReviewRow>(); result.Status = "Needs review: " + error.Message; }
            return result;
        }
        /// <summary>
        /// This fixed guidance is appended to the end of every report.
        /// </summary>
        public static string ManualRecovery { get { return "Use the original exchange account and environment. Inspect exact saved strategy/child/position IDs in the exchange UI. If you intend to stop/cancel there, do it explicitly, then verify final native status and remaining exposure. Missing IDs or an empty list do not prove flat/stopped. Common mode never imports or resumes these rows; start a new common strategy only after fresh compatible position/protection proof. Keep every original file."; } }
        /// <summary>
        /// Writes one header, then for each file a venue line, its path, status and hash, followed
        /// by four lines per row.
        /// </summary>
        public static string Report(IEnumerable<LegacyStrategyFileReview> files)
        {
            StringBuilder text = new StringBuilder("SAVED LEGACY STRATEGIES / READ ONLY / ACTUAL NATIVE STATE UNVERIFIED\n");
            foreach (LegacyStrategyFileReview file in files)
            {
                text.AppendLine(file.Source.Context.Connection.Venue.Exchange + " / " + file.Source.Context.Connection.Venue.Environment + " / " + file.Source.Kind);
                text.AppendLine(file.Source.Path).AppendLine(file.Status).AppendLine("SHA256: " + file.Sha256);
                foreach (LegacyStrategyReviewRow row in file.Rows) text.AppendLine(row.Kind + " / " + row.Symbol + " / saved phase " + row.SavedPhase).AppendLine(row.SavedIds).AppendLine(row.SavedSettings).AppendLine(row.Issue);
            }
            return text.AppendLine(ManualRecovery).ToString();
        }
    }
    /// <summary>
    /// Copies legacy trading files byte for byte into a content-addressed archive without
    /// interpreting their contents.
    /// </summary>
    internal static class LegacyTradingMigration
    {
        private const int MaxBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Paths are relative to the storage root. Their order fixes the set string and therefore
        /// the manifest name.
        /// </summary>
        private static readonly string[] Sources = new[] { "user_data/settings/trade_settings_json.txt", "user_data/settings/open_trade_state_json.txt", "user_data/paper_trades.tsv", "paper_trades.csv" };
        [Serializable] internal sealed class Entry { public string source, sha256; public bool present; public int bytes; public string disposition = "ReviewOnly_NoFinancialImport"; }
        [Serializable] internal sealed class Manifest { public string sourceSetHash; public bool atomicFinancialSnapshot; public Entry[] entries; public int schema = 1; public string financialContract = "1.5", authority = "LegacySourceReviewOnly", targetContext = "Unresolved_NotImported"; }
        /// <summary>
        /// Returns the manifest path. A rerun with unchanged sources finds the same manifest and
        /// blobs and writes nothing, while changed sources produce a new set hash and a new
        /// manifest beside the old ones.
        /// </summary>
        internal static string Preserve(string storageRoot)
        {
            storageRoot = Path.GetFullPath(storageRoot);
            string root = Path.Combine(storageRoot, "contract-execution", "legacy-lineage-v1"); Directory.CreateDirectory(root);
            // The lock is held for the whole run with no sharing, so a concurrent call fails to
            // open it and throws instead of interleaving writes.
            using (FileStream writer = new FileStream(Path.Combine(root, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var entries = new List<Entry>(); var blobs = new List<byte[]>();
                foreach (string source in Sources)
                {
                    string path = Path.Combine(storageRoot, source); byte[] bytes = null;
                    // The whole file goes into a buffer of exactly its length. A read that returns
                    // 0 before the buffer is full throws EndOfStreamException.
                    if (File.Exists(path)) using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (input.Length > MaxBytes) throw new IOException("Legacy source exceeds bounded migration size: " + source); bytes = new byte[(int)input.Length]; int offset = 0; while (offset < bytes.Length) { int n = input.Read(bytes, offset, bytes.Length - offset); if (n == 0) throw new EndOfStreamException(); offset += n; } }
                    // blobs stays index-aligned with entries and holds null for each missing file.
                    entries.Add(new Entry { source = source, present = bytes != null, bytes = bytes != null ? bytes.Length : 0, sha256 = bytes == null ? null : Hash(bytes) }); blobs.Add(bytes);
                }
                // A missing file adds the MISSING marker, so absence also changes the set hash.
                string set = "legacy-lineage-v1\n"; foreach (Entry entry in entries) set += entry.source + "\t" + (entry.present ? entry.sha256 : "MISSING") + "\n";
                string setHash = Hash(Encoding.UTF8.GetBytes(set)); string manifestText = UnityEngine.JsonUtility.ToJson(new Manifest { sourceSetHash = setHash, entries = entries.ToArray() }, true);
                // The manifest name comes from the set hash, so an existing manifest whose text
                // differs from the one just built is treated as an error.
                string manifest = Path.Combine(root, setHash + ".json"); if (File.Exists(manifest) && File.ReadAllText(manifest, Encoding.UTF8) != manifestText) throw new IOException("Legacy migration manifest mismatch; review preserved lineage.");
                // An existing blob must match both length and hash. A blob may be absent only
                // while no manifest exists, because the manifest is written last and marks a
                // finished run.
                for (int i = 0; i < entries.Count; i++) if (entries[i].present) { string archive = Path.Combine(root, entries[i].sha256 + ".raw"); if (File.Exists(archive)) { FileInfo info = new FileInfo(archive); if (info.Length != blobs[i].Length || Hash(File.ReadAllBytes(archive)) != entries[i].sha256) throw new IOException("Legacy migration source archive is corrupt; original file was preserved."); } else { if (File.Exists(manifest)) throw new IOException("Completed legacy archive is missing a source blob; review required."); WriteImmutable(archive, blobs[i]); } }
                if (!File.Exists(manifest)) WriteImmutable(manifest, new UTF8Encoding(false).GetBytes(manifestText));
                return manifest;
            }
        }
        private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Writes to a uniquely named temp file and then moves it into place; File.Move throws if
        /// the target exists, so nothing is overwritten. The finally block removes the temp file
        /// after any failure.
        /// </summary>
        private static void WriteImmutable(string path, byte[] bytes)
        {
            string partial = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // Flush(true) pushes the bytes to disk before the move.
            try { using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); } File.Move(partial, path); }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
    }
}
