/*
 * Keeps paper-trading checkpoints as length-prefixed frames in one file per context and session.
 * Each frame carries a SHA-256 of its payload and a closing marker, and each payload embeds the
 * hash of the frame before it. The constructor derives the file name from a hash of the scope,
 * takes an exclusive lock file, opens the ledger and replays every frame through ReadAll and
 * Decode, so latest and previousHash match the file's last frame. Commit appends a frame under
 * gate only when the caller's expected revision matches. Any write failure poisons the store, so
 * Require rejects every later call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Persistence
{
    public sealed class FilePaperLedgerStore : IPaperLedgerStore, IDisposable, IPaperLedgerIntentCodec
    {
        private readonly object gate = new object();
        private readonly Action<string> commitProbe;
        private FileStream lease;
        private FileStream stream;
        /// <summary>
        /// Hash of the last frame read or written; the first frame's payload must carry this
        /// initial 32-byte value as its parent.
        /// </summary>
        private byte[] previousHash = new byte[32];
        /// <summary>
        /// Set only when an append or flush throws and never cleared here, so a poisoned instance
        /// stays unusable until a new store is opened.
        /// </summary>
        private bool poisoned;
        private bool disposed;
        private PaperLedgerCheckpoint latest;
        public TradingContext Context { get; }
        public string SessionId { get; }
        public string DataPath { get; }
        public FilePaperLedgerStore(string directory, TradingContext context, string sessionId, Action<string> commitProbe = null, bool requireExisting = false)
        {
            // Only Paper mode is accepted, and session ids are limited to 64 characters.
            if (string.IsNullOrWhiteSpace(directory) || !context.IsValid || context.Mode != TradingMode.Emulation || string.IsNullOrWhiteSpace(sessionId) || sessionId.Length > 64) throw new ArgumentException("Invalid Paper ledger scope.");
            Context = context; SessionId = sessionId; this.commitProbe = commitProbe;
            byte[] scope;
            using (var scopeBytes = new MemoryStream())
            using (var writer = new BinaryWriter(scopeBytes, Encoding.UTF8, true)) { WriteContext(writer, context); writer.Write(sessionId); scope = scopeBytes.ToArray(); }
            Directory.CreateDirectory(directory);
            // The file name is the hex SHA-256 of the scope, so each context and session pair gets
            // its own ledger file.
            DataPath = Path.Combine(Path.GetFullPath(directory), BitConverter.ToString(Hash(scope)).Replace("-", "") + ".paper-v1.ledger");
            bool existed = File.Exists(DataPath);
            // During restoration a missing ledger is an error rather than a reason to start a
            // fresh one.
            if (requireExisting && !existed) throw new FileNotFoundException("Declared Paper ledger is missing; restoration cannot initialize funds.", DataPath);
            try
            {
                // The lock file is opened with FileShare.None, so a second store on the same scope
                // fails here; the ledger stream below still lets readers in.
                lease = new FileStream(DataPath + ".writer-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                stream = new FileStream(DataPath, requireExisting ? FileMode.Open : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough);
                // An empty file left over from an earlier run is rejected rather than treated as a
                // new session.
                if (existed && stream.Length == 0) throw new InvalidDataException("Existing empty Paper ledger is ambiguous; explicit new session required.");
                ReadAll();
            }
            catch { stream?.Dispose(); lease?.Dispose(); throw; }
        }
        /// <summary>
        /// The intent codec members only delegate to FileExecutionJournal's paper encoders.
        /// </summary>
        public byte[] EncodeCommand(ExecutionCommand c) => FileExecutionJournal.EncodePaperCommand(c);
        public ExecutionCommand DecodeCommand(byte[] bytes) => FileExecutionJournal.DecodePaperCommand(bytes);
        public byte[] EncodeProtection(PositionProtectionIntent i) => FileExecutionJournal.EncodePaperProtection(i);
        public PositionProtectionIntent DecodeProtection(byte[] bytes) => FileExecutionJournal.DecodePaperProtection(bytes);
        public PaperLedgerCheckpoint Load() { lock (gate) { Require(); return latest; } }
        public void Commit(long expectedRevision, PaperLedgerCheckpoint checkpoint)
        {
            lock (gate)
            {
                Require();
                // For example, if latest is revision 3, the caller must pass 3, the checkpoint
                // must be revision 4 or higher, and its clock must not go backwards; the first
                // commit expects 0.
                if (checkpoint == null || !checkpoint.Context.Equals(Context) || checkpoint.SessionId != SessionId || expectedRevision != (latest?.Revision ?? 0) || checkpoint.Revision <= expectedRevision || (latest != null && checkpoint.ClockMilliseconds < latest.ClockMilliseconds)) throw new InvalidOperationException("Paper ledger revision/scope conflict.");
                // The payload embeds the current parent hash, and frameHash becomes the parent for
                // the next frame.
                byte[] payload = Encode(checkpoint, previousHash), frameHash = Hash(payload);
                try
                {
                    stream.Position = stream.Length;
                    // Frame layout is an int32 length, the payload, a 32-byte hash and an int32
                    // marker; the writer leaves the stream open.
                    using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) { writer.Write(payload.Length); writer.Write(payload); writer.Write(frameHash); writer.Write(0x50434D54); writer.Flush(); }
                    commitProbe?.Invoke("before_flush");
                    // Flush(true) forces the bytes to disk, not just to the OS cache.
                    stream.Flush(true);
                    commitProbe?.Invoke("after_flush");
                }
                catch { poisoned = true; throw; }
                // In-memory state moves forward only after a successful flush; on failure the
                // store is poisoned instead.
                latest = checkpoint; previousHash = frameHash;
            }
        }
        private void ReadAll()
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                while (stream.Position < stream.Length)
                {
                    if (stream.Length - stream.Position < 4) throw new InvalidDataException("Truncated Paper ledger.");
                    // The remaining length must cover the payload plus 36 bytes (32 for the hash
                    // and 4 for the marker); for example, size 100 needs 136 bytes left.
                    int size = reader.ReadInt32(); if (size <= 0 || size > 16781312 || stream.Length - stream.Position < size + 36L) throw new InvalidDataException("Invalid/truncated Paper ledger frame.");
                    byte[] payload = reader.ReadBytes(size), actual = reader.ReadBytes(32), expected = Hash(payload);
                    if (!Equal(actual, expected) || reader.ReadInt32() != 0x50434D54) throw new InvalidDataException("Paper ledger checksum/commit mismatch.");
                    // Decode has already checked the lineage against previousHash, and revisions
                    // must strictly increase from frame to frame.
                    var c = Decode(payload); if (c.Revision <= (latest?.Revision ?? 0)) throw new InvalidDataException("Paper ledger revision regression.");
                    latest = c; previousHash = actual;
                }
            }
        }
        private byte[] Encode(PaperLedgerCheckpoint c, byte[] parent)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    // Encode always writes execution version 1.7.0, while Decode also accepts
                    // 1.6.0.
                    w.Write("MELROVIO-PAPER-LEDGER"); w.Write("1.0.0"); w.Write("1.7.0");
                    WriteContext(w, c.Context); w.Write(c.SessionId); w.Write(parent);
                    w.Write(c.Revision); w.Write(c.ClockMilliseconds); w.Write(c.TransactionId); w.Write(c.StateVersion);
                    var state = c.CopyState(); w.Write(state.Length); w.Write(state);
                }
                return ms.ToArray();
            }
        }
        private PaperLedgerCheckpoint Decode(byte[] payload)
        {
            try
            {
                using (var ms = new MemoryStream(payload))
                using (var r = new BinaryReader(ms, Encoding.UTF8, true))
                {
                    if (r.ReadString() != "MELROVIO-PAPER-LEDGER" || r.ReadString() != "1.0.0") throw new InvalidDataException("Unsupported Paper ledger version.");
                    string executionVersion = r.ReadString(); if (executionVersion != "1.6.0" && executionVersion != "1.7.0") throw new InvalidDataException("Unsupported Paper execution version.");
                    var context = ReadContext(r); string sid = r.ReadString();
                    if (!context.Equals(Context) || sid != SessionId || !Equal(r.ReadBytes(32), previousHash)) throw new InvalidDataException("Paper ledger identity/hash lineage mismatch.");
                    long rev = r.ReadInt64(), clock = r.ReadInt64(); string transaction = r.ReadString(), version = r.ReadString();
                    // The state blob must fill exactly the rest of the payload, so no trailing
                    // bytes are allowed.
                    int size = r.ReadInt32(); if (size <= 0 || size > 16777216 || ms.Length - ms.Position != size) throw new InvalidDataException("Invalid Paper state length.");
                    return new PaperLedgerCheckpoint(context, sid, rev, clock, transaction, version, r.ReadBytes(size));
                }
            }
            catch (InvalidDataException) { throw; } catch (Exception exception) { throw new InvalidDataException("Corrupt Paper ledger.", exception); }
        }
        /// <summary>
        /// The disposed check comes before the poisoned check.
        /// </summary>
        private void Require() { if (disposed) throw new ObjectDisposedException(nameof(FilePaperLedgerStore)); if (poisoned) throw new IOException("Paper ledger writer poisoned; recovery required."); }
        /// <summary>
        /// Dispose can safely be called more than once, and the finally block releases the lock
        /// file even if closing the ledger throws.
        /// </summary>
        public void Dispose() { lock (gate) { if (disposed) return; disposed = true; try { stream?.Dispose(); } finally { lease?.Dispose(); } } }
        private static byte[] Hash(byte[] value) { using (var sha = SHA256.Create()) return sha.ComputeHash(value); }
        private static bool Equal(byte[] a, byte[] b) { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
        private static void WriteContext(BinaryWriter w, TradingContext c) { w.Write(c.Connection.Venue.Exchange); w.Write((int)c.Connection.Venue.Environment); w.Write(c.Connection.ProfileId); w.Write((int)c.Mode); }
        /// <summary>
        /// Fields are read in the same order WriteContext writes them; C# evaluates the nested
        /// arguments from left to right.
        /// </summary>
        private static TradingContext ReadContext(BinaryReader r) => new TradingContext(new ConnectionId(new VenueKey(r.ReadString(), (ExchangeEnvironment)r.ReadInt32()), r.ReadString()), (TradingMode)r.ReadInt32());
    }
}
