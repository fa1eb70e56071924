/*
 * Saves and reloads a session's list of simulated accounts as a small JSON registry, one
 * instrument per venue. Save merges the requested instruments with any registry already on disk
 * for the same session, sorts them and writes the result while holding a lock file. Load enforces
 * size, schema, session id and uniqueness rules, and Save relies on it for the merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Lynx.Trading;

namespace TickTerminalBench
{
    [Serializable]
    internal sealed class PaperSessionAccounts
    {
        public int schema;
        public string sessionId;
        public Account[] accounts=Array.Empty<Account>();
        [Serializable] public sealed class Account { public string exchange; public string market; public string symbol;
            public int environment; }
        /// <summary>
        /// Every registry lives in the given directory under a fixed file name.
        /// </summary>
        public static string FilePath(string directory) { return Path.Combine(directory, "accounts-v1.json"); }
        public static void Save(string directory, string id, IEnumerable<InstrumentKey> seeds)
        {
            // The id must be a 32-digit hexadecimal GUID with no separators ("N" format); other
            // forms throw.
            Guid parsed; if (!Guid.TryParseExact(id, "N", out parsed)) throw new ArgumentException("Invalid session ID.");
            InstrumentKey[] values=seeds.OrderBy(i=>i.Venue.Exchange).ThenBy(i=>i.Venue.Environment).ToArray();
            // Two requested instruments on the same venue (exchange plus environment) are refused,
            // as is any invalid key.
            if (values.Any(i=>!i.IsValid) || values.Select(i=>i.Venue).Distinct().Count()!=values.Length)
                throw new ArgumentException("Duplicate or invalid account scope.");
            Directory.CreateDirectory(directory);
            // Opening the lock file with FileShare.None makes a second concurrent Save fail with
            // an IOException until this one finishes.
            using (FileStream writer=new FileStream(FilePath(directory) + ".writer-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Dictionary<VenueKey,InstrumentKey> scopes=values.ToDictionary(i=>i.Venue,i=>i);
                // Venues already on disk keep their instrument: redeclaring one with a different
                // instrument throws, and disk-only venues are carried over.
                if (File.Exists(FilePath(directory))) foreach (InstrumentKey seed in Load(directory, id))
                { InstrumentKey existing; if (scopes.TryGetValue(seed.Venue,out existing) && !existing.Equals(seed))
                    throw new InvalidDataException("Declared account seed identity cannot be replaced."); scopes[seed.Venue]=seed; }
                // Sorting by exchange and then environment makes the file contents independent of
                // the order in which seeds were supplied.
                Account[] accepted=scopes.Values.OrderBy(i=>i.Venue.Exchange).ThenBy(i=>i.Venue.Environment).Select(i=>new Account {
                    exchange=i.Venue.Exchange, environment=(int)i.Venue.Environment, market=i.MarketType, symbol=i.Symbol }).ToArray();
                PaperSessionAccounts value = new PaperSessionAccounts { schema=1, sessionId=id, accounts=accepted };
                AtomicUserFile.Write(FilePath(directory), JsonUtility.ToJson(value, true));
            }
        }
        public static IReadOnlyList<InstrumentKey> Load(string directory, string expectedId)
        {
            // Files over 64 KiB are refused before parsing; a missing file throws from
            // FileInfo.Length.
            string path=FilePath(directory); if (new FileInfo(path).Length>65536L) throw new InvalidDataException("Paper account registry exceeds size limit.");
            PaperSessionAccounts value=JsonUtility.FromJson<PaperSessionAccounts>(File.ReadAllText(path));
            // A registry written for another session id, or with more than 100 accounts, is
            // refused rather than reused.
            if (value==null || value.schema!=1 || value.sessionId!=expectedId || value.accounts==null || value.accounts.Length>100)
                throw new InvalidDataException("Paper account registry identity/schema mismatch.");
            // The stored environment integer is cast straight back to ExchangeEnvironment.
            InstrumentKey[] loaded=value.accounts.Select(a=>new InstrumentKey(new VenueKey(a.exchange,(ExchangeEnvironment)a.environment),a.market,a.symbol)).ToArray();
            if (loaded.Any(i=>!i.IsValid) || loaded.Select(i=>i.Venue).Distinct().Count()!=loaded.Length) throw new InvalidDataException("Invalid or duplicate account registry scope.");
            return Array.AsReadOnly(loaded);
        }
    }
}
