using System;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

namespace TickTerminalBench
{
    public static partial class ChartTelemetry
    {
        public static void LogGapRepairLifecycle(string stage, string symbol, string gapId, string requestId, string kind, string reason, string source, long startMs, long endMs, int returnedTrades = 0, int appliedTrades = 0, int duplicateEvents = 0, int renderHealed = 0, string detail = "")
        {
            try
            {
                string safeStage = stage ?? string.Empty;
                bool valid = !string.Equals(safeStage, "timeout", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(safeStage, "failed", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(safeStage, "remote_timeout", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(safeStage, "local_timeout", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(safeStage, "remote_failed", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(safeStage, "local_failed", StringComparison.OrdinalIgnoreCase);
                bool input = string.Equals(safeStage, "request", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(safeStage, "request_started", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(safeStage, "queued", StringComparison.OrdinalIgnoreCase)
                    || safeStage.EndsWith("_request", StringComparison.OrdinalIgnoreCase)
                    || safeStage.EndsWith("_started", StringComparison.OrdinalIgnoreCase);
                ChartPipelineIoTelemetry.Record("Gap Repair / Backfill", input ? "input" : "output", symbol, 0, 1, 1, valid ? 1 : 0, source, string.IsNullOrWhiteSpace(requestId) ? gapId : requestId, "stage=" + Safe(stage) + " returned=" + returnedTrades.ToString(CultureInfo.InvariantCulture) + " applied=" + appliedTrades.ToString(CultureInfo.InvariantCulture) + " duplicates=" + duplicateEvents.ToString(CultureInfo.InvariantCulture) + " detail=" + SafeDetail(detail));
                if (string.IsNullOrEmpty(gapRepairLifecyclePath))
                {
                    gapRepairLifecyclePath = Path.Combine(EnsureDiagnosticsDir(), "gap_repair_lifecycle.tsv");
                    if (!File.Exists(gapRepairLifecyclePath))
                        AppendLineShared(gapRepairLifecyclePath, "utc\trealtime\tframe\tstage\tsymbol\tgapId\trequestId\tkind\treason\tsource\tstartMs\tendMs\treturnedTrades\tappliedTrades\tduplicateEvents\trenderHealed\tdetail");
                }
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + TryFrame()
                    + "\t" + Safe(stage)
                    + "\t" + Safe(symbol)
                    + "\t" + Safe(gapId)
                    + "\t" + Safe(requestId)
                    + "\t" + Safe(kind)
                    + "\t" + SafeDetail(reason)
                    + "\t" + Safe(source)
                    + "\t" + startMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + endMs.ToString(CultureInfo.InvariantCulture)
                    + "\t" + returnedTrades.ToString(CultureInfo.InvariantCulture)
                    + "\t" + appliedTrades.ToString(CultureInfo.InvariantCulture)
                    + "\t" + duplicateEvents.ToString(CultureInfo.InvariantCulture)
                    + "\t" + renderHealed.ToString(CultureInfo.InvariantCulture)
                    + "\t" + SafeDetail(detail);
                AppendLineShared(gapRepairLifecyclePath, line);
                AppendGapRepairSummary(stage, returnedTrades, appliedTrades, duplicateEvents, renderHealed);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Gap repair lifecycle write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void AppendGapRepairSummary(string stage, int returnedTrades, int appliedTrades, int duplicateEvents, int renderHealed)
        {
            gapRepairStats.Record(stage, returnedTrades, appliedTrades, duplicateEvents, renderHealed);
            GapRepairStatsSnapshot snapshot = gapRepairStats.Snapshot;
            if (snapshot.TotalRequests <= 0)
                return;

            if (string.IsNullOrEmpty(gapRepairSummaryPath))
                gapRepairSummaryPath = Path.Combine(EnsureDiagnosticsDir(), "gap_repair_summary.tsv");
            TelemetrySchemaFile.EnsureHeader(gapRepairSummaryPath, GapRepairSummaryHeader, "gap-repair-summary-v1");

            string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                + "\t" + TryRealtime()
                + "\t" + TryFrame()
                + "\t" + snapshot.ToTelemetryLine();
            AppendLineShared(gapRepairSummaryPath, line);
        }
        public static int StartOpenProfile(string source, string symbol, string detail = "")
        {
            int id = Interlocked.Increment(ref nextOpenProfileId);
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            lock (profileLock)
            {
                openProfiles[id] = new OpenProfile(Safe(source), Safe(symbol), ticks);
            }
            Log("chart_open_profile_start", symbol, "openId=" + id.ToString(CultureInfo.InvariantCulture) + " source=" + Safe(source) + PrefixDetail(detail));
            ChartPipelineIoTelemetry.RecordObserved("Chart Lifecycle Controller", "input", symbol, 0, source, "openId=" + id.ToString(CultureInfo.InvariantCulture), detail);
            AppendOpenProfileStageRow(id, Safe(source), Safe(symbol), "start", "0.0", "0.0", SafeDetail(detail));
            return id;
        }

        public static void StageOpenProfile(int openId, string stage, string symbol, string detail = "")
        {
            if (openId <= 0)
                return;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            string stageMs = "0.0";
            string totalMs = "0.0";
            string source = "-";
            lock (profileLock)
            {
                OpenProfile profile;
                if (openProfiles.TryGetValue(openId, out profile))
                {
                    source = profile.Source;
                    stageMs = ((now - profile.LastStageTicks) * StopwatchToMs).ToString("0.0", CultureInfo.InvariantCulture);
                    totalMs = ((now - profile.StartTicks) * StopwatchToMs).ToString("0.0", CultureInfo.InvariantCulture);
                    profile.LastStageTicks = now;
                    profile.LastStage = Safe(stage);
                }
                else
                    return;
            }
            Log("chart_open_profile_stage", symbol, "openId=" + openId.ToString(CultureInfo.InvariantCulture) + " stage=" + Safe(stage) + " stageMs=" + stageMs + " totalMs=" + totalMs + PrefixDetail(detail));
            RecordOpenStageIo(openId, source, stage, symbol, detail, true);
            AppendOpenProfileStageRow(openId, source, Safe(symbol), Safe(stage), stageMs, totalMs, SafeDetail(detail));
        }

        public static void FinishOpenProfile(int openId, string symbol, string outcome, string detail = "")
        {
            if (openId <= 0)
                return;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            OpenProfile profile = null;
            lock (profileLock)
            {
                if (openProfiles.TryGetValue(openId, out profile))
                    openProfiles.Remove(openId);
                else
                    return;
            }
            string source = profile != null ? profile.Source : "-";
            string total = profile != null ? ((now - profile.StartTicks) * StopwatchToMs).ToString("0.0", CultureInfo.InvariantCulture) : "0.0";
            string lastStage = profile != null ? profile.LastStage : "-";
            string safeOutcome = Safe(outcome);
            string safeSymbol = Safe(string.IsNullOrWhiteSpace(symbol) && profile != null ? profile.Symbol : symbol);
            string safeDetail = SafeDetail(detail);
            Log("chart_open_profile_finish", safeSymbol, "openId=" + openId.ToString(CultureInfo.InvariantCulture) + " source=" + source + " outcome=" + safeOutcome + " totalMs=" + total + " lastStage=" + lastStage + PrefixDetail(detail));
            RecordOpenStageIo(openId, source, "finish", safeSymbol, "outcome=" + safeOutcome + " " + safeDetail, !IsFailureOutcome(safeOutcome));
            AppendOpenProfileRow(openId, source, safeSymbol, safeOutcome, total, lastStage, safeDetail);
            AppendOpenProfileStageRow(openId, source, safeSymbol, "finish", "0.0", total, "outcome=" + safeOutcome + " lastStage=" + lastStage + PrefixDetail(safeDetail));
        }

        private static void RecordOpenStageIo(int openId, string source, string stage, string symbol, string detail, bool valid)
        {
            string safeStage = Safe(stage);
            string direction = "output";
            string stageName = "Chart Lifecycle Controller";
            if (safeStage.Contains("request_start") || safeStage.EndsWith("_start", StringComparison.Ordinal) || safeStage.Contains("connect_start"))
                direction = "input";
            if (safeStage.Contains("websocket") || safeStage.Contains("feed_"))
                stageName = "Live Feed Ingress";
            else if (safeStage.Contains("fast_open") || safeStage.Contains("hot_prefetch") || safeStage.Contains("cache_snapshot") || safeStage.Contains("first_tick_data"))
                stageName = "Fast Open / Hot Snapshot";
            else if (safeStage.Contains("history_window") || safeStage.Contains("history_seed") || safeStage.Contains("progressive"))
                stageName = "Progressive History Loader";
            else if (safeStage.Contains("urgent_repair") || safeStage.Contains("repair"))
                stageName = "Gap Repair / Backfill";
            ChartPipelineIoTelemetry.Record(stageName, direction, symbol, 0, 1, 1, valid ? 1 : 0, source, "openId=" + openId.ToString(CultureInfo.InvariantCulture), "stage=" + safeStage + " " + SafeDetail(detail));
            if (safeStage.Contains("fast_open") || safeStage.Contains("cache_snapshot") || safeStage.Contains("history_window") || safeStage.Contains("urgent_repair") || SafeDetail(detail).Contains("endpoint="))
                ChartPipelineIoTelemetry.Record("Remote Cache Service", direction, symbol, 0, 1, 1, valid ? 1 : 0, source, "openId=" + openId.ToString(CultureInfo.InvariantCulture), "stage=" + safeStage + " " + SafeDetail(detail));
        }

        private static bool IsFailureOutcome(string outcome)
        {
            if (string.IsNullOrWhiteSpace(outcome))
                return false;
            string safe = outcome.ToLowerInvariant();
            return safe.Contains("timeout") || safe.Contains("error") || safe.Contains("failed") || safe.Contains("stale");
        }

        private static bool IsRejectedApplyOutcome(string outcome)
        {
            if (string.IsNullOrWhiteSpace(outcome))
                return false;
            string safe = outcome.ToLowerInvariant();
            return safe.Contains("reject") || safe.Contains("duplicate") || safe.Contains("invalid") || safe.Contains("stale") || safe.Contains("drop");
        }

        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim().Replace(' ', '_');
        }

        private static string TryRealtime()
        {
            try { return Time.realtimeSinceStartup.ToString("0.000", CultureInfo.InvariantCulture); }
            catch { return "-"; }
        }

        private static string TryFrame()
        {
            try { return Time.frameCount.ToString(CultureInfo.InvariantCulture); }
            catch { return "-"; }
        }

        private static void TryDebugLog(string message)
        {
#if !UNITY_EDITOR
            try { Debug.Log(message); }
            catch { }
#endif
        }

        private static void TryDebugWarning(string message)
        {
#if !UNITY_EDITOR
            try { Debug.LogWarning(message); }
            catch { }
#endif
        }

        private static string PrefixDetail(string detail)
        {
            return string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail.Trim();
        }

        private static string SafeDetail(string detail)
        {
            return string.IsNullOrWhiteSpace(detail) ? string.Empty : detail.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        private static void AppendOpenProfileRow(int openId, string source, string symbol, string outcome, string totalMs, string lastStage, string detail)
        {
            try
            {
                if (string.IsNullOrEmpty(openProfilePath))
                    openProfilePath = Path.Combine(EnsureDiagnosticsDir(), "chart_open_profiles.tsv");
                if (!File.Exists(openProfilePath))
                    AppendLineShared(openProfilePath, "utc\topenId\tsource\tsymbol\toutcome\ttotalMs\tlastStage\tdetail");
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + openId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + source
                    + "\t" + symbol
                    + "\t" + outcome
                    + "\t" + totalMs
                    + "\t" + lastStage
                    + "\t" + detail;
                AppendLineShared(openProfilePath, line);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Chart open profile write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void AppendOpenProfileStageRow(int openId, string source, string symbol, string stage, string stageMs, string totalMs, string detail)
        {
            try
            {
                if (string.IsNullOrEmpty(openProfileStagePath))
                    openProfileStagePath = Path.Combine(EnsureDiagnosticsDir(), "chart_open_profile_stages.tsv");
                if (!File.Exists(openProfileStagePath))
                    AppendLineShared(openProfileStagePath, "utc\trealtime\tframe\topenId\tsource\tsymbol\tstage\tstageMs\ttotalMs\tdetail");
                string line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + "\t" + TryRealtime()
                    + "\t" + TryFrame()
                    + "\t" + openId.ToString(CultureInfo.InvariantCulture)
                    + "\t" + Safe(source)
                    + "\t" + Safe(symbol)
                    + "\t" + Safe(stage)
                    + "\t" + Safe(stageMs)
                    + "\t" + Safe(totalMs)
                    + "\t" + SafeDetail(detail);
                AppendLineShared(openProfileStagePath, line);
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Chart open profile stage write failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static bool AppendLineShared(string path, string line)
        {
            return TelemetryAsyncWriter.TryEnqueue(path, line);
        }

        private static void WriteStartupMarker(string source)
        {
            if (startupMarkerWritten)
                return;
            try
            {
                logPath = Path.Combine(EnsureDiagnosticsDir(), "chart_latency.log");
                if (!File.Exists(logPath))
                    File.AppendAllText(logPath, "# utc event symbol realtime frame detail" + Environment.NewLine);
                string marker = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                    + " event=chart_telemetry_started symbol=- realtime=" + TryRealtime() + " frame=" + TryFrame()
                    + " sessionId=" + Safe(TelemetrySessionManager.SessionId)
                    + " source=" + Safe(source)
                    + " diagnosticsDir=" + SafeDetail(TelemetrySessionManager.DiagnosticsDirectory);
                File.AppendAllText(logPath, marker + Environment.NewLine);
                startupMarkerWritten = true;
            }
            catch (Exception ex)
            {
                WriteTelemetryError("Chart telemetry startup marker failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void ResetSessionState()
        {
            lock (profileLock)
            {
                openProfiles.Clear();
                nextOpenProfileId = 0;
            }
            lock (throttleLock)
                throttledLogs.Clear();
            lock (acceptedApplyLock)
            {
                acceptedApplyStats.Clear();
                acceptedApplyFrame = -1;
                acceptedApplySamplesCollectedTotal = 0;
                acceptedApplyRowsFlushedTotal = 0;
                acceptedApplyLastFlushFrame = -1;
                acceptedApplyLastFrameWriteOk = true;
                acceptedApplyLastFrameWriteError = string.Empty;
            }
            lock (filterWatcherSummaryLock)
            {
                filterWatcherSummaryStats.Clear();
                filterWatcherSummaryFrame = -1;
            }

            logPath = string.Empty;
            openProfilePath = string.Empty;
            openProfileStagePath = string.Empty;
            applyAuditPath = string.Empty;
            acceptedApplyPath = string.Empty;
            timestampBurstPath = string.Empty;
            acceptedApplyStatusPath = string.Empty;
            detectFootprintPath = string.Empty;
            gapRepairLifecyclePath = string.Empty;
            gapLifecycleStatePath = string.Empty;
            gapPostApplyVerificationPath = string.Empty;
            gapRepairSummaryPath = string.Empty;
            filterWatcherPath = string.Empty;
            filterWatcherSummaryPath = string.Empty;
            canonicalShadowStatsPath = string.Empty;
            canonicalBootstrapPath = string.Empty;
            telemetryErrorPath = string.Empty;
            startupMarkerWritten = false;
            lastApplyAuditDropKey = string.Empty;
            lastApplyAuditDropFrame = -1000000;
            lastApplyAuditDropSuppressed = 0;
        }

        private static void TryDeleteTelemetryFile(string path)
        {
            try { File.Delete(path); }
            catch { }
        }

        private static string EnsureDiagnosticsDir()
        {
            TelemetrySessionManager.PrepareSession();
            string dir = TelemetrySessionManager.DiagnosticsDirectory;
            if (string.IsNullOrWhiteSpace(dir))
                dir = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "diagnostics");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void WriteTelemetryError(string message)
        {
            try
            {
                if (string.IsNullOrEmpty(telemetryErrorPath))
                    telemetryErrorPath = Path.Combine(EnsureDiagnosticsDir(), "chart_telemetry_errors.log");
                AppendLineShared(telemetryErrorPath, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " " + message);
            }
            catch { }
            TryDebugWarning(message);
        }
    }
}
