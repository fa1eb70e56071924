/*
 * Aggregates coverage counts for chart pipeline stages in memory and writes them out as
 * tab-separated rows. Record clamps the counts and adds them, under a lock, into a bucket keyed by
 * stage, io, symbol, session and source; RecordObserved and RecordInvalid are one-item shorthands
 * for it. Unless forced, Flush runs at most once per second: it takes all buckets under the lock,
 * then resolves the output file on first use and enqueues one row per bucket outside the lock.
 * Recording and flushing swallow every exception, so callers never see a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Compact coverage probe for the chart pipeline stages.
    /// It records aggregate counters rather than every trade and flushes them at most once per second.
    /// </summary>
    public static class ChartPipelineIoTelemetry
    {
        /// <summary>
        /// Column order must match the string concatenation in Flush, so adding or moving a column
        /// means changing both places.
        /// </summary>
        private const string Header = "utc\trealtime\tframe\tstage\tio\tsymbol\tchartSessionId\texpected\tobserved\tvalid\tinvalid\tmissing\tcoveragePct\tsource\tcorrelationId\tdetail";
        private static readonly object Sync = new object();
        /// <summary>
        /// Correlation id and detail are not part of the key, so calls that differ only in those
        /// merge into one bucket.
        /// </summary>
        private static readonly Dictionary<(string Stage, string Io, string Symbol, int ChartSessionId, string Source), CoverageBucket> Buckets = new Dictionary<(string Stage, string Io, string Symbol, int ChartSessionId, string Source), CoverageBucket>();
        private static string path;
        /// <summary>
        /// Stopwatch timestamp before which an unforced Flush returns early; it is read and written
        /// outside the lock.
        /// </summary>
        private static long nextFlush;

        /// <summary>
        /// Counts rows the async writer accepted, not rows confirmed on disk.
        /// </summary>
        internal static long WrittenRows { get; private set; }

        public static void Record(string stage, string io, string symbol, int chartSessionId, int expected, int observed, int valid, string source, string correlationId, string detail = "")
        {
            // Blank stage or io drops the call silently, so the null fallbacks for stage and io
            // below never take effect.
            if (string.IsNullOrWhiteSpace(stage) || string.IsNullOrWhiteSpace(io)) return;
            try
            {
                int expectedSafe = Math.Max(0, expected);
                int observedSafe = Math.Max(0, observed);
                // Valid is capped at the larger of expected and observed and floored at zero; for
                // example expected 1, observed 1, valid 5 gives validSafe 1.
                int validSafe = Math.Max(0, Math.Min(valid, Math.Max(expectedSafe, observedSafe)));
                // Observed items not counted valid; RecordInvalid gives 1 - 0 = 1.
                int invalid = Math.Max(0, observedSafe - validSafe);
                string stageValue = stage ?? string.Empty;
                string ioValue = io ?? string.Empty;
                string symbolValue = symbol ?? string.Empty;
                string sourceValue = source ?? string.Empty;
                lock (Sync)
                {
                    // The key uses the null-to-empty values, so a null symbol or source shares a
                    // bucket with an empty one.
                    var key = (stageValue, ioValue, symbolValue, chartSessionId, sourceValue);
                    if (!Buckets.TryGetValue(key, out CoverageBucket bucket))
                    {
                        bucket = new CoverageBucket
                        {
                            Stage = stageValue,
                            Io = ioValue,
                            Symbol = symbolValue,
                            ChartSessionId = chartSessionId,
                            Source = sourceValue,
                            CorrelationId = "aggregate-1s"
                        };
                        Buckets[key] = bucket;
                    }
                    bucket.Expected += expectedSafe;
                    bucket.Observed += observedSafe;
                    bucket.Valid += validSafe;
                    bucket.Invalid += invalid;
                    // Expected items that were not valid; for example expected 4 and valid 3 add
                    // 1.
                    bucket.Missing += Math.Max(0, expectedSafe - validSafe);
                    // The last non-blank detail wins; a blank detail keeps the earlier one.
                    if (!string.IsNullOrWhiteSpace(detail)) bucket.Detail = detail;
                }
            }
            catch
            {
            }
        }

        public static void RecordObserved(string stage, string io, string symbol, int chartSessionId, string source, string correlationId, string detail = "")
        {
            // One expected item, seen and valid: Expected, Observed and Valid each grow by 1, and
            // Missing by 0.
            Record(stage, io, symbol, chartSessionId, 1, 1, 1, source, correlationId, detail);
        }

        public static void RecordInvalid(string stage, string io, string symbol, int chartSessionId, string source, string correlationId, string detail = "")
        {
            // One item seen but not valid: Invalid and Missing each grow by 1.
            Record(stage, io, symbol, chartSessionId, 1, 1, 0, source, correlationId, detail);
        }

        public static void Flush(bool force = false)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (!force && now < nextFlush) return;
            // The deadline moves one second ahead (Frequency ticks) before the empty check, so
            // even a forced flush or a flush that finds no buckets delays the next unforced one.
            nextFlush = now + System.Diagnostics.Stopwatch.Frequency;
            List<CoverageBucket> snapshot;
            lock (Sync)
            {
                if (Buckets.Count == 0) return;
                // Buckets are copied and then cleared, so every row covers one flush interval, not
                // a running total, and new Record calls start fresh buckets.
                snapshot = new List<CoverageBucket>(Buckets.Values);
                Buckets.Clear();
            }
            try
            {
                // If this or any later step throws, the catch drops the rest of the snapshot,
                // because those buckets have already been cleared.
                EnsureFile();
                // Every row in one flush shares the same UTC time, realtime and frame values.
                string utc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                string realtime = TryRealtime();
                string frame = TryFrame();
                for (int i = 0; i < snapshot.Count; i++)
                {
                    CoverageBucket c = snapshot[i];
                    string line = utc + "\t" + realtime + "\t" + frame + "\t" + Safe(c.Stage) + "\t" + Safe(c.Io) + "\t" + Safe(c.Symbol) + "\t" + c.ChartSessionId.ToString(CultureInfo.InvariantCulture) + "\t" + c.Expected.ToString(CultureInfo.InvariantCulture) + "\t" + c.Observed.ToString(CultureInfo.InvariantCulture) + "\t" + c.Valid.ToString(CultureInfo.InvariantCulture) + "\t" + c.Invalid.ToString(CultureInfo.InvariantCulture) + "\t" + c.Missing.ToString(CultureInfo.InvariantCulture) + "\t" + c.CoveragePct.ToString("0.###", CultureInfo.InvariantCulture) + "\t" + Safe(c.Source) + "\t" + Safe(c.CorrelationId) + "\t" + SafeDetail(c.Detail);
                    // Rows the writer rejects are dropped and not put back into the buckets.
                    if (TelemetryAsyncWriter.TryEnqueue(path, line)) WrittenRows++;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mutable accumulator that Record changes only under Sync; Flush reads it only after
        /// taking it out of the dictionary. Its counters are long, so sums over one interval do not
        /// wrap.
        /// </summary>
        private sealed class CoverageBucket
        {
            public string Stage = string.Empty;
            public string Io = string.Empty;
            public string Symbol = string.Empty;
            public int ChartSessionId;
            public string Source = string.Empty;
            public string CorrelationId = string.Empty;
            public long Expected;
            public long Observed;
            public long Valid;
            public long Invalid;
            public long Missing;
            public string Detail = string.Empty;
            /// <summary>
            /// Valid as a percentage of expected, clamped to 0–100; 3 valid of 4 expected gives 75.
            /// With nothing expected it gives 100 if anything was observed, otherwise 0.
            /// </summary>
            public float CoveragePct => Expected <= 0L ? (Observed <= 0L ? 0f : 100f) : Mathf.Clamp((float)Valid / Expected * 100f, 0f, 100f);
        }

        /// <summary>
        /// The path is resolved once, and later calls return at once; with no session directory it
        /// falls back to a folder under persistentDataPath.
        /// </summary>
        private static void EnsureFile()
        {
            if (!string.IsNullOrEmpty(path)) return;
            TelemetrySessionManager.PrepareSession();
            string dir = TelemetrySessionManager.DiagnosticsDirectory;
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "diagnostics");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "chart_pipeline_io_coverage.tsv");
            TelemetrySchemaFile.EnsureHeader(path, Header, "chart-pipeline-io-coverage-v1");
        }

        private static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Tabs and line breaks become spaces so that a value can never split a column or a
            // row.
            return value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        private static string SafeDetail(string value)
        {
            return Safe(value);
        }

        private static string TryRealtime()
        {
            // Unity's Time API throws when called off the main thread, so this falls back to "0".
            try { return Time.realtimeSinceStartup.ToString("0.000", CultureInfo.InvariantCulture); } catch { return "0"; }
        }

        private static string TryFrame()
        {
            try { return Time.frameCount.ToString(CultureInfo.InvariantCulture); } catch { return "0"; }
        }
    }
}
