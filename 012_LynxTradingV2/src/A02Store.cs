/*
 * Keeps an append-only journal per account of operations that may have been sent, so a restart can
 * recover the last one instead of resending it. The constructor takes an exclusive writer handle
 * and replays the journal; any replay failure poisons the store, after which Append always throws.
 * Each frame is a length, the Encode output and a 32-byte A02Hash checksum, written through to
 * disk. ReadFrame and Decode reverse this and rerun the model constructors, so a damaged or
 * mismatched record fails instead of loading.
 */
using System;

using System.IO;

using System.Text;


using System.Threading.Tasks;



namespace Lynx.TradingV2

{
    public sealed class A02Store : IDisposable

    {

        readonly object io = new object();

        /// <summary>
        /// Held open with FileShare.None for the store's lifetime, so another open of the same
        /// account's writer file fails. Nothing is ever written to it.
        /// </summary>
        readonly FileStream ownership;

        readonly A02Scope scope;

        /// <summary>
        /// 8 MiB together with MaxRecords bounds replay, identity scans and appends.
        /// </summary>
        internal const long MaxJournalBytes = 8L << 20;

        internal const int MaxRecords = 4096;

        bool poisoned, disposed;

        int recordCount;

        public readonly string Path;

        public bool OwnsWriter => ownership != null && !disposed;

        public bool RecoveryFailed => poisoned;

        internal A02Operation Recovered { get; private set; }

        public A02Store(string directory, A02Scope accountScope)

        {

            scope = accountScope ?? throw new ArgumentNullException("accountScope"); Directory.CreateDirectory(directory);

            Path = System.IO.Path.Combine(System.IO.Path.GetFullPath(directory), scope.AccountNamespace + ".a02-v1");

            ownership = new FileStream(Path + ".writer", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

            // Replay errors are caught and recorded as poisoned rather than thrown, so the store
            // still opens but refuses writes, and Recovered stays null.
            try { if (File.Exists(Path)) Recovered = ReadLast(); } catch { poisoned = true; }

        }

        /// <summary>
        /// Returns true if any journaled operation has the same intent id or native client id.
        /// Going over 8 MiB, 4096 records or 500 ms throws instead of answering false.
        /// </summary>
        internal bool IdentityConflict(string id, string proposedNativeClientId) { lock (io) { if (!File.Exists(Path)) return false; using var f = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read); if (f.Length > MaxJournalBytes) throw new IOException("Identity scan journal bound exceeded"); var clock = System.Diagnostics.Stopwatch.StartNew(); int count = 0; while (f.Position < f.Length) { if (++count > MaxRecords || clock.ElapsedMilliseconds >= 500) throw new IOException("Identity scan resource bound exceeded"); var operation = Decode(ReadFrame(f)); if (operation.Capture.ScenarioIntentId == id || operation.Terms.NativeClientId == proposedNativeClientId) return true; } return false; } }

        internal Task<bool> IdentityConflictAsync(string id, string nativeId) => Task.Run(() => IdentityConflict(id, nativeId));

        internal async Task AppendAsync(byte[] payload) => await Task.Run(() => Append(payload)).ConfigureAwait(false);

        /// <summary>
        /// Under the lock, a disposed, poisoned or non-owning store refuses, and the payload must
        /// be 1 to 65536 bytes to match ReadFrame. The extra 36 bytes are the 4-byte length and the
        /// 32-byte checksum. WriteThrough and Flush(true) push the frame to the device before
        /// recordCount rises. Any failure poisons the store, since a partial frame may be on disk.
        /// </summary>
        internal void Append(byte[] payload)

        { lock (io) { if (disposed || poisoned || !OwnsWriter) throw new IOException("Writer/storage unavailable"); try { if (payload.Length < 1 || payload.Length > 65536 || recordCount >= MaxRecords) throw new IOException("A02 frame/record bound"); using (var f = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough)) { if (f.Length + payload.Length + 36L > MaxJournalBytes) throw new IOException("Journal capacity reached; no automatic truncation"); f.Seek(0, SeekOrigin.End); using (var w = new BinaryWriter(f, Encoding.UTF8, true)) { w.Write(payload.Length); w.Write(payload); w.Write(A02Hash.Bytes(payload)); w.Flush(); } f.Flush(true); recordCount++; } } catch { poisoned = true; throw; } } }

