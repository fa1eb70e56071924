/*
 * Keeps a durable, append-only record of order intents so that an intent whose outcome is not
 * known blocks every new reservation, even across restarts. The constructor replays the
 * tab-separated file to rebuild the in-memory maps, and any malformed, torn or out-of-order record
 * stops the open. At runtime TryReserve writes a PENDING record, the caller carries out the order,
 * and Complete writes CONFIRMED or REJECTED. Each record is flushed to disk before the maps
 * change, and once a write fails the journal refuses further use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Lynx.Trading
{
    /// <summary>Append-only outcome-unknown ledger for irreversible entry intents.</summary>
    public sealed class TradingIntentJournal : IDisposable
    {
        /// <summary>
        /// An 8 MiB cap, checked both on open and before every append; past it the journal throws
        /// rather than trimming old records.
        /// </summary>
        private const long MaximumBytes = 8 * 1024 * 1024;
        private readonly FileStream file;
        /// <summary>
        /// Maps each intent id to PENDING, CONFIRMED or REJECTED; the ordinal comparer makes ids
        /// that differ only in case distinct.
        /// </summary>
        private readonly Dictionary<string, string> states = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> symbols = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> targets = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, ValueTuple<decimal, decimal>> amendments
            = new Dictionary<string, ValueTuple<decimal, decimal>>();
        /// <summary>
        /// Latched by any failed append and never cleared, so HasUnresolved stays true for the rest
        /// of this instance's life.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Count of ids still PENDING: raised by a reservation and lowered by its terminal record.
        /// </summary>
        private int unresolved;

        public string Target(string id) { return targets.TryGetValue(id, out string target) ? target : null; }
        public ValueTuple<decimal, decimal>? Amendment(string id)
        {
            return amendments.TryGetValue(id, out ValueTuple<decimal, decimal> value) ? value : (ValueTuple<decimal, decimal>?)null;
        }
        public bool HasUnresolved { get { return failed || unresolved > 0; } }

        public TradingIntentJournal(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Other processes may read the file but not write it while this instance holds it.
            file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            try
            {
                if (file.Length > MaximumBytes) throw new IOException("Intent journal requires maintenance.");
                if (file.Length > 0)
                {
                    // A torn final write leaves no trailing newline, so opening fails instead of
                    // guessing at the partial record.
                    file.Seek(-1, SeekOrigin.End);
                    if (file.ReadByte() != '\n') throw new IOException("Incomplete intent journal.");
                }
                file.Position = 0;
                // leaveOpen is true, so disposing the reader keeps the stream open for later
                // appends.
                using (var reader = new StreamReader(file, Encoding.UTF8, true, 1024, true))
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        string[] fields = line.Split('\t');
                        // Accepted shapes are id, symbol, state; plus a target; or plus a target
                        // and two amendment terms. The last two shapes are only valid on PENDING,
                        // e.g. "a1\tS\tPENDING\tt1\t100.5\t2" gives target t1 and terms (100.5,
                        // 2).
                        if (!((fields.Length == 3 || fields.Length == 4 || fields.Length == 6)
                            && Valid(fields[0]) && Valid(fields[1])
                            && (fields.Length < 4
                                || (fields[2] == "PENDING" && Valid(fields[3])))))
                            throw new IOException("Invalid intent journal.");
                        Apply(fields[0], fields[1], fields[2]);
                        if (fields.Length >= 4) targets.Add(fields[0], fields[3]);
                        if (fields.Length == 6)
                        {
                            // AllowDecimalPoint rejects signs, exponents, separators and
                            // whitespace; a zero value fails the positive check.
                            if (!decimal.TryParse(fields[4], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                                    out decimal maximumPrice) || maximumPrice <= 0
                                || !decimal.TryParse(fields[5], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                                    out decimal minimumTarget) || minimumTarget <= 0)
                                throw new IOException("Invalid amendment terms.");
                            amendments.Add(fields[0], (maximumPrice, minimumTarget));
                        }
                    }
                // Later appends then land after the replayed records.
                file.Position = file.Length;
            }
            catch { file.Dispose(); throw; }
        }

        /// <summary>
        /// Allows 1 to 64 ASCII letters, digits, underscores or hyphens, so a value can never
        /// contain the tab or newline that delimit records; null counts as invalid.
        /// </summary>
        private static bool Valid(string value) { return Regex.IsMatch(value ?? "", "^[A-Za-z0-9_-]{1,64}$"); }
        /// <summary>
        /// Enforces the only legal transition: one PENDING per id, then one CONFIRMED or REJECTED
        /// with the same symbol. This serves both replay and live appends.
        /// </summary>
        private void Apply(string id, string symbol, string state)
        {
            if (state == "PENDING")
            {
                if (states.ContainsKey(id)) throw new IOException("Repeated intent reservation.");
                states.Add(id, state); symbols.Add(id, symbol); unresolved++;
            }
            else if ((state == "CONFIRMED" || state == "REJECTED")
                && states.TryGetValue(id, out string current) && current == "PENDING" && symbols[id] == symbol)
            { states[id] = state; unresolved--; }
            else throw new IOException("Invalid intent transition.");
        }
        private void Append(string id, string symbol, string state, string target = null,
            ValueTuple<decimal, decimal>? amendment = null)
        {
            if (failed) throw new IOException("Intent journal is unavailable.");
            if (!Valid(id) || !Valid(symbol) || (target != null && !Valid(target))) throw new ArgumentException("Invalid intent identity.");
            if (amendment.HasValue && (target == null || amendment.Value.Item1 <= 0 || amendment.Value.Item2 <= 0))
                throw new ArgumentException("Invalid amendment terms.");
            byte[] bytes = Encoding.UTF8.GetBytes(id + "\t" + symbol + "\t" + state + (target == null ? "" : "\t" + target)
                + (amendment == null ? "" : "\t" + amendment.Value.Item1.ToString(CultureInfo.InvariantCulture)
                    + "\t" + amendment.Value.Item2.ToString(CultureInfo.InvariantCulture)) + "\n");
            try
            {
                if (file.Length + bytes.Length > MaximumBytes) throw new IOException("Intent journal requires maintenance.");
                file.Write(bytes, 0, bytes.Length);
                // The record reaches disk before Apply updates memory, so in-memory state never
                // runs ahead of the file.
                file.Flush(true);
                Apply(id, symbol, state);
                if (target != null) targets.Add(id, target);
                if (amendment != null) amendments.Add(id, amendment.Value);
            }
            catch { failed = true; throw; }
        }
        public bool Contains(string id) { return states.ContainsKey(id); }
        /// <summary>
        /// Returns false for a known id or while anything is unresolved, so at most one intent is
        /// outstanding at a time.
        /// </summary>
        public bool TryReserve(string id, string symbol, string target = null, ValueTuple<decimal, decimal>? amendment = null)
        {
            if (failed) throw new IOException("Intent journal is unavailable.");
            if (states.ContainsKey(id) || HasUnresolved) return false;
            Append(id, symbol, "PENDING", target, amendment);
            return true;
        }
        public void Complete(string id, string symbol, TradingCommandOutcome outcome)
        {
            if (!Enum.IsDefined(typeof(TradingCommandOutcome), outcome)) throw new ArgumentOutOfRangeException("outcome");
            // Unknown writes nothing, so the intent stays PENDING and keeps blocking reservations,
            // including after a restart.
            if (outcome == TradingCommandOutcome.Unknown) return;
            if (!states.TryGetValue(id, out string state) || state != "PENDING" || symbols[id] != symbol) throw new InvalidOperationException("No matching pending intent.");
            Append(id, symbol, outcome == TradingCommandOutcome.Confirmed ? "CONFIRMED" : "REJECTED");
        }
        /// <summary>
        /// Returns a snapshot of the pending ids paired with their reserved symbols.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> Pending()
        {
            if (failed) throw new IOException("Intent journal is unavailable.");
            var pending = new List<KeyValuePair<string, string>>();
            foreach (var item in states)
                if (item.Value == "PENDING") pending.Add(new KeyValuePair<string, string>(item.Key, symbols[item.Key]));
            return pending.AsReadOnly();
        }
        public void Dispose() { file.Dispose(); }
    }
}
