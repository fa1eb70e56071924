/*
 * Measures each frame's unscaled duration and, once per second, writes one tab-separated runtime
 * row. The row combines frame statistics, managed-memory and GC deltas, feed queue depths and
 * chart pipeline counters, read from the simulator, feed, chart and signal detector references.
 * Frames of 100 ms or more are also logged at once to a hitch file. Every frame is also buffered
 * as a quality row, flushed about once a second, and passed to the capacity observer and the
 * quality client. All file output goes through TelemetryAsyncWriter.TryEnqueue. Update drives the
 * whole cycle: EnsureFiles sets the paths, the interval counters build one sample, and
 * ResetInterval clears them for the next.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TickTerminalBench
{
    public sealed class UiRuntimeTelemetry : MonoBehaviour
    {
        /// <summary>
        /// Per-frame quality rows wait here between flushes. The 65536 capacity sits above the
        /// 60000-character flush threshold, so a full batch normally fits without the builder
        /// growing.
        /// </summary>
        private readonly StringBuilder qualityFrames = new StringBuilder(65536);
        /// <summary>
        /// qualityFlushAt and capacityContextAt both start at 0, so the first frame flushes and
        /// configures at once. qualityPendingFrames counts the rows now in the buffer, and
        /// qualityDroppedFrames adds them up when an enqueue is refused. qualityRecordCostMs holds
        /// the previous call's own cost.
        /// </summary>
        private string qualityPath; private double qualityFlushAt; private long qualityDroppedFrames; private int qualityPendingFrames; private double qualityRecordCostMs;
        private double capacityContextAt;
        /// <summary>
        /// Runs once per frame from Update before the interval statistics. It refreshes the
        /// capacity context at most once a second, feeds the capacity observer and quality client,
        /// appends one TSV row, and may flush the buffer.
        /// </summary>
        private void RecordQualityFrame(float ms)
        {
            // The timestamp is taken first so that the cost stored on the last line covers the
            // whole method, hashing and flushing included.
            var timestamp = Stopwatch.GetTimestamp();
            // The context is rebuilt when the one-second deadline has passed or when the observer
            // asks for a refresh, so a settings change can take effect before the next second.
            if (Time.realtimeSinceStartupAsDouble >= capacityContextAt || FeedCapacityObserver.ContextRefreshRequested)
            {
                capacityContextAt = Time.realtimeSinceStartupAsDouble + 1.0;
                // Joins the assembly's module version id, the hardware, screen, vsync, target
                // frame rate, symbol count and chart render settings into one string. Any change
                // in these gives a different profile key.
                var configSource = string.Join("|", "observe-v2", typeof(FeedCapacityObserver).Assembly.ManifestModule.ModuleVersionId.ToString(), SystemInfo.processorType, SystemInfo.processorCount.ToString(), SystemInfo.systemMemorySize.ToString(), SystemInfo.graphicsDeviceName, SystemInfo.graphicsMemorySize.ToString(), SystemInfo.graphicsDeviceVersion, Screen.width + "x" + Screen.height, QualitySettings.vSyncCount.ToString(), Application.targetFrameRate.ToString(), (simulator?.SymbolCount ?? 0).ToString(), chart == null ? "no-chart" : chart.TimeWindowMinutesFloat.ToString(CultureInfo.InvariantCulture) + "|" + chart.maxTickDotsRendered + "|" + chart.pointSize.ToString(CultureInfo.InvariantCulture) + "|" + chart.optimizedRenderLayers + "|" + chart.cacheTradeGeometry);
                // The joined string is replaced by its SHA-256 digest as 64 lowercase hex
                // characters. The key therefore has a fixed length whatever the chart settings
                // hold.
                using (var hash = SHA256.Create()) configSource = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(configSource))).Replace("-", "").ToLowerInvariant();
                // The hashed key and the capacity-profiles folder under persistentDataPath go to
                // the observer on every refresh, not only when the key changes.
                FeedCapacityObserver.Configure(configSource, Path.Combine(Application.persistentDataPath, "TickTerminalBench", "capacity-profiles"));
                FeedCalibrationRegistry.Update(chart);
            }
            // The observer sees a frame as active only when the window is focused and the
            // simulator has an active symbol. Session id and render trade count fall back to 0
            // without an active symbol.
            FeedCapacityObserver.Frame(ms, Application.isFocused && simulator != null && simulator.HasActiveSymbol, simulator?.CurrentSymbol, bybitFeed?.PendingTradeCount ?? 0, bybitFeed?.PendingHistoryTradeCount ?? 0, chart?.LastRenderedTradeTimeMs ?? 0, simulator != null && simulator.HasActiveSymbol ? simulator.GetChartSessionId(simulator.CurrentSymbol) : 0, simulator != null && simulator.HasActiveSymbol ? simulator.GetRenderTradeCount(simulator.CurrentSymbol) : 0);
            // The first call only sets the quality file path and enqueues its header line, before
            // any batch of rows is enqueued. The header lists the 13 columns that each row
            // appended below writes.
            if (qualityPath == null) { qualityPath = Path.Combine(TelemetrySessionManager.DiagnosticsDirectory, "quality_frames.tsv"); TelemetryAsyncWriter.TryEnqueue(qualityPath, "seconds\tframe\tframeMs\tsymbol\tfocused\tactive\tapplyPending\thistoryPending\tbuildMs\twriterDropped\twriterErrors\tqualityDropped\trecordCostMsPreviousFrame"); }
            // The writer snapshot is taken once per frame and supplies the writerDropped and
            // writerErrors columns of this row.
            var writer = TelemetryAsyncWriter.Snapshot();
            QualityTelemetryClient.Current?.Frame(ms, Application.isFocused && simulator != null && simulator.HasActiveSymbol, bybitFeed?.TradesReceivedPerSecond ?? 0, bybitFeed?.PendingTradeCount ?? 0, bybitFeed?.PendingHistoryTradeCount ?? 0, qualityDroppedFrames);
            // Tabs and line breaks in the symbol become spaces, so a symbol cannot split a TSV
            // column or a row.
            var id=(simulator?.CurrentSymbol??"").Replace("\t"," ").Replace("\n"," ").Replace("\r"," ");
            // The last column is the cost measured on the previous call, since this call's own
            // cost is only known after the row is built.
            qualityFrames.Append(Time.realtimeSinceStartupAsDouble.ToString("F6",CultureInfo.InvariantCulture)).Append('\t').Append(Time.frameCount).Append('\t').Append(ms.ToString("F4",CultureInfo.InvariantCulture)).Append('\t').Append(id).Append('\t').Append(Application.isFocused?1:0).Append('\t').Append(simulator!=null&&simulator.HasActiveSymbol?1:0).Append('\t').Append(bybitFeed?.PendingTradeCount??0).Append('\t').Append(bybitFeed?.PendingHistoryTradeCount??0).Append('\t').Append((chart?.LastBuildMilliseconds??0.0).ToString("F4",CultureInfo.InvariantCulture)).Append('\t').Append(writer.Dropped).Append('\t').Append(writer.Errors).Append('\t').Append(qualityDroppedFrames).Append('\t').Append(qualityRecordCostMs.ToString("F6",CultureInfo.InvariantCulture)).Append('\n'); qualityPendingFrames++;
            // A flush happens when the one-second deadline passes or when the buffer reaches 60000
            // characters, whichever comes first. The deadline is then pushed one second past now.
            if (Time.realtimeSinceStartupAsDouble>=qualityFlushAt||qualityFrames.Length>=60000) { FlushQualityFrames(); qualityFlushAt=Time.realtimeSinceStartupAsDouble+1.0; }
            qualityRecordCostMs=(Stopwatch.GetTimestamp()-timestamp)*1000.0/Stopwatch.Frequency;
        }
        /// <summary>
        /// An empty buffer is left alone. When the writer refuses the batch, every frame in it is
        /// added to qualityDroppedFrames, which later rows report. The buffer and pending count are
        /// cleared whether or not the enqueue succeeded. The trailing newline is trimmed, so the
        /// batch's last row carries no final newline of its own.
        /// </summary>
        private void FlushQualityFrames() { if(qualityFrames.Length==0)return; if(!TelemetryAsyncWriter.TryEnqueue(qualityPath,qualityFrames.ToString().TrimEnd('\n'))) qualityDroppedFrames += qualityPendingFrames; qualityFrames.Clear(); qualityPendingFrames=0; }
        /// <summary>
        /// Order on disable is: stop the capacity observer, push out any buffered quality rows,
        /// then force a flush of the pipeline IO telemetry.
        /// </summary>
        private void OnDisable() { FeedCapacityObserver.Stop(); FlushQualityFrames(); ChartPipelineIoTelemetry.Flush(true); }
        /// <summary>
        /// Scene references may be null. Every read below falls back to 0, an empty string or
        /// "no-chart" when a reference is missing.
        /// </summary>
        public MarketSimulator simulator;
        public BybitPublicFeed bybitFeed;
        public TickChartRenderer chart;
        public SignalDetector signalDetector;

        /// <summary>
        /// The schema name goes to TelemetrySchemaFile.EnsureHeader with the header text. When
        /// EnsureHeader reports a schema change for ui_runtime.tsv, EnsureFiles logs a warning.
        /// </summary>
        private const string RuntimeSchemaName = "ui-runtime-v4";
        private const string RuntimeHeader =
            "utc\tappSeconds\tframe\tsymbol\tavgFrameMs\tp95FrameMs\tp99FrameMs\tmaxFrameMs\thitches33ms\tfreezes100ms\tmanagedMb\t" +
            "managedDeltaKb\tgc0\tgc1\tgc2\ttradeQueue\thistoryQueue\tprogressiveHistoryQueue\trepairQueue\trepairAppliedFrame\t" +
            "repairLatencyMs\trepairApplyMs\ttradesRxSec\ttradesRenderedSec\tfeedStatus\tspotStatus\tticks\tquoteTicks\ttradeMarkers\t" +
            "volumeBuckets\tliquidations\tvisualCursor\ttimeWindowMinutes\tgapCount\tscannedSymbols\ttradeEvents\teventDuplicates\t" +
            "eventRejected\trenderTrades\trenderDuplicates\tquoteVisible\tchartSessionId\tstaleSessionRejects\tinvalidRejects\t" +
            "renderRejects\tlastApplySource\tlastApplySessionId\tlastApplyTimeMs\tlastApplyVisualIndex\ttradeSubscriptions\t" +
            "activeMarketSymbol\tactiveMarketSwitching\trenderLayerMode\trenderSnapshotMode\trenderSnapshotCount\t" +
            "gapSnapshotCount\thotLayerPrimitives\twarmLayerPrimitives\tcoldLayerPrimitives";
        private const string WriterStatusSchemaName = "telemetry-writer-v1";
        private const string WriterStatusHeader =
            "utc\tappSeconds\tframe\tpending\tmaxDepth\tdropped\twritten\tbatches\terrors\tlastBatchMs";

        /// <summary>
        /// Interval length for a runtime row. The check in Update uses real time, so pausing or
        /// scaling game time does not stretch it.
        /// </summary>
        private const float SampleIntervalSeconds = 1f;
        /// <summary>
        /// A frame at or above 33.34 ms counts as a hitch. Every freeze (100 ms or more) is
        /// therefore also a hitch.
        /// </summary>
        private const float HitchFrameMs = 33.34f;
        private const float FreezeFrameMs = 100f;
        /// <summary>
        /// With an active symbol, this many seconds after a symbol or session change are handed to
        /// the contract evaluation along with whether data has appeared yet.
        /// </summary>
        private const float ChartRuntimeFirstDataGraceSeconds = 2f;
        /// <summary>
        /// Holds the frame times of the current interval for the percentile columns. Beyond 600
        /// frames in one interval, new times overwrite the slot at frameCount modulo 600.
        /// </summary>
        private readonly float[] frameMsSamples = new float[600];
        /// <summary>
        /// Started when the component is constructed. The appSeconds columns of both TSV files read
        /// its elapsed time.
        /// </summary>
        private readonly Stopwatch appWatch = Stopwatch.StartNew();
        // Tracks the bound symbol session that owns ChartRuntimeFirstDataGraceSeconds.
        private string runtimeActiveSymbol = string.Empty;
        /// <summary>
        /// -1 means no symbol session is being timed, and the sample then uses an age of 0.
        /// </summary>
        private float runtimeActiveStartedAt = -1f;

        /// <summary>
        /// Number of valid entries in frameMsSamples. It stops growing at 600 and is set back to 0
        /// for each new interval.
        /// </summary>
        private int frameSampleCount;
        private float intervalStartRealtime;
        private float intervalFrameMsTotal;
        private float intervalFrameMsMax;
        private int intervalFrameCount;
        private int intervalHitchCount;
        private int intervalFreezeCount;
        private int lastGc0;
        private int lastGc1;
        private int lastGc2;
        private long lastManagedMemory;
        private string runtimePath;
        private string hitchPath;
        private string writerStatusPath;
        /// <summary>
        /// The reader session id of the session being timed. A different id for the same symbol
        /// starts a new grace period.
        /// </summary>
        private int runtimeActiveChartSessionId;
        /// <summary>
        /// Becomes true once any sample in the current session shows ticks or volume buckets. It
        /// stays true until the symbol or session changes or no symbol is active.
        /// </summary>
        private bool runtimeActiveHasData;

        /// <summary>
        /// Sets the interval start and takes memory and GC baselines, so the first sample's deltas
        /// cover the time since Awake. It also prepares the output files.
        /// </summary>
        private void Awake()
        {
            intervalStartRealtime = Time.realtimeSinceStartup;
            lastManagedMemory = GC.GetTotalMemory(false);
            lastGc0 = GC.CollectionCount(0);
            lastGc1 = GC.CollectionCount(1);
            lastGc2 = GC.CollectionCount(2);
            EnsureFiles();
        }

        private void Update()
        {
            // Unscaled delta time keeps the frame measure independent of Time.timeScale. For
            // example, 0.0167 s becomes 16.7 ms.
            var frameMs = Time.unscaledDeltaTime * 1000f;
            // The quality row is recorded before the interval counters change, so it does not
            // depend on this frame's percentile or hitch bookkeeping.
            RecordQualityFrame(frameMs);
            intervalFrameCount++;
            intervalFrameMsTotal += frameMs;
            intervalFrameMsMax = Mathf.Max(intervalFrameMsMax, frameMs);

            if (frameSampleCount < frameMsSamples.Length)
            {
                frameMsSamples[frameSampleCount++] = frameMs;
            }
            else
            {
                // This branch is reached only after 600 frames within one interval, for example
                // more than 600 fps over a one-second interval.
                frameMsSamples[Time.frameCount % frameMsSamples.Length] = frameMs;
            }

            if (frameMs >= HitchFrameMs) intervalHitchCount++;
            if (frameMs >= FreezeFrameMs)
            {
                intervalFreezeCount++;
                // A freeze is logged at once, not at the end of the interval, so the log keeps the
                // feed and chart state of that very frame.
                WriteHitch(frameMs);
            }

            // The interval is closed on the first frame at least one second after its start. The
            // sample is written first and the counters are cleared after, because the sample reads
            // them.
            if (Time.realtimeSinceStartup - intervalStartRealtime >= SampleIntervalSeconds)
            {
                WriteRuntimeSample();
                ResetInterval();
            }
        }

        /// <summary>
        /// Builds one runtime row from the interval counters and from the simulator, feed and
        /// chart, queues it, and reports the sample to the pipeline IO telemetry. Any exception is
        /// caught and logged by type name only. In that case the memory and GC baselines are not
        /// moved, so the next row's deltas span both intervals.
        /// </summary>
        private void WriteRuntimeSample()
        {
            try
            {
                EnsureFiles();
                var managed = GC.GetTotalMemory(false);
                var gc0 = GC.CollectionCount(0);
                var gc1 = GC.CollectionCount(1);
                var gc2 = GC.CollectionCount(2);

                // Sorts the interval's samples in place. This is harmless here because
                // ResetInterval follows and the buffer is refilled.
                GetFramePercentiles(out var p95FrameMs, out var p99FrameMs);
                // Counters start at 0 or empty so that, without a simulator, the row and contract
                // still get defined values.
                var ticks = 0;
                var quotes = 0;
                var markers = 0;
                var volumeBuckets = 0;
                var liquidations = 0;
                var readerSessionId = 0;
                var eventDuplicates = 0;
                var eventRejected = 0;
                var renderDuplicates = 0;
                var applySource = string.Empty;
                var applySessionId = 0;
                long applyTimeMs = 0;
                float applyVisualIndex = 0f;
                // A null simulator gives an empty symbol, which counts as no active symbol below.
                var symbol = simulator != null ? simulator.CurrentSymbol : string.Empty;
                if (simulator != null)
                {
                    simulator.TryGetChartPipelineCounters(
                        symbol,
                        out ticks,
                        out quotes,
                        out markers,
                        out volumeBuckets,
                        out liquidations);
                    simulator.TryGetChartPipelineDiagnostics(
                        symbol,
                        out readerSessionId,
                        out eventDuplicates,
                        out eventRejected,
                        out renderDuplicates,
                        out applySource,
                        out applySessionId,
                        out applyTimeMs,
                        out applyVisualIndex);
                }

                // An active symbol needs the simulator's flag and a symbol that is not blank. A
                // blank symbol resets the session tracking even when the flag is set.
                var hasActiveSymbol = simulator != null && simulator.HasActiveSymbol && !String.IsNullOrWhiteSpace(symbol);
                // Either ticks or volume buckets above zero counts as chart data for this sample.
                var hasChartData = volumeBuckets > 0 || ticks > 0;
                // With no active symbol, all session tracking returns to its idle values, so a
                // later symbol always starts a fresh grace period.
                if (!hasActiveSymbol)
                {
                    runtimeActiveSymbol = String.Empty;
                    runtimeActiveChartSessionId = 0;
                    runtimeActiveStartedAt = -1f;
                    runtimeActiveHasData = false;
                }
                else if (!String.Equals(runtimeActiveSymbol, symbol, StringComparison.Ordinal) || runtimeActiveChartSessionId != readerSessionId)
                {
                    runtimeActiveSymbol = symbol;
                    runtimeActiveChartSessionId = readerSessionId;
                    runtimeActiveStartedAt = Time.realtimeSinceStartup;
                    runtimeActiveHasData = false;
                }
                if (hasChartData)
                    runtimeActiveHasData = true;
                // With no timed session, the age is 0 rather than a value measured from the -1
                // sentinel.
                var activeRuntimeSeconds = runtimeActiveStartedAt >= 0f
                    ? Time.realtimeSinceStartup - runtimeActiveStartedAt
                    : 0f;
                var chartRuntimeContract = ChartRuntimeIoContractSample.EvaluateOutput(
                    hasActiveSymbol,
                    hasChartData,
                    runtimeActiveHasData,
                    activeRuntimeSeconds,
                    ChartRuntimeFirstDataGraceSeconds);
                // The input-side contract values are all 1 with an active symbol and all 0 without
                // one.
                var chartRuntimeExpected = hasActiveSymbol ? 1 : 0;
                var chartRuntimeObserved = hasActiveSymbol ? 1 : 0;
                var chartRuntimeValid = hasActiveSymbol ? 1 : 0;

                // The line has 59 tab-separated fields, the same count as the columns in
                // RuntimeHeader. Inserting, removing or reordering a field moves every later
                // column of ui_runtime.tsv. Managed memory is shown in MiB, so 52428800 bytes
                // appears as 50.0, and its delta in KiB. The GC columns are collection counts
                // since the previous successful sample.
                var line =
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\t" +
                    appWatch.Elapsed.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "\t" +
                    Time.frameCount.ToString(CultureInfo.InvariantCulture) + "\t" +
                    Safe(simulator != null ? simulator.CurrentSymbol : string.Empty) + "\t" +
                    AverageFrameMs().ToString("0.00", CultureInfo.InvariantCulture) + "\t" +
                    p95FrameMs.ToString("0.00", CultureInfo.InvariantCulture) + "\t" +
                    p99FrameMs.ToString("0.00", CultureInfo.InvariantCulture) + "\t" +
                    intervalFrameMsMax.ToString("0.00", CultureInfo.InvariantCulture) + "\t" +
                    intervalHitchCount.ToString(CultureInfo.InvariantCulture) + "\t" +
                    intervalFreezeCount.ToString(CultureInfo.InvariantCulture) + "\t" +
                    (managed / 1048576f).ToString("0.0", CultureInfo.InvariantCulture) + "\t" +
                    ((managed - lastManagedMemory) / 1024f).ToString("0.0", CultureInfo.InvariantCulture) + "\t" +
                    (gc0 - lastGc0).ToString(CultureInfo.InvariantCulture) + "\t" +
                    (gc1 - lastGc1).ToString(CultureInfo.InvariantCulture) + "\t" +
                    (gc2 - lastGc2).ToString(CultureInfo.InvariantCulture) + "\t" +
                    QueueValue(bybitFeed != null ? bybitFeed.PendingTradeCount : 0) + "\t" +
                    QueueValue(bybitFeed != null ? bybitFeed.PendingHistoryTradeCount : 0) + "\t" +
                    QueueValue(bybitFeed != null ? bybitFeed.PendingProgressiveHistoryTradeCount : 0) + "\t" +
                    QueueValue(bybitFeed != null ? bybitFeed.PendingRepairTradeCount : 0) + "\t" +
                    QueueValue(bybitFeed != null ? bybitFeed.LastRepairTradesAppliedPerFrame : 0) + "\t" +
                    (bybitFeed != null ? bybitFeed.LastRepairApplyLatencyMs.ToString("0.##", CultureInfo.InvariantCulture) : "0") + "\t" +
                    (bybitFeed != null ? bybitFeed.LastRepairApplyMs.ToString("0.##", CultureInfo.InvariantCulture) : "0") + "\t" +
                    QueueValue(bybitFeed != null ? bybitFeed.TradesReceivedPerSecond : 0) + "\t" +
                    QueueValue(bybitFeed != null ? bybitFeed.TradesRenderedPerSecond : 0) + "\t" +
                    Safe(bybitFeed != null ? bybitFeed.Status : string.Empty) + "\t" +
                    Safe(bybitFeed != null ? bybitFeed.SpotStatus : string.Empty) + "\t" +
                    (simulator != null ? simulator.ActiveTickCount : 0).ToString(CultureInfo.InvariantCulture) + "\t" +
                    (simulator != null ? simulator.ActiveQuoteTickCount : 0).ToString(CultureInfo.InvariantCulture) + "\t" +
                    (simulator != null ? simulator.ActiveTradeMarkerCount : 0).ToString(CultureInfo.InvariantCulture) + "\t" +
                    (simulator != null ? simulator.ActiveAggregateCount : 0).ToString(CultureInfo.InvariantCulture) + "\t" +
                    (simulator != null ? simulator.ActiveLiquidationCount : 0).ToString(CultureInfo.InvariantCulture) + "\t" +
                    (simulator != null ? simulator.ExternalVisualCursor.ToString("0.###", CultureInfo.InvariantCulture) : "0") + "\t" +
                    (chart != null ? chart.TimeWindowMinutes.ToString(CultureInfo.InvariantCulture) : "0") + "\t" +
                    (chart != null ? chart.LastGapCount.ToString(CultureInfo.InvariantCulture) : "0") + "\t" +
                    (signalDetector != null ? signalDetector.LastTickerCount.ToString(CultureInfo.InvariantCulture) : "0") + "\t" +
                    ticks.ToString(CultureInfo.InvariantCulture) + "\t" +
                    quotes.ToString(CultureInfo.InvariantCulture) + "\t" +
                    markers.ToString(CultureInfo.InvariantCulture) + "\t" +
                    volumeBuckets.ToString(CultureInfo.InvariantCulture) + "\t" +
                    liquidations.ToString(CultureInfo.InvariantCulture) + "\t" +
                    (chart != null && chart.showQuoteTicks ? "1" : "0") + "\t" +
                    readerSessionId.ToString(CultureInfo.InvariantCulture) + "\t" +
                    eventDuplicates.ToString(CultureInfo.InvariantCulture) + "\t" +
                    eventRejected.ToString(CultureInfo.InvariantCulture) + "\t" +
                    renderDuplicates.ToString(CultureInfo.InvariantCulture) + "\t" +
                    Safe(applySource) + "\t" +
                    applySessionId.ToString(CultureInfo.InvariantCulture) + "\t" +
                    applyTimeMs.ToString(CultureInfo.InvariantCulture) + "\t" +
                    applyVisualIndex.ToString("0.###", CultureInfo.InvariantCulture) + "\t" +
                    (bybitFeed != null ? bybitFeed.TradeSubscriptionCount.ToString(CultureInfo.InvariantCulture) : "0") + "\t" +
                    Safe(bybitFeed != null ? bybitFeed.SubscribedSymbol : string.Empty) + "\t" +
                    (bybitFeed != null && bybitFeed.ActiveMarketSubscriptionSwitchInFlight ? "1" : "0") + "\t" +
                    Safe(chart != null ? chart.LastRenderLayerMode : string.Empty) + "\t" +
                    Safe(chart != null ? chart.LastRenderSnapshotMode : string.Empty) + "\t" +
                    (chart != null ? chart.LastRenderSnapshotCount.ToString(CultureInfo.InvariantCulture) : "0") + "\t" +
                    (chart != null ? chart.LastGapSnapshotCount.ToString(CultureInfo.InvariantCulture) : "0") + "\t" +
                    (chart != null ? chart.LastHotLayerPrimitives.ToString(CultureInfo.InvariantCulture) : "0") + "\t" +
                    (chart != null ? chart.LastWarmLayerPrimitives.ToString(CultureInfo.InvariantCulture) : "0") + "\t" +
                    (chart != null ? chart.LastColdLayerPrimitives.ToString(CultureInfo.InvariantCulture) : "0");

                // Rows are queued, not written here. Whether the writer accepted the row shows up
                // only in the writer status counters.
                AppendLineShared(runtimePath, line);
                // The same frame label goes into the observed input and output records, which
                // pairs them in the pipeline IO telemetry.
                ChartPipelineIoTelemetry.RecordObserved(
                    "Telemetry / Observability",
                    "input",
                    symbol,
                    readerSessionId,
                    "runtime_sample",
                    "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                    "ui_runtime");
                ChartPipelineIoTelemetry.RecordObserved(
                    "Telemetry / Observability",
                    "output",
                    symbol,
                    readerSessionId,
                    "runtime_sample",
                    "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                    "ui_runtime_written");
                ChartPipelineIoTelemetry.Record(
                    "Per-Symbol Chart Runtime / ChartInstance",
                    "input",
                    symbol,
                    readerSessionId,
                    chartRuntimeExpected,
                    chartRuntimeObserved,
                    chartRuntimeValid,
                    "runtime_sample",
                    "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                    "activeSymbol=" + Safe(symbol));
                // The output record carries the contract's expected, observed and valid values.
                // Its detail text adds the state, the session age in milliseconds and the two
                // counters used for hasChartData.
                ChartPipelineIoTelemetry.Record(
                    "Per-Symbol Chart Runtime / ChartInstance",
                    "output",
                    symbol,
                    readerSessionId,
                    chartRuntimeContract.Expected,
                    chartRuntimeContract.Observed,
                    chartRuntimeContract.Valid,
                    "runtime_sample",
                    "frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture),
                    "state=" + chartRuntimeContract.State +
                    " ageMs=" + (activeRuntimeSeconds * 1000f).ToString("0", CultureInfo.InvariantCulture) +
                    " tradeEvents=" + ticks.ToString(CultureInfo.InvariantCulture) +
                    " renderTrades=" + volumeBuckets.ToString(CultureInfo.InvariantCulture));
                // The other telemetry sinks are flushed once per runtime sample. Passing false
                // leaves the pipeline IO flush unforced, unlike the forced flush in OnDisable.
                ChartTelemetry.FlushAcceptedApply();
                ChartTelemetry.FlushFilterWatcherSummary();
                ChartPipelineIoTelemetry.Flush(false);
                WriteTelemetryWriterStatus();

                // Baselines move only here, after everything above has succeeded.
                lastManagedMemory = managed;
                lastGc0 = gc0;
                lastGc1 = gc1;
                lastGc2 = gc2;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("UI runtime telemetry write failed: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Builds one space-separated key=value line for a frame of 100 ms or more. Any failure is
        /// swallowed, so a hitch never interrupts Update. Safe keeps each value free of spaces so
        /// the pairs can be split apart.
        /// </summary>
        private void WriteHitch(float frameMs)
        {
            try
            {
                EnsureFiles();
                var line =
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) +
                    " frame=" + Time.frameCount.ToString(CultureInfo.InvariantCulture) +
                    " frameMs=" + frameMs.ToString("0.00", CultureInfo.InvariantCulture) +
                    " symbol=" + Safe(simulator != null ? simulator.CurrentSymbol : string.Empty) +
                    " tradeQ=" + QueueValue(bybitFeed != null ? bybitFeed.PendingTradeCount : 0) +
                    " historyQ=" + QueueValue(bybitFeed != null ? bybitFeed.PendingHistoryTradeCount : 0) +
                    " repairQ=" + QueueValue(bybitFeed != null ? bybitFeed.PendingRepairTradeCount : 0) +
                    " repairApplied=" + QueueValue(bybitFeed != null ? bybitFeed.LastRepairTradesAppliedPerFrame : 0) +
                    " repairLatencyMs=" + (bybitFeed != null ? bybitFeed.LastRepairApplyLatencyMs.ToString("0.##", CultureInfo.InvariantCulture) : "0") +
                    " ticks=" + (simulator != null ? simulator.ActiveTickCount.ToString(CultureInfo.InvariantCulture) : "0") +
                    " gaps=" + (chart != null ? chart.LastGapCount.ToString(CultureInfo.InvariantCulture) : "0") +
                    " status=" + Safe(bybitFeed != null ? bybitFeed.Status : string.Empty);
                AppendLineShared(hitchPath, line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears all per-interval counters. The percentile buffer is reused by setting its count
        /// to 0, not by clearing it.
        /// </summary>
        private void ResetInterval()
        {
            intervalStartRealtime = Time.realtimeSinceStartup;
            intervalFrameMsTotal = 0f;
            intervalFrameMsMax = 0f;
            intervalFrameCount = 0;
            intervalHitchCount = 0;
            intervalFreezeCount = 0;
            frameSampleCount = 0;
        }

        /// <summary>
        /// Writes one row of writer counters per runtime sample. It has no try of its own and
        /// relies on the catch in WriteRuntimeSample.
        /// </summary>
        private void WriteTelemetryWriterStatus()
        {
            var snapshot = TelemetryAsyncWriter.Snapshot();
            var line =
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + "\t" +
                appWatch.Elapsed.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "\t" +
                Time.frameCount.ToString(CultureInfo.InvariantCulture) + "\t" +
                snapshot.Pending.ToString(CultureInfo.InvariantCulture) + "\t" +
                snapshot.MaxDepth.ToString(CultureInfo.InvariantCulture) + "\t" +
                snapshot.Dropped.ToString(CultureInfo.InvariantCulture) + "\t" +
                snapshot.Written.ToString(CultureInfo.InvariantCulture) + "\t" +
                snapshot.Batches.ToString(CultureInfo.InvariantCulture) + "\t" +
                snapshot.Errors.ToString(CultureInfo.InvariantCulture) + "\t" +
                snapshot.LastBatchMs.ToString("0.###", CultureInfo.InvariantCulture);
            AppendLineShared(writerStatusPath, line);
        }

        private float AverageFrameMs()
        {
            // Guards the division when no frames were counted, returning 0 instead.
            return intervalFrameCount <= 0 ? 0f : intervalFrameMsTotal / intervalFrameCount;
        }

        private void GetFramePercentiles(out float p95FrameMs, out float p99FrameMs)
        {
            if (frameSampleCount <= 0)
            {
                p95FrameMs = 0f;
                p99FrameMs = 0f;
                return;
            }

            Array.Sort(frameMsSamples, 0, frameSampleCount);
            // Nearest-rank index. With 60 samples, p95 is ceil(57.0) − 1 = 56 and p99 is
            // ceil(59.4) − 1 = 59, the largest value. With one sample, both indices clamp to 0.
            var p95Index = Mathf.Clamp(Mathf.CeilToInt(frameSampleCount * 0.95f) - 1, 0, frameSampleCount - 1);
            var p99Index = Mathf.Clamp(Mathf.CeilToInt(frameSampleCount * 0.99f) - 1, 0, frameSampleCount - 1);
            p95FrameMs = frameMsSamples[p95Index];
            p99FrameMs = frameMsSamples[p99Index];
        }

        private void EnsureFiles()
        {
            // The three paths are set together, so after the first successful call this returns at
            // once and the session is not prepared again.
            if (!string.IsNullOrEmpty(runtimePath) && !string.IsNullOrEmpty(hitchPath) && !string.IsNullOrEmpty(writerStatusPath))
            {
                return;
            }

            TelemetrySessionManager.PrepareSession();
            var dir = TelemetrySessionManager.DiagnosticsDirectory;
            // A blank diagnostics directory from the session manager falls back to a folder under
            // persistentDataPath.
            if (string.IsNullOrWhiteSpace(dir))
            {
                dir = Path.Combine(
                    Application.persistentDataPath,
                    "TickTerminalBench",
                    "diagnostics");
            }

            Directory.CreateDirectory(dir);
            runtimePath = Path.Combine(dir, "ui_runtime.tsv");
            hitchPath = Path.Combine(dir, "ui_hitches.log");
            writerStatusPath = Path.Combine(dir, "telemetry_writer_status.tsv");
            // Only the runtime and writer-status files get a schema header. The hitch log is plain
            // lines with no header.
            var runtimeSchemaChanged = TelemetrySchemaFile.EnsureHeader(runtimePath, RuntimeHeader, RuntimeSchemaName);
            TelemetrySchemaFile.EnsureHeader(writerStatusPath, WriterStatusHeader, WriterStatusSchemaName);
            if (runtimeSchemaChanged)
            {
                Debug.LogWarning("UI runtime telemetry schema changed; old ui_runtime.tsv was archived.");
            }
        }

        private static string Safe(string value)
        {
            // Null, empty or blank values become "-", so no TSV column or key=value pair is ever
            // left empty.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            // Tabs and spaces become underscores, so one value cannot add columns to a TSV row or
            // split a hitch-log pair.
            return value.Trim().Replace('\t', '_').Replace(' ', '_');
        }

        private static string QueueValue(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static void AppendLineShared(string path, string line)
        {
            // The return value of TryEnqueue is discarded here, so a refused line is counted only
            // in the writer's own statistics.
            TelemetryAsyncWriter.TryEnqueue(path, line);
        }
    }
}
