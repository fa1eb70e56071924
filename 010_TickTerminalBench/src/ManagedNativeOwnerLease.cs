/*
 * Holds an exclusive, durably stored ownership claim for one Real-mode trading context before live
 * trading starts. The constructor first takes an exclusive file lock. It then reconciles any
 * earlier ownership record (the pin) and its execution journal through the caller's validateStore
 * callback. Finally it writes a new pin with the next revision and, on first use, a fixed marker
 * file. Every pin write goes through Persist, which writes a temporary file, swaps it in and reads
 * it back through the strict ReadPin parser. TryReleaseClean records a clean hand-off, while
 * Revoke and Dispose change only in-memory flags and the file lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using Lynx.Trading;
using Lynx.Trading.Persistence;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench
{
    /// <summary>
    /// A lease stops being current once it is revoked, released, disposed or hits a storage
    /// failure, but the lock file stays held until Dispose even after revocation.
    /// </summary>
    internal sealed class ManagedNativeOwnerLease : IDisposable
    {
        private readonly string pinPath;
        /// <summary>
        /// Opened with FileShare.None, so a second lease on the same ownership directory cannot
        /// open it until this one is disposed; only Dispose or a failed constructor releases it.
        /// </summary>
        private readonly FileStream processLock;
        /// <summary>
        /// In-memory copy of the last pin this lease wrote; TryReleaseClean compares the file's
        /// revision against it before advancing it.
        /// </summary>
        private Pin pin;
        /// <summary>
        /// These int flags are set to 1 through Interlocked and read through Volatile, so other
        /// threads can check them without taking the gate.
        /// </summary>
        private int revoked;
        private int disposed;
        /// <summary>
        /// Once set, TryReleaseClean always returns false; any failed Persist or release sets it.
        /// </summary>
        private int storageFault;
        /// <summary>
        /// Serializes TryReleaseClean against Dispose.
        /// </summary>
        private readonly object gate = new object();

        internal ManagedNativeOwnerLease(
            TradingContext context,
            string journalDirectory,
            string ownershipDirectory,
            Action<TradingContext,string> validateStore)
        {
            // Only a valid Real-mode context for the one supported exchange code is accepted,
            // matching what PinContext rebuilds from a stored pin.
            if (!context.IsValid || context.Mode != TradingMode.Real ||
                context.Connection.Venue.Exchange != "BINGX") throw new ArgumentException("Only a managed Real BingX owner can acquire this lease.");
            if (validateStore == null) throw new ArgumentNullException("validateStore");
            Context = context;
            // Set before Persist runs, because Persist verifies the written pin against Context
            // and JournalPath.
            JournalPath = new FileExecutionJournal(journalDirectory).DataPath(context);
            string absoluteOwnershipDirectory = Path.GetFullPath(ownershipDirectory);
            Directory.CreateDirectory(absoluteOwnershipDirectory);
            pinPath = Path.Combine(absoluteOwnershipDirectory, "owner-pin.json");
            // Taken before any pin or marker is read, so the checks and writes below run while no
            // other lease holds this directory.
            processLock = new FileStream(Path.Combine(absoluteOwnershipDirectory, "owner.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                string scopeMarker = Path.Combine(absoluteOwnershipDirectory, "owner-scope-established");
                // The marker is only written after a pin has been persisted, so a marker without a
                // pin means the pin file is gone, and acquisition is refused instead of restarting
                // at revision 1.
                if (File.Exists(scopeMarker))
                {
                    byte[] expected = Encoding.ASCII.GetBytes("lynx-managed-bingx-owner-v1\n");
                    // The length is checked first, so a marker of the wrong size is rejected
                    // without being read as text.
                    if (new FileInfo(scopeMarker).Length != expected.Length ||
                        File.ReadAllText(scopeMarker, Encoding.ASCII) != "lynx-managed-bingx-owner-v1\n")
                        throw new InvalidDataException("Corrupt managed ownership initialization marker.");
                    if (!File.Exists(pinPath))
                        throw new InvalidDataException("Restore missing original ownership metadata before trading.");
                }
                // Stays 0 in a fresh directory, so the first pin gets revision 1.
                long revision = 0L;
                if (File.Exists(pinPath))
                {
                    Pin current = ReadPin(pinPath);
                    TradingContext persisted = PinContext(current);
                    // The environment must match in every case, since CanonicalDirectory keeps one
                    // directory per environment; a different profile is allowed only when the old
                    // pin is ReleasedClean.
                    if (persisted.Connection.Venue.Environment != context.Connection.Venue.Environment)
                        throw new InvalidDataException("Ownership environment changed.");
                    ValidateJournalAddress(persisted, current.Journal);
                    if (!File.Exists(current.Journal)) throw new InvalidDataException("Restore the original managed execution journal before trading.");
                    // An unfinished (Pinned) owner must come back with the same context and
                    // journal, so its pending operations are checked against the journal they were
                    // written to.
                    if (current.State == "Pinned" && (!persisted.Equals(context) || !SamePath(current.Journal, JournalPath)))
                        throw new InvalidOperationException("Restore the original BingX profile and journal to verify unfinished managed operations.");
                    // The previous owner's journal is validated even when ownership passes to a
                    // new profile, and any exception from the callback aborts acquisition.
                    validateStore(persisted, current.Journal);
                    revision = current.Revision;
                }
                // The callback then runs for the new owner, and the journal file must exist once
                // it returns or acquisition fails.
                validateStore(context, JournalPath);
                if (!File.Exists(JournalPath)) throw new InvalidDataException("Managed execution journal was not durably initialized.");
                // Worked revision: a released pin at revision 2 leads to a new Pinned pin at
                // revision 3; checked makes a long overflow throw instead of wrapping.
                pin = new Pin { Schema = 1, Exchange = "BINGX", Environment = (int)context.Connection.Venue.Environment,
                    Profile = context.Connection.ProfileId, Journal = JournalPath, State = "Pinned",
                    Revision = checked(revision + 1L) };
                Persist(pin);
                // Written only after the first successful Persist, with write-through and an
                // explicit flush; CreateNew makes an unexpected existing marker fail rather than
                // be overwritten.
                if (!File.Exists(scopeMarker))
                {
                    using (var marker = new FileStream(scopeMarker, FileMode.CreateNew, FileAccess.Write,
                               FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        byte[] value = Encoding.ASCII.GetBytes("lynx-managed-bingx-owner-v1\n");
                        marker.Write(value, 0, value.Length);
                        marker.Flush(true);
                    }
                }
            }
            catch
            {
                // Marks the lease revoked and releases the lock before rethrowing, so a failed
                // constructor never leaves the directory locked.
                Interlocked.Exchange(ref revoked, 1);
                processLock.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Uses the per-environment canonical directory, so all leases for one environment contend
        /// for the same lock file.
        /// </summary>
        public static ManagedNativeOwnerLease Acquire(TradingContext context, string journalDirectory,
            Action<TradingContext,string> validateStore)
        {
            return new ManagedNativeOwnerLease(context, journalDirectory,
                CanonicalDirectory(context.Connection.Venue.Environment), validateStore);
        }

        /// <summary>
        /// Returns true only if a Pinned record for exactly this context exists and its journal
        /// sits at the expected path. It returns false for other contexts, released pins or no pin
        /// at all. It throws when the marker exists without a pin, or when the pinned journal has
        /// moved or is missing. It reads the files without taking the lock.
        /// </summary>
        internal static bool HasOriginalPinnedRecovery(TradingContext context,
            string journalDirectory, string ownershipDirectory)
        {
            if (!context.IsValid || context.Mode != TradingMode.Real ||
                context.Connection.Venue.Exchange != "BINGX") return false;
            string path = Path.Combine(Path.GetFullPath(ownershipDirectory), "owner-pin.json");
            if (!File.Exists(path))
            {
                if (File.Exists(Path.Combine(ownershipDirectory, "owner-scope-established"))) throw new InvalidDataException("Restore missing original managed ownership metadata.");
                return false;
            }
            Pin value = ReadPin(path);
            if (value.State != "Pinned" || !PinContext(value).Equals(context)) return false;
            if (!SamePath(value.Journal, new FileExecutionJournal(journalDirectory).DataPath(context)))
                throw new InvalidDataException("Restore the original managed execution journal location.");
            if (!File.Exists(value.Journal)) throw new InvalidDataException("Restore the original managed execution journal.");
            return true;
        }

        /// <summary>
        /// Compares normalized full paths ignoring case, so differently written paths to the same
        /// file count as equal.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }

        public TradingContext Context { get; private set; }
        public string JournalPath { get; private set; }
        /// <summary>
        /// False after Revoke, a successful TryReleaseClean, a storage fault or Dispose.
        /// </summary>
        public bool IsCurrent { get { return Volatile.Read(ref revoked) == 0 && Volatile.Read(ref disposed) == 0; } }

        /// <summary>
        /// Only Mainnet and Testnet map to a directory; any other value throws.
        /// </summary>
        public static string CanonicalDirectory(ExchangeEnvironment environment)
        {
            if (environment != ExchangeEnvironment.Mainnet && environment != ExchangeEnvironment.Testnet)
                throw new ArgumentException("Unknown ownership environment.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lynx", "managed-execution-ownership", "v1", "bingx",
                environment == ExchangeEnvironment.Mainnet ? "mainnet" : "testnet");
        }

        /// <summary>
        /// Every member is required, so deserialization fails when a field is absent; ReadPin also
        /// rejects extra fields and wrong JSON types before deserializing.
        /// </summary>
        [DataContract]
        private sealed class Pin
        {
            [DataMember(IsRequired = true)] public int Schema;
            [DataMember(IsRequired = true)] public string Exchange;
            /// <summary>
            /// Holds the integer value of ExchangeEnvironment.
            /// </summary>
            [DataMember(IsRequired = true)] public int Environment;
            [DataMember(IsRequired = true)] public string Profile;
            [DataMember(IsRequired = true)] public string Journal;
            /// <summary>
            /// ReadPin accepts only Pinned and ReleasedClean.
            /// </summary>
            [DataMember(IsRequired = true)] public string State;
            /// <summary>
            /// Starts at 1 and rises by one on every write by a lease; an accepted file never holds
            /// zero or a negative value.
            /// </summary>
            [DataMember(IsRequired = true)] public long Revision;
        }

        /// <summary>
        /// Always rebuilds a Real-mode context, the only mode the constructor accepts.
        /// </summary>
        private static TradingContext PinContext(Pin value)
        {
            return new TradingContext(new ConnectionId(new VenueKey(value.Exchange,
                (ExchangeEnvironment)value.Environment), value.Profile), TradingMode.Real);
        }

        /// <summary>
        /// Requires a rooted path of at most 4096 characters that is already in normalized full
        /// form. It must also equal the journal data path this context would get in that same
        /// directory, which binds the journal file to its owner.
        /// </summary>
        private static void ValidateJournalAddress(TradingContext context, string address)
        {
            if (string.IsNullOrWhiteSpace(address) || address.Length > 4096 || !Path.IsPathRooted(address))
                throw new InvalidDataException("Invalid managed journal reference.");
            string full = Path.GetFullPath(address);
            if (!string.Equals(full, address, StringComparison.OrdinalIgnoreCase) ||
                !SamePath(new FileExecutionJournal(Path.GetDirectoryName(full)).DataPath(context), full))
                throw new InvalidDataException("Managed journal identity does not match its owner.");
        }

        /// <summary>
        /// Reads the whole file into one buffer and rejects empty files, files over 16384 bytes,
        /// short reads and files that grew while being read.
        /// </summary>
        private static Pin ReadPin(string path)
        {
            byte[] buffer;
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (input.Length == 0 || input.Length > 16384)
                    throw new InvalidDataException("Invalid ownership metadata size.");
                buffer = new byte[(int)input.Length];
                int total = 0;
                while (total < buffer.Length)
                {
                    int read = input.Read(buffer, total, buffer.Length - total);
                    if (read == 0) throw new InvalidDataException("Truncated ownership metadata.");
                    total += read;
                }
                if (input.ReadByte() != -1)
                    throw new InvalidDataException("Ownership metadata changed during read.");
            }
            // Throws on invalid UTF-8 instead of substituting characters.
            var strict = new UTF8Encoding(false, true);
            var document = NativeJson.Parse(strict.GetString(buffer));
            // The parsed envelope must be one JSON object with exactly these seven members, each
            // present once with the expected JSON type, before the data contract serializer is
            // used.
            string[] names = {"Schema", "Exchange", "Environment", "Profile", "Journal", "State", "Revision"};
            if (document == null || document.Attribute("type")?.Value != "object" ||
                document.Elements().Count() != names.Length)
                throw new InvalidDataException("Invalid ownership metadata envelope.");
            foreach (string name in names)
            {
                var children = document.Elements(name).ToArray();
                string expected = name == "Schema" || name == "Environment" || name == "Revision" ? "number" : "string";
                if (children.Length != 1 || children[0].Attribute("type")?.Value != expected)
                    throw new InvalidDataException("Invalid ownership metadata field.");
            }
            Pin value;
            using (var input = new MemoryStream(buffer))
                value = (Pin)new DataContractJsonSerializer(typeof(Pin)).ReadObject(input);
            // Checks the serializer itself does not make: schema 1, the supported exchange code, a
            // positive revision, a non-blank profile of at most 512 characters, a known state and
            // a valid journal reference.
            if (value.Schema != 1 || value.Exchange != "BINGX" || value.Revision <= 0 ||
                String.IsNullOrWhiteSpace(value.Profile) || value.Profile.Length > 512 ||
                (value.State != "Pinned" && value.State != "ReleasedClean"))
                throw new InvalidDataException("Unsupported ownership metadata.");
            ValidateJournalAddress(PinContext(value), value.Journal);
            return value;
        }

        /// <summary>
        /// Writes to a uniquely named temporary file that is flushed to disk before it takes the
        /// pin's place, then reads the result back and compares revision, state, context and
        /// journal. Any failure marks a storage fault and revokes the lease.
        /// </summary>
        private void Persist(Pin value)
        {
            string temporary = pinPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                           FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    new DataContractJsonSerializer(typeof(Pin)).WriteObject(output, value);
                    output.Flush(true);
                }
                // File.Replace needs an existing destination, so the first write uses File.Move.
                if (File.Exists(pinPath)) File.Replace(temporary, pinPath, null);
                else File.Move(temporary, pinPath);
                // The read-back goes through every ReadPin check, so an unreadable result counts
                // as a failed write.
                Pin written = ReadPin(pinPath);
                if (written.Revision != value.Revision || written.State != value.State ||
                    !PinContext(written).Equals(Context) || !SamePath(written.Journal, JournalPath))
                    throw new InvalidDataException("Ownership persistence verification failed.");
            }
            catch
            {
                Interlocked.Exchange(ref storageFault, 1);
                Interlocked.Exchange(ref revoked, 1);
                throw;
            }
        }

        /// <summary>
        /// Returns false without touching the disk when the lease is disposed, has a storage fault,
        /// or the caller reports it has not drained or is not ready. Otherwise it checks that the
        /// file still holds this lease's Pinned revision. It then writes ReleasedClean at the next
        /// revision (for example 1 to 2) and revokes the lease. Any failure marks a storage fault
        /// and rethrows.
        /// </summary>
        public bool TryReleaseClean(bool drained, bool commonReleaseReady)
        {
            lock (gate)
            {
                if (Volatile.Read(ref disposed) != 0 || Volatile.Read(ref storageFault) != 0 || !drained || !commonReleaseReady) return false;
                try
                {
                    Pin current = ReadPin(pinPath);
                    if (current.State != "Pinned" || current.Revision != pin.Revision ||
                        !PinContext(current).Equals(Context) || !SamePath(current.Journal, JournalPath))
                        throw new InvalidDataException("Original ownership pin changed.");
                    pin.State = "ReleasedClean";
                    pin.Revision = checked(pin.Revision + 1L);
                    Persist(pin);
                    Interlocked.Exchange(ref revoked, 1);
                    return true;
                }
                catch
                {
                    Interlocked.Exchange(ref storageFault, 1);
                    Interlocked.Exchange(ref revoked, 1);
                    throw;
                }
            }
        }

        /// <summary>
        /// Only sets the flag; the file lock and the pin stay as they are.
        /// </summary>
        public void Revoke() { Interlocked.Exchange(ref revoked, 1); }

        public void Dispose()
        {
            // The gate keeps Dispose from running during TryReleaseClean, and the exchange makes
            // repeated calls release the lock only once.
            lock (gate) if (Interlocked.Exchange(ref disposed, 1) == 0) processLock.Dispose();
        }
    }
}
