/*
 * Keeps one process-wide decision-tracking state: settings loaded lazily from the user store, a
 * shared history that receives opened signals and live price observations, and a disk log of
 * closed outcomes. Initialize runs on first use from any public entry point; outside batch mode it
 * routes each closed row to an append-only JSON-lines file and starts a background read of that
 * file. Pump, called repeatedly, expires stale observations and then feeds the loaded rows back
 * into the history in small batches. In batch mode settings stay at defaults and every history
 * call is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Lynx.Trading;

namespace TickTerminalBench
{
    public static class DecisionRuntime
    {
        /// <summary>
        /// Shared by every caller and filled both by live tracking and by rows replayed from disk.
        /// </summary>
        public static readonly PreviousReboundHistory History = new PreviousReboundHistory();
        static DecisionSettings settings;
        static string historyPath;
        /// <summary>
        /// Background read of the history file, non-null only between Initialize and the Pump call
        /// that sees it finish.
        /// </summary>
        static Task<string[]> load;
        /// <summary>
        /// Rows waiting to be imported, with cursor marking the next one; both reset together once
        /// every row has been handed over.
        /// </summary>
        static string[] rows;
        static int cursor;
        /// <summary>
        /// Unix-millisecond time before which Pump skips expiry, so expiry runs at most once per
        /// 250 ms.
        /// </summary>
        static long nextExpiry;
        public static DecisionSettings Settings { get { Initialize(); return settings; } }
        public static double TakeProfit = 1, StopLoss = 1;
        public static string Policy { get { return PreviousReboundHistory.Policy(TakeProfit, StopLoss, Settings.VirtualMaxSeconds); } }
        /// <summary>
        /// settings doubles as the done flag, so the rest runs once; in batch mode the early return
        /// also leaves historyPath, the Closed handler and load unset.
        /// </summary>
        static void Initialize()
        {
            if (settings != null) return;
            settings = new DecisionSettings();
            if (Application.isBatchMode) return;
            try
            {
                var json = UserDataStore.Instance.GetSetting("decision_indicators_v1", "");
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var loaded = JsonUtility.FromJson<DecisionSettings>(json);
                    // A stored value replaces the defaults only if it parses and Validate reports
                    // no error; otherwise the defaults stay and nothing is written back.
                    if (loaded != null && loaded.Validate() == null) settings = loaded;
                }
            }
            catch (Exception exception) { Debug.LogWarning("Decision settings: " + exception.GetType().Name); }
            historyPath = Path.Combine(UserDataStore.Instance.DatabasePath, "indicator_virtual_history.jsonl");
            // Each closed outcome is serialized to one JSON line and queued rather than written
            // inline; a full queue drops the row and logs a throttled note per symbol.
            History.Closed += row =>
            {
                if (!TelemetryAsyncWriter.TryEnqueue(historyPath, JsonUtility.ToJson(row)))
                    ChartTelemetry.LogThrottled("decision_history_dropped", row.symbol, "writer-full", 1f);
            };
            var path = historyPath;
            load = Task.Run(() =>
            {
                if (!File.Exists(path)) return Array.Empty<string>();
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Files over 8 MiB are read only from their last 8 MiB, and the line cut by that
                // seek is thrown away so no partial JSON reaches Import.
                var truncated = stream.Length > 8 * 1024 * 1024;
                if (truncated) stream.Seek(-8 * 1024 * 1024, SeekOrigin.End);
                using var reader = new StreamReader(stream);
                if (truncated) reader.ReadLine();
                var recent = new Queue<string>();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    recent.Enqueue(line);
                    if (recent.Count > 10000) recent.Dequeue();
                }
                return recent.ToArray();
            });
        }
        public static void Pump()
        {
            Initialize();
            if (!Application.isBatchMode)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (now >= nextExpiry) { nextExpiry = now + 250; History.ExpireObservations(now, "ticker-sampled-v1", "LIVE"); }
            }
            if (load != null && load.IsCompleted)
            {
                // A failed read is logged once and rows stays null, so nothing is imported.
                if (load.IsFaulted) ChartTelemetry.Log("decision_history_load_failed", "-", load.Exception.GetBaseException().GetType().Name);
                else rows = load.Result;
                load = null;
            }
            if (rows == null) return;
            // At most 32 rows per call spreads the replay over frames; 10000 rows take 313 calls.
            for (int loaded = 0; loaded < 32 && cursor < rows.Length; loaded++, cursor++)
            {
                // A row whose parse or import throws ArgumentException is skipped without stopping
                // the batch.
                try { History.Import(JsonUtility.FromJson<PreviousReboundHistory.Outcome>(rows[cursor])); }
                catch (ArgumentException) { }
            }
            if (cursor >= rows.Length) { rows = null; cursor = 0; }
        }
        /// <summary>
        /// Validation comes before the write, and the in-memory value changes only after the write
        /// returns, so a throwing write leaves the old settings active.
        /// </summary>
        public static void Save(DecisionSettings next)
        {
            var error = next == null ? "Settings required" : next.Validate();
            if (error != null) throw new ArgumentException(error);
            UserDataStore.Instance.WriteSettingAtomic("decision_indicators_v1", JsonUtility.ToJson(next, true));
            settings = next;
        }
        public static PreviousReboundHistory.ObservationScope LiveScope(InstrumentKey instrument)
        {
            return new PreviousReboundHistory.ObservationScope(instrument, "ticker-sampled-v1", "LIVE");
        }
        public static void Observe(InstrumentKey instrument, long now, double price) { Initialize(); if (!Application.isBatchMode) History.Observe(LiveScope(instrument), now, price); }
        public static void Invalidate(InstrumentKey instrument, long now, string reason) { Initialize(); if (!Application.isBatchMode) History.Invalidate(LiveScope(instrument), now, reason); }
        public static void InvalidateVenue(VenueKey venue, long now, string reason, bool expiredOnly = false)
        {
            Initialize();
            if (!Application.isBatchMode) History.InvalidateVenue(venue, now, reason, expiredOnly, "ticker-sampled-v1", "LIVE");
        }
        /// <summary>
        /// Accepts a positive source time at most 500 ms ahead of the observation and at most 2500
        /// ms behind it; with observedTime 10000, 7600 passes while 10501 and 7499 fail.
        /// </summary>
        public static bool IsFreshObservation(long sourceTime, long observedTime)
        {
            return sourceTime > 0 && sourceTime <= observedTime + 500 && observedTime - sourceTime <= 2500;
        }
        public static void Track(SignalDetectHit hit)
        {
            if (!Settings.Enabled || Application.isBatchMode) return;
            TrackSignal(History, hit, TakeProfit, StopLoss, Settings.VirtualMaxSeconds);
        }
        internal static void TrackSignal(PreviousReboundHistory history, SignalDetectHit hit, double takeProfit, double stopLoss, double virtualSeconds)
        {
            var signalPercent = Math.Abs(hit.PriceDeltaPercent);
            // Sample length is floored at one second before computing percent per second: a -3%
            // move over 0.5 s gives 3 and a rate of 3, while over 6 s the rate is 0.5.
            double sampleSeconds = Math.Max(1f, hit.SampleSeconds);
            history.OpenSignal(LiveScope(hit.Instrument), hit.DetectName, new DateTimeOffset(hit.Time).ToUnixTimeMilliseconds(),
                hit.LastPrice, takeProfit, stopLoss, virtualSeconds, signalPercent, signalPercent / sampleSeconds);
        }
    }
}
