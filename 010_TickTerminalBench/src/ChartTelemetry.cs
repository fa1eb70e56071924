/*
 * Formats chart telemetry into tab-separated rows and log lines and hands each one to
 * TelemetryAsyncWriter through AppendLineShared, so the calling thread only builds strings and
 * enqueues them. Session setup runs once before the first scene loads; it prepares the session
 * folder, clears all cached state and writes the startup marker. Direct calls such as
 * LogApplyAudit and LogFilterWatcher write one row per event. LogApplyAccepted and
 * LogFilterWatcherSample only add to per-key aggregates under their own locks; nothing reaches
 * disk until FlushAcceptedApply or FlushFilterWatcherSummary writes one row per key and clears the
 * aggregates. Output file paths are resolved lazily on first use and cached in static fields until
 * ResetSessionState empties them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

namespace TickTerminalBench
{
    public static partial class ChartTelemetry
    {
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000 ticks per
        /// second the factor is 0.0001, so a 25,000-tick difference becomes 2.5 ms.
        /// </summary>
        private static readonly double StopwatchToMs = 1000.0 / Stopwatch.Frequency;
        private static readonly object profileLock = new object();
        private static readonly object throttleLock = new object();
        /// <summary>
        /// Maps open-profile ids to their in-flight timing state; guarded by profileLock. Entries
        /// are added at start and removed at finish, so an open that never finishes stays here
        /// until the session is reset.
        /// </summary>
        private static readonly Dictionary<int, OpenProfile> openProfiles = new Dictionary<int, OpenProfile>();
        /// <summary>
        /// Keyed by "event|symbol" after both parts pass through Safe, with ordinal comparison, so
        /// keys differing only in case are throttled separately.
        /// </summary>
        private static readonly Dictionary<string, ThrottledLogState> throttledLogs = new Dictionary<string, ThrottledLogState>(StringComparer.Ordinal);
        private static string lastApplyAuditDropKey = string.Empty;
        /// <summary>
        /// Starts far in the past so that the first reject already clears the 60-frame gap in
        /// ShouldWriteApplyAudit.
        /// </summary>
        private static int lastApplyAuditDropFrame = -1000000;
        /// <summary>
        /// Cached output paths. Each one is empty until its first write, is then built under the
        /// diagnostics folder, and is cleared by ResetSessionState so a new session resolves fresh
        /// paths.
        /// </summary>
        private static string logPath;
        private static string openProfilePath;
        private static string openProfileStagePath;
        private static string applyAuditPath;
        private static string acceptedApplyPath;
        private static string timestampBurstPath;
        private static string acceptedApplyStatusPath;
        private static string detectFootprintPath;
        private static string gapRepairLifecyclePath;
        private static string gapLifecycleStatePath;
        private static string gapPostApplyVerificationPath;
        private static string gapRepairSummaryPath;
        private static string filterWatcherPath;
        private static string filterWatcherSummaryPath;
        private static string canonicalShadowStatsPath;
        private static string canonicalBootstrapPath;
        private static string telemetryErrorPath;
        /// <summary>
        /// Incremented with Interlocked, so the first id handed out after a reset is 1; ids of 0 or
        /// below are treated as "no profile" by the stage and finish calls.
        /// </summary>
        private static int nextOpenProfileId;
        /// <summary>
        /// Set once and never cleared, so session preparation runs at most once per process.
        /// </summary>
        private static bool telemetrySessionPrepared;
        private static bool startupMarkerWritten;
        private static readonly object acceptedApplyLock = new object();
        /// <summary>
        /// Per-key aggregates of accepted applies since the last flush, keyed by
        /// "symbol|source|chartSessionId"; guarded by acceptedApplyLock.
        /// </summary>
        private static readonly Dictionary<string, AcceptedApplyFrameStats> acceptedApplyStats = new Dictionary<string, AcceptedApplyFrameStats>();
        /// <summary>
        /// Last frame in which an accepted apply was sampled; written into the flushed rows and set
        /// back to -1 after each flush.
        /// </summary>
        private static int acceptedApplyFrame = -1;
        private static int lastApplyAuditDropSuppressed;
        /// <summary>
        /// Running totals for the status row: samples taken in LogApplyAccepted, and frame rows the
        /// writer queue accepted. Both are zeroed only by ResetSessionState.
        /// </summary>
        private static long acceptedApplySamplesCollectedTotal;
        private static long acceptedApplyRowsFlushedTotal;
        private static int acceptedApplyLastFlushFrame = -1;
        private static bool acceptedApplyLastFrameWriteOk = true;
        private static string acceptedApplyLastFrameWriteError = string.Empty;
        /// <summary>
        /// Column list the gap-repair summary rows are checked against; a change to it makes
        /// TelemetrySchemaFile.EnsureHeader handle the file whose header no longer matches.
        /// </summary>
        private const string GapRepairSummaryHeader = "utc\trealtime\tframe\ttotalRequests\ttimeouts\temptyResponses\tduplicateOnlyResponses\tusefulResponses\ttimeoutRate\temptyRate\tduplicateOnlyRate\tusefulRate\treturnedTradesTotal\tappliedTradesTotal\trenderHealedTotal";
        private const string AcceptedApplyStatusHeader = "utc\trealtime\tframe\tcollectedTotal\tflushedRowsTotal\tpendingFrameGroups\tlastFlushFrame\tenabled\tframeFileLength\tframeFileLastWriteUtc\tlastFrameWriteOk\tlastFrameWriteError";
        /// <summary>
        /// A frame group is copied to the burst file once at least this many accepted trades in it
        /// share one timestamp.
        /// </summary>
        private const int TimestampBurstLogThreshold = 24;
        private const bool EnableAcceptedApplyTelemetry = true;
        private static readonly object filterWatcherSummaryLock = new object();
        /// <summary>
        /// Per-key filter-watcher aggregates since the last flush, keyed like the accepted-apply
        /// stats; guarded by filterWatcherSummaryLock.
        /// </summary>
        private static readonly Dictionary<string, FilterWatcherFrameStats> filterWatcherSummaryStats = new Dictionary<string, FilterWatcherFrameStats>();
        private static int filterWatcherSummaryFrame = -1;
        private const bool EnableUnityLogMirror = false;
        /// <summary>
        /// Minimum frame distance between two written duplicate-or-invalid reject audit rows.
        /// </summary>
        private const int DuplicateRejectAuditMinFrameGap = 60;
        private readonly static GapRepairStatsAggregator gapRepairStats = new GapRepairStatsAggregator();

        /// <summary>
        /// Unity calls this automatically once, before the first scene loads, so the session folder
        /// and startup marker exist before any chart code logs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void PrepareTelemetrySession()
        {
            if (telemetrySessionPrepared)
                return;
            // The flag is set before the work runs, so a failure in the try block is logged once
            // and not retried on later calls.
            telemetrySessionPrepared = true;
            try
            {
                TelemetrySessionManager.PrepareSession();
                // Clears state before the marker is written, because the reset sets
                // startupMarkerWritten back to false and would otherwise cause a second marker.
                ResetSessionState();
                WriteStartupMarker("runtime_initialize_before_scene_load");
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Telemetry session prepare failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Callable from any entry point: session preparation is a no-op after the first run, and
        /// the marker is skipped once startupMarkerWritten is true, so repeated calls add nothing.
        /// </summary>
        public static void EnsureSessionStarted(string source)
        {
            PrepareTelemetrySession();
            WriteStartupMarker(source);
        }

        /// <summary>
        /// Variant that can run off the main thread: it reads the cached log path with
        /// Volatile.Read and never touches Unity's Time, stamping a monotonic clock and the managed
        /// thread id instead. It returns without writing until Log or the startup marker has set
        /// logPath.
        /// </summary>
        public static void LogWorker(string eventName, string symbol, string detail)
        {
            string path = Volatile.Read(ref logPath);
            if (string.IsNullOrEmpty(path))
                return;
            // Detail is appended as given, neither trimmed nor sanitised, unlike in Log.
            string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                + " event=" + Safe(eventName)
                + " symbol=" + Safe(symbol)
                + " mono=" + ExchangeClock.MonotonicMs.ToString()
                + " thread=" + Thread.CurrentThread.ManagedThreadId.ToString()
                + " " + detail;
            TelemetryAsyncWriter.TryEnqueue(path, line);
        }

        /// <summary>
        /// Writes one space-separated line to chart_latency.log; the path and header line are set
        /// up on first use. The catch routes failures to the error log so callers never see an
        /// exception.
        /// </summary>
        public static void Log(string eventName, string symbol, string detail = "")
        {
            try
            {
                if (string.IsNullOrEmpty(logPath))
                {
                    logPath = Path.Combine(EnsureDiagnosticsDir(), "chart_latency.log");
                    // The header is queued only when the file is absent, so a log kept from an
                    // earlier run is extended, not restarted.
                    if (!File.Exists(logPath))
                        AppendLineShared(logPath, "# utc event symbol realtime frame detail");
                }
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + " event=" + Safe(eventName)
                    + " symbol=" + Safe(symbol)
                    + " realtime=" + TryRealtime()
                    + " frame=" + TryFrame();
                if (!string.IsNullOrWhiteSpace(detail))
                    line += " " + detail.Trim();
                AppendLineShared(logPath, line);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Chart telemetry write failed: " + ex.GetType().Name + " " + ex.Message);
                // Never let telemetry affect chart rendering.
            }
        }

        /// <summary>
        /// Writes at most one line per event and symbol pair per interval. The state is created
        /// with LastWriteTime at negative infinity, so the first call always writes. Example with a
        /// 1 s interval: a write at 5.0 s, calls at 5.3 s and 5.6 s are counted as Suppressed=2,
        /// and the call at 6.0 s writes with "suppressed=2" appended.
        /// </summary>
        public static void LogThrottled(string eventName, string symbol, string detail = "", float minIntervalSeconds = 1.00f)
        {
            string safeEvent = Safe(eventName);
            string safeSymbol = Safe(symbol);
            string key = safeEvent + "|" + safeSymbol;
            int suppressed = 0;
            bool write = false;
            // The time is read before taking the lock, which keeps Unity calls out of the critical
            // section; this uses realtimeSinceStartup, so it needs the main thread.
            float now = Time.realtimeSinceStartup;
            lock (throttleLock)
            {
                ThrottledLogState state;
                if (!throttledLogs.TryGetValue(key, out state))
                {
                    state = new ThrottledLogState();
                    throttledLogs[key] = state;
                }
                // The interval is clamped to at least 0.1 s, so zero or negative values still
                // throttle.
                if (now - state.LastWriteTime >= Mathf.Max(0.10f, minIntervalSeconds))
                {
                    write = true;
                    suppressed = state.Suppressed;
                    state.Suppressed = 0;
                    state.LastWriteTime = now;
                }
                else
                {
                    state.Suppressed++;
                }
            }
            // The actual write happens outside the lock, so a slow Log call never blocks other
            // throttled callers.
            if (!write)
                return;
            string suffix = detail;
            if (suppressed > 0)
                suffix = string.IsNullOrWhiteSpace(suffix) ? "suppressed=" + suppressed.ToString(CultureInfo.InvariantCulture) : suffix.Trim() + " suppressed=" + suppressed.ToString(CultureInfo.InvariantCulture);
            Log(safeEvent, safeSymbol, suffix);
        }

        /// <summary>
        /// Milliseconds since a realtimeSinceStartup reading, with one decimal. Example: start 10.0
        /// s and now 10.0125 s give "12.5".
        /// </summary>
        public static string Ms(float startTime)
        {
            return ((Time.realtimeSinceStartup - startTime) * 1000.0f).ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every apply outcome is counted in the pipeline I/O telemetry first. Only then does
        /// ShouldWriteApplyAudit decide whether a TSV row is written, so the pipeline counters
        /// include rows the audit file skips.
        /// </summary>
        public static void LogApplyAudit(string outcome, string symbol, string source, int chartSessionId, int expectedSessionId, long timeMs, float visualIndex, float price, float size, string tradeId, string reason)
        {
            try
            {
                // Any outcome containing reject, duplicate, invalid, stale or drop, in any case,
                // counts as an invalid item in the three pipeline records.
                bool rejected = IsRejectedApplyOutcome(outcome);
                ChartPipelineIoTelemetry.Record("Raw Market Event Store", "input", symbol, chartSessionId, 1, 1, rejected ? 0 : 1, source, Safe(tradeId), "outcome=" + Safe(outcome) + " reason=" + SafeDetail(reason));
                ChartPipelineIoTelemetry.Record("Render Trade Store", "input", symbol, chartSessionId, 1, 1, rejected ? 0 : 1, source, Safe(tradeId), "outcome=" + Safe(outcome));
                ChartPipelineIoTelemetry.Record("Render Trade Store", "output", symbol, chartSessionId, 1, 1, rejected ? 0 : 1, source, Safe(tradeId), "expectedSessionId=" + expectedSessionId.ToString(CultureInfo.InvariantCulture) + " outcome=" + Safe(outcome));
                if (!ShouldWriteApplyAudit(outcome, symbol, source, reason))
                    return;
                // The header is queued only on first use when the file is absent; an existing
                // audit file is appended to as it is.
                if (string.IsNullOrEmpty(applyAuditPath))
                {
                    applyAuditPath = Path.Combine(EnsureDiagnosticsDir(), "chart_apply_audit.tsv");
                    if (!File.Exists(applyAuditPath))
                        AppendLineShared(applyAuditPath, "utc\trealtime\tframe\toutcome\tsymbol\tsource\tchartSessionId\texpectedSessionId\ttimeMs\tvisualIndex\tprice\tsize\ttradeId\treason");
                }

                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + TryFrame()
                    + "\t" + Safe(outcome)
                    + "\t" + Safe(symbol)
                    + "\t" + Safe(source)
                    + "\t" + chartSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + expectedSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + timeMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + visualIndex.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + price.ToString("0.########", CultureInfo.InvariantCulture)
                    + "\t" + size.ToString("0.########", CultureInfo.InvariantCulture)
                    + "\t" + Safe(tradeId)
                    + "\t" + SafeDetail(reason);
                AppendLineShared(applyAuditPath, line);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Chart apply audit write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Only aggregates: no row is written here. Samples for the same symbol, source and chart
        /// session merge until FlushAcceptedApply turns each group into one row.
        /// </summary>
        public static void LogApplyAccepted(string symbol, string source, int chartSessionId, long timeMs, float visualIndex, float price, float size, string tradeId)
        {
            try
            {
                ChartPipelineIoTelemetry.RecordObserved("Apply Scheduler / Backpressure", "output", symbol, chartSessionId, source, string.Empty, "accepted_render_apply");
                ChartPipelineIoTelemetry.RecordObserved("Render Trade Store", "output", symbol, chartSessionId, source, Safe(tradeId), "timeMs=" + timeMs.ToString(CultureInfo.InvariantCulture));
                // Read outside the lock because Time.frameCount is a Unity call; the last sampled
                // frame overwrites acceptedApplyFrame, so a flushed row carries the most recent
                // frame seen.
                int frame = Time.frameCount;
                lock (acceptedApplyLock)
                {
                    acceptedApplySamplesCollectedTotal++;
                    acceptedApplyFrame = frame;
                    string key = Safe(symbol) + "|" + Safe(source) + "|" + chartSessionId.ToString(CultureInfo.InvariantCulture);
                    AcceptedApplyFrameStats stats;
                    if (!acceptedApplyStats.TryGetValue(key, out stats))
                    {
                        stats = new AcceptedApplyFrameStats();
                        acceptedApplyStats[key] = stats;
                    }
                    stats.Add(symbol, source, chartSessionId, timeMs, visualIndex, price, tradeId);
                }
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Accepted apply telemetry write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one row per filter decision, unlike LogFilterWatcherSample, which only
        /// aggregates.
        /// </summary>
        public static void LogFilterWatcher(string symbol, string action, string source, int chartSessionId, int expectedSessionId, long timeMs, float originalVisual, float correctedVisual, float expectedVisual, float drift, float price, float size, string tradeId, string reason)
        {
            try
            {
                // Only these two exact, case-sensitive action names count as rejections; every
                // other action counts as a valid output.
                bool reject = string.Equals(action, "RejectStaleSession", StringComparison.Ordinal)
                    || string.Equals(action, "RejectInvalid", StringComparison.Ordinal);
                // The input counts as valid only when the trade carries a positive timestamp.
                ChartPipelineIoTelemetry.Record("Timebase / Viewport Mapper", "input", symbol, chartSessionId, 1, 1, timeMs > 0 ? 1 : 0, source, Safe(tradeId), "action=" + Safe(action));
                ChartPipelineIoTelemetry.Record("Timebase / Viewport Mapper", "output", symbol, chartSessionId, 1, 1, reject ? 0 : 1, source, Safe(tradeId), "action=" + Safe(action) + " drift=" + drift.ToString("0.###", CultureInfo.InvariantCulture) + " reason=" + SafeDetail(reason));
                if (string.IsNullOrEmpty(filterWatcherPath))
                {
                    filterWatcherPath = Path.Combine(EnsureDiagnosticsDir(), "chart_filter_watcher.tsv");
                    if (!File.Exists(filterWatcherPath))
                        AppendLineShared(filterWatcherPath, "utc\trealtime\tframe\tsymbol\taction\tsource\tchartSessionId\texpectedSessionId\ttimeMs\toriginalVisual\tcorrectedVisual\texpectedVisual\tdrift\tprice\tsize\ttradeId\treason");
                }
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + TryFrame()
                    + "\t" + Safe(symbol)
                    + "\t" + Safe(action)
                    + "\t" + Safe(source)
                    + "\t" + chartSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + expectedSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + timeMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + originalVisual.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + correctedVisual.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + expectedVisual.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + drift.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + price.ToString("0.########", CultureInfo.InvariantCulture)
                    + "\t" + size.ToString("0.########", CultureInfo.InvariantCulture)
                    + "\t" + Safe(tradeId)
                    + "\t" + SafeDetail(reason);
                AppendLineShared(filterWatcherPath, line);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Chart filter watcher telemetry write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Adds to the per-key summary that FlushFilterWatcherSummary later writes; nothing reaches
        /// disk here.
        /// </summary>
        public static void LogFilterWatcherSample(string symbol, string action, string source, int chartSessionId, int expectedSessionId, bool strict, float driftVisual, float driftSec, string reason)
        {
            try
            {
                int frame = Time.frameCount;
                lock (filterWatcherSummaryLock)
                {
                    // Like the accepted-apply frame, this keeps only the latest frame, which the
                    // flushed rows report.
                    filterWatcherSummaryFrame = frame;
                    string key = Safe(symbol) + "|" + Safe(source) + "|" + chartSessionId.ToString(CultureInfo.InvariantCulture);
                    FilterWatcherFrameStats stats;
                    if (!filterWatcherSummaryStats.TryGetValue(key, out stats))
                    {
                        stats = new FilterWatcherFrameStats();
                        filterWatcherSummaryStats[key] = stats;
                    }
                    stats.Add(symbol, source, chartSessionId, expectedSessionId, action, strict, driftVisual, driftSec, reason);
                }
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Chart filter watcher summary write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// One row per detector footprint. The pipeline record puts the stage in the source slot
        /// and the detector id in the item-id slot.
        /// </summary>
        public static void LogDetectFootprint(string stage, string symbol, int detectId, string detectName, long startMs, long endMs, float startVisual, float endVisual, int coverageTrades, string detail = "")
        {
            try
            {
                ChartPipelineIoTelemetry.RecordObserved("Signals And Detect Setup", "output", symbol, 0, stage, detectId.ToString(CultureInfo.InvariantCulture), "detect=" + Safe(detectName) + " coverageTrades=" + coverageTrades.ToString(CultureInfo.InvariantCulture));
                if (string.IsNullOrEmpty(detectFootprintPath))
                {
                    detectFootprintPath = Path.Combine(EnsureDiagnosticsDir(), "detect_footprint.tsv");
                    if (!File.Exists(detectFootprintPath))
                        AppendLineShared(detectFootprintPath, "utc\trealtime\tframe\tstage\tsymbol\tdetectId\tdetectName\tstartMs\tendMs\tstartVisual\tendVisual\tcoverageTrades\tdetail");
                }
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + TryFrame()
                    + "\t" + Safe(stage)
                    + "\t" + Safe(symbol)
                    + "\t" + detectId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + Safe(detectName)
                    + "\t" + startMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + endMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + startVisual.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + endVisual.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + coverageTrades.ToString(CultureInfo.InvariantCulture)
                    + "\t" + SafeDetail(detail);
                AppendLineShared(detectFootprintPath, line);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Detect footprint telemetry write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the pending frame groups and then always writes one status row, even when no
        /// samples were pending. Both steps run under acceptedApplyLock, so samples from other
        /// threads wait until the flush is done.
        /// </summary>
        public static void FlushAcceptedApply()
        {
            try
            {
                lock (acceptedApplyLock)
                {
                    FlushAcceptedApplyLocked();
                    FlushAcceptedApplyStatusLocked();
                    // Marks that no frame is pending; the next sample sets it again.
                    acceptedApplyFrame = -1;
                }
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Accepted apply telemetry flush failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the accepted-apply flush, this writes nothing at all when no samples are pending.
        /// </summary>
        public static void FlushFilterWatcherSummary()
        {
            try
            {
                lock (filterWatcherSummaryLock)
                {
                    FlushFilterWatcherSummaryLocked();
                    filterWatcherSummaryFrame = -1;
                }
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Chart filter watcher summary flush failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one row per call. Column order must follow the header string exactly, and several
        /// header names differ from the parameter names, for example scopedCount under
        /// exactScopedCount and matched under identityMatched.
        /// </summary>
        public static void LogCanonicalShadowStats(
            string symbol,
            int count,
            long accepted,
            long merged,
            long mergedByStableIdentity,
            long mergedByMarketFingerprint,
            long rejected,
            long evicted,
            long contractAdapted,
            long contractRejected,
            string contractRejectReason,
            long contractConflicts,
            int scopeSessionId,
            int scopeGeneration,
            bool scopeValid,
            int scopedCount,
            int sessionScopedCount,
            long legacyRejectedNew,
            long legacyAcceptedDuplicate,
            bool identityValid,
            string identityReason,
            int payloadConflicts,
            bool projectionValid,
            string projectionReason,
            long projectionRevision,
            int projected,
            int legacy,
            int matched,
            int missing,
            int extra,
            int visualCompared,
            int drifted,
            float maxDrift,
            double projectionMs)
        {
            try
            {
                if (string.IsNullOrEmpty(canonicalShadowStatsPath))
                    canonicalShadowStatsPath = Path.Combine(EnsureDiagnosticsDir(), "canonical_shadow_stats.tsv");
                // Checks the first line of an existing file against this header; if a column is
                // added or renamed here, the old file is moved aside and a new one started.
                EnsureTelemetryHeader(canonicalShadowStatsPath, "utc\trealtime\tframe\tsymbol\tcount\taccepted\tmerged\tmergedByStableIdentity\tmergedByMarketFingerprint\trejected\tevicted\tcontractAdapted\tcontractRejected\tcontractRejectReason\tcontractConflicts\tscopeSessionId\tscopeGeneration\tscopeValid\texactScopedCount\tsessionScopedCount\tlegacyRejectedNew\tlegacyAcceptedDuplicate\tidentityValid\tidentityReason\tpayloadConflicts\tprojectionValid\tprojectionReason\tprojectionRevision\tprojected\tlegacy\tidentityMatched\tidentityMissing\tidentityExtra\tvisualCompared\tvisualDrifted\tmaxVisualDrift\tparityMs");
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + TryFrame()
                    + "\t" + Safe(symbol)
                    + "\t" + count.ToString(CultureInfo.InvariantCulture)
                    + "\t" + accepted.ToString(CultureInfo.InvariantCulture)
                    + "\t" + merged.ToString(CultureInfo.InvariantCulture)
                    + "\t" + mergedByStableIdentity.ToString(CultureInfo.InvariantCulture)
                    + "\t" + mergedByMarketFingerprint.ToString(CultureInfo.InvariantCulture)
                    + "\t" + rejected.ToString(CultureInfo.InvariantCulture)
                    + "\t" + evicted.ToString(CultureInfo.InvariantCulture)
                    + "\t" + contractAdapted.ToString(CultureInfo.InvariantCulture)
                    + "\t" + contractRejected.ToString(CultureInfo.InvariantCulture)
                    + "\t" + Safe(contractRejectReason)
                    + "\t" + contractConflicts.ToString(CultureInfo.InvariantCulture)
                    + "\t" + scopeSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + scopeGeneration.ToString(CultureInfo.InvariantCulture)
                    + "\t" + scopeValid.ToString(CultureInfo.InvariantCulture)
                    + "\t" + scopedCount.ToString(CultureInfo.InvariantCulture)
                    + "\t" + sessionScopedCount.ToString(CultureInfo.InvariantCulture)
                    + "\t" + legacyRejectedNew.ToString(CultureInfo.InvariantCulture)
                    + "\t" + legacyAcceptedDuplicate.ToString(CultureInfo.InvariantCulture)
                    + "\t" + identityValid.ToString(CultureInfo.InvariantCulture)
                    + "\t" + Safe(identityReason)
                    + "\t" + payloadConflicts.ToString(CultureInfo.InvariantCulture)
                    + "\t" + projectionValid.ToString(CultureInfo.InvariantCulture)
                    + "\t" + Safe(projectionReason)
                    + "\t" + projectionRevision.ToString(CultureInfo.InvariantCulture)
                    + "\t" + projected.ToString(CultureInfo.InvariantCulture)
                    + "\t" + legacy.ToString(CultureInfo.InvariantCulture)
                    + "\t" + matched.ToString(CultureInfo.InvariantCulture)
                    + "\t" + missing.ToString(CultureInfo.InvariantCulture)
                    + "\t" + extra.ToString(CultureInfo.InvariantCulture)
                    + "\t" + visualCompared.ToString(CultureInfo.InvariantCulture)
                    + "\t" + drifted.ToString(CultureInfo.InvariantCulture)
                    + "\t" + maxDrift.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + projectionMs.ToString("0.###", CultureInfo.InvariantCulture);
                AppendLineShared(canonicalShadowStatsPath, line);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Canonical shadow telemetry write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one row describing a bootstrap result for a chart session and feed generation;
        /// the header is checked the same way as for the shadow statistics.
        /// </summary>
        public static void LogCanonicalBootstrap(
            string symbol,
            int chartSessionId,
            int feedGeneration,
            CanonicalBootstrapResult result,
            double durationMs)
        {
            try
            {
                if (string.IsNullOrEmpty(canonicalBootstrapPath))
                    canonicalBootstrapPath = Path.Combine(EnsureDiagnosticsDir(), "canonical_bootstrap.tsv");
                EnsureTelemetryHeader(canonicalBootstrapPath, "utc\trealtime\tframe\tsymbol\tchartSessionId\tfeedGeneration\tready\tsnapshotCount\taccepted\tmerged\trejected\tminEventTimeMs\tmaxEventTimeMs\tdurationMs");
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + TryFrame()
                    + "\t" + Safe(symbol)
                    + "\t" + chartSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + feedGeneration.ToString(CultureInfo.InvariantCulture)
                    + "\t" + result.IsReady.ToString(CultureInfo.InvariantCulture)
                    + "\t" + result.SnapshotCount.ToString(CultureInfo.InvariantCulture)
                    + "\t" + result.Accepted.ToString(CultureInfo.InvariantCulture)
                    + "\t" + result.Merged.ToString(CultureInfo.InvariantCulture)
                    + "\t" + result.Rejected.ToString(CultureInfo.InvariantCulture)
                    + "\t" + result.MinEventTimeMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + result.MaxEventTimeMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + durationMs.ToString("0.###", CultureInfo.InvariantCulture);
                AppendLineShared(canonicalBootstrapPath, line);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Canonical bootstrap telemetry write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true for every outcome except "reject" (any case) with one of the two exact
        /// duplicate-or-invalid reasons. Those rows are limited to one per 60 frames. Example: a
        /// qualifying reject at frame 100 is written, those at frames 101 to 159 are counted as
        /// suppressed, and one at frame 160 is written again.
        /// </summary>
        public static bool ShouldWriteApplyAudit(string outcome, string symbol, string source, string reason)
        {
            if (!string.Equals(outcome, "reject", StringComparison.OrdinalIgnoreCase))
                return true;
            string safeReason = reason ?? string.Empty;
            bool duplicateOrInvalid = string.Equals(safeReason, "event_duplicate_or_invalid", StringComparison.Ordinal)
                || string.Equals(safeReason, "render_duplicate_or_invalid", StringComparison.Ordinal);
            if (!duplicateOrInvalid)
                return true;
            int frame = Time.frameCount;
            // Covers every qualifying reject within the gap, whatever its symbol, source or
            // reason.
            if (frame - lastApplyAuditDropFrame < DuplicateRejectAuditMinFrameGap)
            {
                lastApplyAuditDropSuppressed++;
                return false;
            }
            string key = Safe(symbol) + "|" + Safe(source) + "|" + safeReason;
            if (frame == lastApplyAuditDropFrame && string.Equals(key, lastApplyAuditDropKey, StringComparison.Ordinal))
            {
                lastApplyAuditDropSuppressed++;
                return false;
            }
            // Remembers the key and frame of the row just allowed; these fields are cleared by
            // ResetSessionState.
            lastApplyAuditDropKey = key;
            lastApplyAuditDropFrame = frame;
            lastApplyAuditDropSuppressed = 0;
            return true;
        }

        /// <summary>
        /// Must be called while holding acceptedApplyLock. It writes one row per aggregate key,
        /// plus a burst row where one timestamp repeats often enough, then clears the aggregates.
        /// </summary>
        private static void FlushAcceptedApplyLocked()
        {
            if (acceptedApplyStats.Count <= 0)
                return;
            // Both paths are set together, so the burst file always sits in the same diagnostics
            // folder as the frame file.
            if (string.IsNullOrEmpty(acceptedApplyPath) || string.IsNullOrEmpty(timestampBurstPath))
            {
                string dir = EnsureDiagnosticsDir();
                acceptedApplyPath = Path.Combine(dir, "chart_apply_accepted_frames.tsv");
                timestampBurstPath = Path.Combine(dir, "chart_timestamp_bursts.tsv");
            }
            if (!File.Exists(acceptedApplyPath))
                AppendLineShared(acceptedApplyPath, "utc\trealtime\tframe\tsymbol\tsource\tchartSessionId\tcount\tminTimeMs\tmaxTimeMs\tminVisual\tmaxVisual\tminPrice\tmaxPrice\tmaxSameTimestampMs\tmaxSameTimestampCount\tfirstTradeId\tlastTradeId");
            if (!File.Exists(timestampBurstPath))
                AppendLineShared(timestampBurstPath, "utc\trealtime\tframe\tsymbol\tsource\tchartSessionId\ttimeMs\tcount\tminVisual\tmaxVisual\tminPrice\tmaxPrice");
            foreach (AcceptedApplyFrameStats stats in acceptedApplyStats.Values)
            {
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + acceptedApplyFrame.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.Symbol
                    + "\t" + stats.Source
                    + "\t" + stats.ChartSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.Count.ToString(CultureInfo.InvariantCulture)
                    + "\t" + (stats.MinTimeMs == long.MaxValue ? "0" : stats.MinTimeMs.ToString(CultureInfo.InvariantCulture))
                    + "\t" + stats.MaxTimeMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.MinVisual.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + stats.MaxVisual.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + stats.MinPrice.ToString("0.########", CultureInfo.InvariantCulture)
                    + "\t" + stats.MaxPrice.ToString("0.########", CultureInfo.InvariantCulture)
                    + "\t" + stats.MaxSameTimestampMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.MaxSameTimestampCount.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.FirstTradeId
                    + "\t" + stats.LastTradeId;
                try
                {
                    // A false return means the writer queue did not take the row. The row is then
                    // counted as unwritten and the status row reports queue_rejected.
                    if (AppendLineShared(acceptedApplyPath, line))
                    {
                        acceptedApplyRowsFlushedTotal++;
                        acceptedApplyLastFrameWriteOk = true;
                        acceptedApplyLastFrameWriteError = string.Empty;
                    }
                    else
                    {
                        acceptedApplyLastFrameWriteOk = false;
                        acceptedApplyLastFrameWriteError = "queue_rejected";
                    }
                }
                catch (Exception ex)
                {
                    acceptedApplyLastFrameWriteOk = false;
                    acceptedApplyLastFrameWriteError = ex.GetType().Name + ":" + ex.Message;
                    WriteTelemetryError("Accepted apply frame row write failed: " + acceptedApplyLastFrameWriteError);
                }
                // Example: if 30 accepted trades in one group share a timestamp, 30 ≥ 24, so that
                // timestamp and count are also written to the burst file.
                if (stats.MaxSameTimestampCount >= TimestampBurstLogThreshold)
                {
                    string burst = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                        + "\t" + TryRealtime()
                        + "\t" + acceptedApplyFrame.ToString(CultureInfo.InvariantCulture)
                        + "\t" + stats.Symbol
                        + "\t" + stats.Source
                        + "\t" + stats.ChartSessionId.ToString(CultureInfo.InvariantCulture)
                        + "\t" + stats.MaxSameTimestampMs.ToString(CultureInfo.InvariantCulture)
                        + "\t" + stats.MaxSameTimestampCount.ToString(CultureInfo.InvariantCulture)
                        + "\t" + stats.MinVisual.ToString("0.###", CultureInfo.InvariantCulture)
                        + "\t" + stats.MaxVisual.ToString("0.###", CultureInfo.InvariantCulture)
                        + "\t" + stats.MinPrice.ToString("0.########", CultureInfo.InvariantCulture)
                        + "\t" + stats.MaxPrice.ToString("0.########", CultureInfo.InvariantCulture);
                    AppendLineShared(timestampBurstPath, burst);
                }
            }
            acceptedApplyLastFlushFrame = acceptedApplyFrame;
            acceptedApplyStats.Clear();
        }

        /// <summary>
        /// Must be called while holding acceptedApplyLock. It combines this class's counters with
        /// the async writer's snapshot of the frame file into one health row.
        /// </summary>
        private static void FlushAcceptedApplyStatusLocked()
        {
            if (string.IsNullOrEmpty(acceptedApplyStatusPath))
                acceptedApplyStatusPath = Path.Combine(EnsureDiagnosticsDir(), "chart_apply_accepted_status.tsv");
            EnsureTelemetryHeader(acceptedApplyStatusPath, AcceptedApplyStatusHeader);
            TelemetryFileWriterSnapshot fileSnapshot = TelemetryAsyncWriter.SnapshotFile(acceptedApplyPath);
            // Reports no more rows than the writer says it has written. Example: 120 rows queued
            // and 115 written gives 115.
            long rowsVisible = Math.Min(acceptedApplyRowsFlushedTotal, fileSnapshot.Written);
            long fileLength = fileSnapshot.FileLength;
            // A LastWriteUtc of DateTime.MinValue means nothing has been written yet; the column
            // then shows "-" because Safe maps the empty string.
            string lastWrite = fileSnapshot.LastWriteUtc > DateTime.MinValue ? fileSnapshot.LastWriteUtc.ToString("O", CultureInfo.InvariantCulture) : string.Empty;
            // Reported as failed if the last queue attempt failed or the writer has recorded any
            // error for the file; a writer error count takes priority in the error column.
            bool writeOk = acceptedApplyLastFrameWriteOk && fileSnapshot.Errors == 0;
            string writeError = fileSnapshot.Errors > 0 ? "writer_errors=" + fileSnapshot.Errors.ToString(CultureInfo.InvariantCulture) : acceptedApplyLastFrameWriteError;
            string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                + "\t" + TryRealtime()
                + "\t" + TryFrame()
                + "\t" + acceptedApplySamplesCollectedTotal.ToString(CultureInfo.InvariantCulture)
                + "\t" + rowsVisible.ToString(CultureInfo.InvariantCulture)
                + "\t" + acceptedApplyStats.Count.ToString(CultureInfo.InvariantCulture)
                + "\t" + acceptedApplyLastFlushFrame.ToString(CultureInfo.InvariantCulture)
                + "\t" + EnableAcceptedApplyTelemetry.ToString(CultureInfo.InvariantCulture)
                + "\t" + fileLength.ToString(CultureInfo.InvariantCulture)
                + "\t" + Safe(lastWrite)
                + "\t" + writeOk.ToString(CultureInfo.InvariantCulture)
                + "\t" + SafeDetail(writeError);
            AppendLineShared(acceptedApplyStatusPath, line);
        }

        /// <summary>
        /// A missing file gets the header queued. An existing file is kept only if its first line
        /// equals the header exactly. Otherwise it is renamed with a ".legacy-" and UTC-timestamp
        /// suffix, a new header is queued, and the rotation is noted in the error log.
        /// </summary>
        private static void EnsureTelemetryHeader(string path, string header)
        {
            if (!File.Exists(path))
            {
                AppendLineShared(path, header);
                return;
            }

            try
            {
                string firstLine = string.Empty;
                // The first line is read synchronously from disk; any I/O error is caught below
                // and reported, and the row is still appended by the caller.
                using (StreamReader reader = new StreamReader(path))
                    firstLine = reader.ReadLine() ?? string.Empty;
                if (string.Equals(firstLine, header, StringComparison.Ordinal))
                    return;

                string rotated = path + ".legacy-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                File.Move(path, rotated);
                AppendLineShared(path, header);
                WriteTelemetryError("Telemetry TSV schema rotated: " + Path.GetFileName(path) + " -> " + Path.GetFileName(rotated));
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Telemetry header check failed: " + Path.GetFileName(path) + " " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Must be called while holding filterWatcherSummaryLock. It writes one row per key and
        /// clears the aggregates.
        /// </summary>
        private static void FlushFilterWatcherSummaryLocked()
        {
            if (filterWatcherSummaryStats.Count <= 0)
                return;
            if (string.IsNullOrEmpty(filterWatcherSummaryPath))
                filterWatcherSummaryPath = Path.Combine(EnsureDiagnosticsDir(), "chart_filter_watcher_summary.tsv");
            if (!File.Exists(filterWatcherSummaryPath))
                AppendLineShared(filterWatcherSummaryPath, "utc\trealtime\tframe\tsymbol\tsource\tchartSessionId\texpectedSessionId\tchecked\tstrictChecked\taccepted\tcorrected\trejected\tstaleRejected\tinvalidRejected\tmaxDriftVisual\tmaxDriftSec\tavgDriftSec\tlastReason");
            foreach (FilterWatcherFrameStats stats in filterWatcherSummaryStats.Values)
            {
                // Average drift is the clamped drift total divided by the checks. Example: a total
                // of 1.5 s over 3 checks gives 0.5; with zero checks it is 0.
                float avgDrift = stats.Checked > 0 ? stats.DriftSecTotal / stats.Checked : 0f;
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + filterWatcherSummaryFrame.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.Symbol
                    + "\t" + stats.Source
                    + "\t" + stats.ChartSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.ExpectedSessionId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.Checked.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.StrictChecked.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.Accepted.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.Corrected.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.Rejected.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.StaleRejected.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.InvalidRejected.ToString(CultureInfo.InvariantCulture)
                    + "\t" + stats.MaxDriftVisual.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + stats.MaxDriftSec.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + avgDrift.ToString("0.###", CultureInfo.InvariantCulture)
                    + "\t" + stats.LastReason;
                AppendLineShared(filterWatcherSummaryPath, line);
            }
            filterWatcherSummaryStats.Clear();
        }

        /// <summary>
        /// Timing state for one chart open. Source, symbol and start are fixed at creation; the
        /// last-stage fields are updated under profileLock by each stage call.
        /// </summary>
        private sealed class OpenProfile
        {
            public readonly string Source;
            public readonly string Symbol;
            public readonly long StartTicks;
            public long LastStageTicks;
            public string LastStage;

            public OpenProfile(string source, string symbol, long startTicks)
            {
                Source = source;
                Symbol = symbol;
                StartTicks = startTicks;
                // Starting the stage clock at the open's start makes the first stage's stageMs
                // equal its totalMs.
                LastStageTicks = startTicks;
                LastStage = "start";
            }
        }

        private sealed class ThrottledLogState
        {
            public int Suppressed;
            /// <summary>
            /// Negative infinity ensures the first throttled call for a key always passes the
            /// interval check.
            /// </summary>
            public float LastWriteTime = float.NegativeInfinity;
        }
        /// <summary>
        /// Accumulates the accepted applies for one key between flushes. Symbol, source and session
        /// are overwritten on each add, so the row shows the last values seen.
        /// </summary>
        private sealed class AcceptedApplyFrameStats
        {
            public string Symbol;
            public string Source;
            public int ChartSessionId;
            public int Count;
            public long MinTimeMs = long.MaxValue;
            public long MaxTimeMs;
            public float MinVisual = float.PositiveInfinity;
            public float MaxVisual = float.NegativeInfinity;
            public float MinPrice = float.PositiveInfinity;
            public float MaxPrice = float.NegativeInfinity;
            public long MaxSameTimestampMs;
            public int MaxSameTimestampCount;
            public string FirstTradeId = string.Empty;
            public string LastTradeId = string.Empty;
            /// <summary>
            /// Counts accepted trades per exact timestamp within one flush window; it is discarded
            /// with the object when the aggregates are cleared.
            /// </summary>
            public readonly Dictionary<long, int> TimeBuckets = new Dictionary<long, int>();

            public void Add(string symbol, string source, int chartSessionId, long timeMs, float visualIndex, float price, string tradeId)
            {
                Symbol = ChartTelemetry.Safe(symbol);
                Source = ChartTelemetry.Safe(source);
                ChartSessionId = chartSessionId;
                Count++;
                MinTimeMs = Math.Min(MinTimeMs, timeMs);
                // MaxTimeMs starts at 0, so if every sample has a negative timestamp, 0 remains
                // the reported maximum.
                MaxTimeMs = Math.Max(MaxTimeMs, timeMs);
                MinVisual = Math.Min(MinVisual, visualIndex);
                MaxVisual = Math.Max(MaxVisual, visualIndex);
                MinPrice = Math.Min(MinPrice, price);
                MaxPrice = Math.Max(MaxPrice, price);
                if (string.IsNullOrEmpty(FirstTradeId))
                    FirstTradeId = ChartTelemetry.Safe(tradeId);
                LastTradeId = ChartTelemetry.Safe(tradeId);
                // Only positive timestamps enter the bucket count. Example: times 1000, 1000,
                // 1005, 1000 bring bucket 1000 to 3, which sets MaxSameTimestampCount 3 at 1000. A
                // tie does not replace the leader because the comparison is strict.
                if (timeMs > 0)
                {
                    int bucket;
                    TimeBuckets.TryGetValue(timeMs, out bucket);
                    bucket++;
                    TimeBuckets[timeMs] = bucket;
                    if (bucket > MaxSameTimestampCount)
                    {
                        MaxSameTimestampCount = bucket;
                        MaxSameTimestampMs = timeMs;
                    }
                }
            }
        }
        /// <summary>
        /// Accumulates filter-watcher decisions for one key between flushes; the session ids and
        /// last reason reflect the most recent sample.
        /// </summary>
        private sealed class FilterWatcherFrameStats
        {
            public string Symbol;
            public string Source;
            public int ChartSessionId;
            public int ExpectedSessionId;
            public int Checked;
            public int StrictChecked;
            public int Accepted;
            public int Corrected;
            public int Rejected;
            public int StaleRejected;
            public int InvalidRejected;
            public float MaxDriftVisual;
            public float MaxDriftSec;
            public float DriftSecTotal;
            public string LastReason = string.Empty;

            public void Add(string symbol, string source, int chartSessionId, int expectedSessionId, string action, bool strict, float driftVisual, float driftSec, string reason)
            {
                Symbol = ChartTelemetry.Safe(symbol);
                Source = ChartTelemetry.Safe(source);
                ChartSessionId = chartSessionId;
                ExpectedSessionId = expectedSessionId;
                Checked++;
                if (strict)
                    StrictChecked++;
                // Each sample lands in exactly one bucket: CorrectVisualIndex adds to Corrected,
                // the two reject actions add to Rejected and their own counter, and any other
                // action counts as Accepted.
                if (string.Equals(action, "CorrectVisualIndex", StringComparison.Ordinal))
                    Corrected++;
                else if (string.Equals(action, "RejectStaleSession", StringComparison.Ordinal))
                {
                    Rejected++;
                    StaleRejected++;
                }
                else if (string.Equals(action, "RejectInvalid", StringComparison.Ordinal))
                {
                    Rejected++;
                    InvalidRejected++;
                }
                else
                    Accepted++;
                // Negative drifts are clamped to zero before taking the maximum and before adding
                // to the total, so they lower neither the maxima nor the average.
                MaxDriftVisual = Math.Max(MaxDriftVisual, Math.Max(0f, driftVisual));
                MaxDriftSec = Math.Max(MaxDriftSec, Math.Max(0f, driftSec));
                DriftSecTotal += Math.Max(0f, driftSec);
                LastReason = ChartTelemetry.SafeDetail(reason);
            }
        }
    }
}