        /// <summary>
        /// Replays every frame and returns the last; an empty file throws. Each record must match
        /// this account namespace and be PossibleSend. The same intent needs a higher revision, and
        /// a new intent needs the previous record Released. Example: X r1, X r2 released, Y r1
        /// loads, while X r1 then Y r1 throws. Sets recordCount for Append's limit.
        /// </summary>
        A02Operation ReadLast()

        { A02Operation last = null; using var f = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read); if (f.Length == 0) throw new InvalidDataException("Ambiguous empty claim file"); if (f.Length > MaxJournalBytes) throw new InvalidDataException("Recovery byte bound exceeded"); int count = 0; while (f.Position < f.Length) { if (++count > MaxRecords) throw new InvalidDataException("A02 recovery bound exceeded"); var current = Decode(ReadFrame(f)); if (current.Capture.Scope.AccountNamespace != scope.AccountNamespace || !current.PossibleSend) throw new InvalidDataException("Snapshot account/marker mismatch"); if (last != null && (last.Capture.ScenarioIntentId == current.Capture.ScenarioIntentId ? current.Revision <= last.Revision : !last.Released)) throw new InvalidDataException("Snapshot revision/admission conflict"); last = current; } recordCount = count; return last; }

        /// <summary>
        /// Needs 4 header bytes, a length of 1 to 65536, that many bytes plus 32 left, and a
        /// matching checksum, so a tail cut short fails here. The stream stays open for the next
        /// frame.
        /// </summary>
        static byte[] ReadFrame(Stream s) { using (var r = new BinaryReader(s, Encoding.UTF8, true)) { if (s.Length - s.Position < 4) throw new InvalidDataException("Torn header"); int n = r.ReadInt32(); if (n < 1 || n > 65536 || s.Length - s.Position < n + 32L) throw new InvalidDataException("Torn/bounded frame"); byte[] payload = r.ReadBytes(n), stored = r.ReadBytes(32), hash = A02Hash.Bytes(payload); for (int i = 0; i < 32; i++) if (stored[i] != hash[i]) throw new InvalidDataException("Checksum mismatch"); return payload; } }

        /// <summary>
        /// Only a PossibleSend operation with terms and revision of at least 1 is encoded. Fields
        /// are written in the exact order Decode reads them, and the last three exist only in the
        /// LYNX-A02-2 layout.
        /// </summary>
        internal static byte[] Encode(A02Operation o)

        { if (o.Terms == null || !o.PossibleSend || o.Revision < 1) throw new InvalidOperationException("Only PossibleSend aggregate is durable"); using (var m = new MemoryStream()) using (var w = new BinaryWriter(m, Encoding.UTF8, true)) { var c = o.Capture; w.Write("LYNX-A02-2"); w.Write(c.ScenarioIntentId); w.Write(c.Scope.AccountUid); w.Write(c.Scope.Environment); w.Write(c.Scope.Symbol); w.Write(c.Price); w.Write(c.NotionalUsdt); w.Write(c.TakeProfit); w.Write(c.StopLoss); w.Write((int)c.TpBasis); w.Write((int)c.SlBasis); w.Write(c.CapturedAt); w.Write(c.SettingsRevision); w.Write(c.BudgetRevision); var t = o.Terms; w.Write(t.Quantity); w.Write(t.Reservation); w.Write(t.RulesFingerprint); w.Write(t.PositionIdx); w.Write(t.Digest); w.Write(t.NativeClientId); w.Write(o.Reservation); w.Write(o.Revision); w.Write(o.PossibleSend); w.Write((int)o.State); w.Write((int)o.Receipt); w.Write(o.NativeOrderId); w.Write(o.BundleId); w.Write(o.PolicyVersion); w.Write(o.SourceFence); w.Write(o.SourceRevision); w.Write(o.Filled); w.Write(o.AveragePrice); w.Write(o.PositionQuantity); w.Write(o.TpCovered); w.Write(o.SlCovered); w.Write(o.Released); w.Write(o.Message); w.Write(o.PositionAveragePrice); w.Write((int)o.Reconciliation); w.Write(o.TerminalReads); w.Flush(); return m.ToArray(); } }

        /// <summary>
        /// Accepts both layouts and leaves the last three fields at their defaults for LYNX-A02-1.
        /// Scope, capture and terms go through their constructors, and the stored Digest and
        /// NativeClientId must equal the recomputed ones. Every byte must be consumed, and counts,
        /// amounts and enum values must be in range.
        /// </summary>
        internal static A02Operation Decode(byte[] bytes)

        { using (var m = new MemoryStream(bytes)) using (var r = new BinaryReader(m, Encoding.UTF8)) { string schema = r.ReadString(); if (schema != "LYNX-A02-1" && schema != "LYNX-A02-2") throw new InvalidDataException("Unsupported A02 schema"); string id = r.ReadString(); var s = new A02Scope(r.ReadString(), r.ReadString(), r.ReadString()); var c = new CapturedRequest(id, s, r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(), (A02Basis)r.ReadInt32(), (A02Basis)r.ReadInt32(), r.ReadDouble(), r.ReadString(), r.ReadString()); var t = new PreparedTerms(c, r.ReadDecimal(), r.ReadDecimal(), r.ReadString(), r.ReadInt32()); if (t.Digest != r.ReadString() || t.NativeClientId != r.ReadString() || t.Quantity <= 0 || t.Reservation <= 0) throw new InvalidDataException("Identity/digest conflict"); var o = new A02Operation { Capture = c, Terms = t, Reservation = r.ReadDecimal(), Revision = r.ReadInt64(), PossibleSend = r.ReadBoolean(), State = (A02State)r.ReadInt32(), Receipt = (A02ReceiptKind)r.ReadInt32(), NativeOrderId = r.ReadString(), BundleId = r.ReadString(), PolicyVersion = r.ReadString(), SourceFence = r.ReadString(), SourceRevision = r.ReadInt64(), Filled = r.ReadDecimal(), AveragePrice = r.ReadDecimal(), PositionQuantity = r.ReadDecimal(), TpCovered = r.ReadDecimal(), SlCovered = r.ReadDecimal(), Released = r.ReadBoolean(), Message = r.ReadString() }; if (schema == "LYNX-A02-2") { o.PositionAveragePrice = r.ReadDecimal(); o.Reconciliation = (A02Reconciliation)r.ReadInt32(); o.TerminalReads = r.ReadInt32(); } if (o.PositionAveragePrice < 0 || !Enum.IsDefined(typeof(A02Reconciliation), o.Reconciliation) || o.TerminalReads < 0 || o.TerminalReads > 5) throw new InvalidDataException("Invalid outcome integrity"); if (m.Position != m.Length || !o.PossibleSend || o.Revision < 1 || !Enum.IsDefined(typeof(A02State), o.State) || !Enum.IsDefined(typeof(A02ReceiptKind), o.Receipt) || o.Reservation < 0 || o.Filled < 0 || o.Filled > t.Quantity || o.PositionQuantity < 0 || o.AveragePrice < 0 || o.TpCovered < 0 || o.SlCovered < 0 || string.IsNullOrEmpty(o.PolicyVersion) || string.IsNullOrEmpty(o.SourceFence)) throw new InvalidDataException("Invalid snapshot integrity"); return o; } }

        /// <summary>
        /// Safe to call more than once. Releasing the writer handle makes OwnsWriter false, so
        /// later Append calls throw.
        /// </summary>
        public void Dispose() { lock (io) { if (disposed) return; disposed = true; ownership.Dispose(); } }

    }

}
