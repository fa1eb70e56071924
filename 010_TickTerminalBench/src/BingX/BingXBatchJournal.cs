/*
 * Keeps an append-only JSON-lines journal of batch order records, one Record per line. Last
 * replays the file and keeps the newest record per batch for one account. Interrupted reports
 * whether any batch is unfinished. ReviewInterrupted marks each such batch terminal by appending a
 * new record rather than rewriting the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench.BingX
{
    public static class BingXBatchJournal
    {
        /// <summary>
        /// Mode and Direction are only checked for Version 2 records when the journal is read back.
        /// </summary>
        [Serializable] public sealed class Record
        {
            public int Version = 1;
            public TradingPositionMode Mode;
            public PositionSide Direction;
            public string BatchId;
            public string Account;
            public string Instrument;
            public string Digest;
            public string State;
            public string StepIntent;
            public string Target;
            public long Revision;
            public bool ClosePositions;
            public bool Terminal;
            public string[] OrderIds;
            public string[] OrderDigests;
            public string[] PositionIds;
            public string[] PositionDigests;
            public string[] Cancelled;
            public string[] Closed;
        }
        public static void Append(string path, Record record)
        {
            // Creates the folder first; FileShare.Read lets readers open the journal while a line
            // is being appended.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(record) + "\n");
            using (FileStream output = new FileStream(path, FileMode.Append, FileAccess.Write,
                FileShare.Read))
            {
                output.Write(bytes, 0, bytes.Length);
                // Flush(true) asks the operating system to write through to disk, so a line is on
                // disk before Append returns.
                output.Flush(true);
            }
        }
        static bool ModeValid(TradingPositionMode mode)
        {
            return mode == TradingPositionMode.OneWay || mode == TradingPositionMode.Hedge;
        }
        static bool DirectionValid(PositionSide direction)
        {
            return direction == PositionSide.Unknown || direction == PositionSide.Long || direction == PositionSide.Short;
        }
        static Dictionary<string, Record> Last(string path, string account)
        {
            if (!File.Exists(path)) return new Dictionary<string, Record>();
            // Files over 32 MiB (32 << 20 bytes) are refused before any line is read.
            if (new FileInfo(path).Length > 32L << 20)
                throw new IOException("Batch journal exceeds review budget.");
            Dictionary<string, Record> records = new Dictionary<string, Record>();
            foreach (string line in File.ReadLines(path))
            {
                Record item = JsonUtility.FromJson<Record>(line);
                // An unparsable line, unknown version, invalid version-2 mode or direction,
                // missing id or digest, or a record for another account fails the whole read; no
                // line is skipped.
                if (item == null || (item.Version != 1 && item.Version != 2) ||
                    (item.Version == 2 && (!ModeValid(item.Mode) || !DirectionValid(item.Direction))) ||
                    string.IsNullOrEmpty(item.BatchId) || item.Account != account ||
                    string.IsNullOrEmpty(item.Digest)) throw new IOException("Invalid batch journal.");
                // Later lines overwrite earlier ones, so the dictionary ends with the newest
                // record per batch id.
                records[item.BatchId] = item;
            }
            return records;
        }
        public static bool Interrupted(string path, string account)
        {
            foreach (Record item in Last(path, account).Values)
                if (!item.Terminal || item.State == "Unknown") return true;
            return false;
        }
        public static void ReviewInterrupted(string path, string account)
        {
            foreach (Record item in Last(path, account).Values)
                if (!item.Terminal || item.State == "Unknown")
                {
                    // The other fields and Version are kept; only Terminal and State change before
                    // the record is appended, so the next Last sees the batch as finished.
                    item.Terminal = true;
                    item.State = "Reviewed; no automatic resume";
                    Append(path, item);
                }
        }
    }
}
