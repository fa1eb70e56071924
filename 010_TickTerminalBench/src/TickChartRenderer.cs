/*
 * Builds one dynamic Unity mesh per frame that plots market trades on a time-by-price grid,
 * reading data from the simulator and sending gap repairs to the live feed. Update loads the saved
 * view for the current instrument, session and feed mode, fits the chart to the screen and handles
 * input. Rebuild then picks the visible visual-index window, fixes the price scale, appends all
 * geometry to shared vertex, index and colour lists and uploads them once. X is a visual index
 * mapped onto PlotWidth and y is a price mapped into PriceRect. Dense views switch from single
 * trades to aggregates, server history and a hot, warm and cold layer plan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed partial class TickChartRenderer : MonoBehaviour
    {
        public MarketSimulator simulator;
        public BybitPublicFeed bybitFeed;
        /// <summary>
        /// Default world-space plotting rectangle; when autoFitToViewport is on,
        /// FitChartRectToViewport overwrites it every frame from the screen size and the main
        /// camera.
        /// </summary>
        public Rect chartRect = new Rect(-8.8f, -3.35f, 15.0f, 7.25f);
        /// <summary>
        /// Only caps VisibleTickCount; the drawn window width comes from the time zoom instead, see
        /// GetDesiredVisibleTicksForMinutes.
        /// </summary>
        public int visibleTicks = 2200;
        public float pointSize = 0.013f;
        public float tradeMarkerSize = 0.026f;
        /// <summary>
        /// Fallback visual rate that VisualTicksPerSecond uses only when no simulator is assigned.
        /// </summary>
        public float externalVisualTicksPerSecond = 48.0f;
        public float spawnAnimationSeconds = 0.42f;
        /// <summary>
        /// Fraction of chart width kept free to the right of the plot; at 0.20 a 15-unit wide chart
        /// plots over 12 units and OutputX sits 12 units right of xMin.
        /// </summary>
        public float rightOutputOffset01 = 0.20f;
        public float volumeBandHeight = 0.78f;
        public float volumeBandGap = 0.12f;
        public float smoothScrollCatchup = 0.18f;
        public bool autoFitToViewport = true;
        /// <summary>
        /// Price-scale zoom: one horizontal grid band spans this percent of the centre price, so 1
        /// % around 100 gives a scale from 96 to 104 (see ApplyPriceScalePreset).
        /// </summary>
        public float priceGridPercent = 1.0f;
        public float liveOutputMarkerOffset = 0.12f;
        public float liveOutputMarkerWidth = 0.08f;
        public bool showQuoteTicks;
        public bool showTradeMarkers;
        public float zoom = 1.0f;
        /// <summary>
        /// Index into TimeZoomMinutes; every reader clamps it before use.
        /// </summary>
        public int timeZoomLevel;
        public bool smoothTimeZoomEnabled;
        public float smoothTimeWindowMinutes = 1.0f;
        /// <summary>
        /// Budget for plain trade dots: above max(1000, this) visible ticks Rebuild switches to
        /// aggregate mode, and AddSampledTickDots strides to stay near it.
        /// </summary>
        public int maxTickDotsRendered = 12000;
        /// <summary>
        /// Budget AddTradeMarkers uses to pick a stride over in-range markers.
        /// </summary>
        public int maxTradeMarkersRendered = 5000;
        public bool optimizedRenderLayers = true;
        public bool cacheTradeGeometry = true;
        /// <summary>
        /// Child layer created lazily by TryDrawCachedDots; cachedDotsUsed records whether it drew
        /// this frame so Rebuild can hide it otherwise.
        /// </summary>
        private CachedTradeDotLayer cachedDots;
        private bool cachedDotsUsed;
        private float nextRenderCostLog;
        /// <summary>
        /// Distance in visual indices between the live right edge and the current view end; zero
        /// while following live.
        /// </summary>
        public float panTicks;
        /// <summary>
        /// Last indicator snapshot turned into DynamicDumpEstimate; compared by reference so the
        /// same snapshot is not converted twice.
        /// </summary>
        private DumpIndicatorsV3.Snapshot renderedIndicatorDump;
        /// <summary>
        /// Instrument and session that the detection-line dump path last evaluated; a change resets
        /// its throttle and estimate.
        /// </summary>
        private InstrumentKey dumpInstrument;
        private int dumpSession;
        private float nextDumpUpdate;
        /// <summary>
        /// Mean trade volume used to scale dots in relative-volume mode; zero in every other mode.
        /// </summary>
        private float tradeDotVolumeMean;

        private const float MinPriceGridPercent = 0.01f;
        private const float MaxPriceGridPercent = 50f;
        /// <summary>
        /// At one sample every two seconds this cap keeps 96 hours of last-price history.
        /// </summary>
        private const int MaxLastPriceSamples = 172800;
        /// <summary>
        /// Time windows this wide or wider render aggregates instead of single trades.
        /// </summary>
        private const float AggregateDotWindowMinutes = 8f;
        /// <summary>
        /// Upper bound on ticks read when a wide view still needs its price range from raw ticks.
        /// </summary>
        private const int WideViewTickMinMaxSampleBudget = 24000;
        /// <summary>
        /// Minimum unscaled seconds between two visible-gap scans.
        /// </summary>
        private const float GapScanIntervalSeconds = 2f;
        /// <summary>
        /// Gaps shorter than this many seconds are dropped by the analyzer and by the coverage
        /// subtraction.
        /// </summary>
        private const float MinLoggedGapSeconds = 8f;
        /// <summary>
        /// Seconds of padding added on each side of a gap before asking for repair; also how long a
        /// recent repair summary stays the reported gap reason.
        /// </summary>
        private const float GapRepairPaddingSeconds = 12f;
        /// <summary>
        /// Number of remembered gap keys before the oldest are evicted.
        /// </summary>
        private const int MaxGapKeys = 512;
        /// <summary>
        /// Only the first this many gaps of a scan get on-screen labels; counts and totals still
        /// include every gap.
        /// </summary>
        private const int MaxVisibleGapLabels = 8;

        /// <summary>
        /// Presets double at each level: level 0 is one minute and level 8 is 256 minutes.
        /// </summary>
        private static readonly int[] TimeZoomMinutes = { 1, 2, 4, 8, 16, 32, 64, 128, 256 };
        /// <summary>
        /// Discrete grid percents that StepPriceGridPreset moves between.
        /// </summary>
        private static readonly float[] PriceGridPresets = { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 1f, 2f, 5f, 10f };

        /// <summary>
        /// Single mesh rebuilt from the three lists below every frame; the lists are parallel, one
        /// colour per vertex, and indices point into the same frame's vertices.
        /// </summary>
        private Mesh mesh;
        private readonly List<Vector3> vertices = new List<Vector3>(180000);
        private readonly List<int> indices = new List<int>(240000);
        private readonly List<Color> colors = new List<Color>(180000);
        private readonly List<MarketGap> detectedGaps = new List<MarketGap>(8);
        private readonly List<VisibleGapLabel> visibleGapLabels = new List<VisibleGapLabel>(8);
        /// <summary>
        /// Set for fast membership and queue for age order; together they form the bounded FIFO
        /// used by RememberGapKey.
        /// </summary>
        private readonly HashSet<string> loggedGapKeys = new HashSet<string>();
        private readonly Queue<string> loggedGapKeyOrder = new Queue<string>();
        /// <summary>
        /// View state per key from BuildViewStateKey, so each instrument, session and feed mode
        /// keeps its own zoom, pan and price centre.
        /// </summary>
        private readonly Dictionary<string, ChartViewState> chartViewStates = new Dictionary<string, ChartViewState>();
        internal ChartRenderLayerPlannerSettings renderLayerSettings =
            ChartRenderLayerPlannerSettings.Default;
        /// <summary>
        /// LoadViewState replaces this with the active state's list, so renderer and state hold the
        /// same list object.
        /// </summary>
        private List<LastPriceSample> lastPriceSamples = new List<LastPriceSample>(4096);
        private Vector3 lastMouse;
        /// <summary>
        /// True when the right edge tracks the newest data; false while frozenVisualEnd holds a
        /// panned position.
        /// </summary>
        private bool followLive = true;
        private bool isPanningChart;
        /// <summary>
        /// Eased right edge in simulated mode, see UpdateSmoothVisualEndIndex.
        /// </summary>
        private float smoothVisualEndIndex;
        /// <summary>
        /// Frozen view end in visual indices; a negative value means none, which
        /// GetViewportVisualEnd treats as following live.
        /// </summary>
        private float frozenVisualEnd = -1.0f;
        /// <summary>
        /// Visual index up to which server history is drawn without checking for overlapping live
        /// trades; Rebuild sets it every frame.
        /// </summary>
        private float serverHistoryCutoff;
        /// <summary>
        /// Tick counts from the previous smoothing step; a drop in either one signals that the data
        /// was reset.
        /// </summary>
        private int previousTickCount;
        private long previousTotalTicksGenerated;
        private bool smoothVisualInitialized;
        /// <summary>
        /// Price the fixed-percent scale is centred on; moved by vertical panning and reset by
        /// EnsurePriceCenter on symbol, mode or data reset.
        /// </summary>
        private float priceCenter;
        private bool priceCenterInitialized;
        private long previousPriceCenterTotalTicks;
        private string priceCenterSymbol = string.Empty;
        private bool priceCenterExternalMode;
        /// <summary>
        /// Unscaled time of the next last-price sample, aligned to even two-second marks.
        /// </summary>
        private float nextLastPriceSampleTime;
        private string lastPriceSampleSymbol = string.Empty;
        private bool lastPriceSampleExternalMode;
        private int lastPriceSampleExternalEpoch;
        private long lastPriceSampleTotalTicks;
        private string activeViewStateKey = string.Empty;
        /// <summary>
        /// Unscaled time before which DetectAndLogVisibleGaps does nothing.
        /// </summary>
        private float nextGapScanTime;
        /// <summary>
        /// Scratch lists reused every frame so gap scans and layer drawing do not allocate.
        /// </summary>
        private readonly List<MarketAggregate> gapHistoryCoverage = new List<MarketAggregate>();
        private readonly List<MarketAggregate> visibleLayerAggregates = new List<MarketAggregate>();
        private readonly List<MarketGap> uncoveredGapScratch = new List<MarketGap>();
        private string gapLogPath;
        public string LastRenderLayerMode { get; private set; } = "legacy";
        public string LastRenderSnapshotMode { get; private set; } = "none";
        public string LastGapKind { get; private set; } = "OK";
        public float LastGapScanTime { get; private set; } = -999.0f;
        public float LastGapDetectedTime { get; private set; } = -999.0f;
        /// <summary>
        /// When positive, replaces the UTC wall clock in milliseconds for the live cursor and dump
        /// timing, which makes those clock-dependent paths repeatable.
        /// </summary>
        internal long renderClockOverrideMs;

        /// <summary>
        /// Runs once per rebuild; the dump estimate comes from UpdateDynamicDumpDepth, which reads
        /// the simulator and the clock directly.
        /// </summary>
        private void AddSignalDropLevels(float visualStart, float visualEnd, float visualSpan, float min, float max, Rect rect)
        {
            UpdateDynamicDumpDepth();
        }

        /// <summary>
        /// Estimates stepped drop levels for one detection signal and queues a percent label per
        /// level at the screen x of the level's high. State lives in dropStates under symbol|id|end
        /// time; an entry is rebuilt when its id, signal time or chart session no longer match, and
        /// the dictionary is cleared once it holds 256 entries.
        /// </summary>
        private void AddSignalDropHeight(DetectLineMark latest, float visualStart, float visualEnd,
            float visualSpan, float min, float max, Rect rect)
        {
            string symbol = simulator.CurrentSymbol;
            string key = symbol + "|" + latest.Id + "|" + latest.EndTimeMs;
            int session = simulator.GetChartSessionId(symbol);
            DropState state;
            if (!dropStates.TryGetValue(key, out state) || state.Id != latest.Id
                || state.SignalTime != latest.EndTimeMs || state.Session != session)
            { if (dropStates.Count >= 256) dropStates.Clear(); state = new DropState
            { Id = latest.Id, SignalTime = latest.EndTimeMs, Session = session }; dropStates[key] = state; }
            // Trade data is read at most every half second per signal; labels are still emitted
            // every frame from the last model.
            if (Time.unscaledTime >= state.NextUpdate)
            {
                state.NextUpdate = Time.unscaledTime + 0.5f;
                // After the first fit the model only needs trades since its last observed time,
                // with two seconds of overlap; before that it reads from the signal start.
                long start = state.Initialized ? state.Model.LastTimeMs - 2000L : latest.StartTimeMs;
                if (simulator.TryGetVisualIndexForSymbolTime(symbol, start, out float start_visual))
                {
                    var snapshot = simulator.BuildTickRenderSnapshotForSymbol(symbol, start_visual, float.MaxValue);
                    // The model is initialised once, and only if at least one priced trade falls
                    // inside the signal's start-to-end window; until then Observe is skipped.
                    if (!state.Initialized && snapshot.Count > 0)
                        for (int i = 0; i < snapshot.Count; i++)
                            if (snapshot[i].TimeMs >= latest.StartTimeMs && snapshot[i].TimeMs <= latest.EndTimeMs
                                && snapshot[i].Price > 0f)
                            { state.Model.Initialize(snapshot, latest.StartTimeMs, latest.EndTimeMs); state.Initialized = true; break; }
                    if (state.Initialized) state.Model.Observe(snapshot);
                }
            }
            int count = state.Model.Levels.Count;
            for (int i = 0; i < count; i++)
            {
                var level = state.Model.Levels[i];
                // Levels whose low is not below their high carry no drop and get no label.
                if (level.Low.Price >= level.High.Price) continue;
                if (!simulator.TryGetVisualIndexForSymbolTime(symbol, level.High.TimeMs, out float x)) continue;
                // Same mapping every drawing method uses: x = xMin + (visual - visualStart) /
                // visualSpan * PlotWidth.
                float screenX = chartRect.xMin + (x - visualStart) / visualSpan * PlotWidth;
                // Invariant culture keeps a dot as decimal separator regardless of system locale,
                // giving text such as "-1.25%".
                string text = "-" + level.DropPercent.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%";
                DropLevelLabels.Add(new DropLevelPlacement(text, latest.Id, latest.EndTimeMs, screenX));
            }
        }

        /// <summary>
        /// Set from outside; read by UpdateDynamicDumpDepth when indicator mode is active.
        /// </summary>
        public DumpIndicatorsV3.Snapshot IndicatorDump { get; set; }

        public DynamicDumpDepth.Estimate DynamicDumpEstimate { get; private set; }
        public bool DynamicDumpVisible { get; private set; }
        public string DynamicDumpStatus { get; private set; }
        public float DynamicDumpAnchorX { get; private set; } = float.MinValue;
        public float DynamicDumpRightX { get; private set; }
        readonly DynamicDumpDepth dynamicDump = new DynamicDumpDepth();
        readonly List<DynamicDumpDepth.Sample> dumpSamples = new List<DynamicDumpDepth.Sample>(12000);

        /// <summary>
        /// Produces DynamicDumpEstimate and DynamicDumpStatus along one of two paths. With
        /// indicator mode on and no trade replay, it adopts IndicatorDump if it is fresh and
        /// matches the current instrument and session. Otherwise it waits until the latest
        /// detection line has ended and evaluates DynamicDumpDepth over the last 24 seconds of
        /// trades, at most every 0.2 seconds. Visibility is cleared first, so early returns leave
        /// it hidden unless a path sets it.
        /// </summary>
        private void UpdateDynamicDumpDepth()
        {
            DynamicDumpVisible = false;
            if (!DumpDepthSettings.Enabled
                || TrainingSession.Enabled)
            { DynamicDumpEstimate = null; return; }
            bool indicatorEnabled = DumpIndicatorSettings.Enabled && !simulator.IsTradeReplay;
            if (indicatorEnabled)
            {
                var dump = IndicatorDump;
                long localObservedAt = renderClockOverrideMs > 0
                    ? renderClockOverrideMs
                    : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Expired means missing, invalid, for another instrument or session, more than
                // 1500 ms old, or stamped later than the local clock; observedAt 10 000 read at 11
                // 600 is 1600 ms old and expires.
                bool expired = dump == null || !dump.valid
                    || !dump.Instrument.Equals(simulator.CurrentInstrument)
                    || dump.ChartSessionId != simulator.GetChartSessionId(simulator.CurrentInstrument)
                    || localObservedAt - dump.observedAt > 1500L
                    || localObservedAt < dump.observedAt;
                if (expired)
                {
                    DynamicDumpEstimate = null;
                    DynamicDumpStatus = "Waiting for event";
                    return;
                }
                DynamicDumpVisible = true;
                // A new Estimate is built only for a new snapshot object, so repeated frames reuse
                // the same instance.
                if (!ReferenceEquals(renderedIndicatorDump, dump)
                    || DynamicDumpEstimate == null)
                {
                    renderedIndicatorDump = dump;
                    DynamicDumpEstimate = new DynamicDumpDepth.Estimate
                    {
                        Anchor = new DynamicDumpDepth.Sample(dump.startTime, dump.startPrice),
                        Low = new DynamicDumpDepth.Sample(dump.lowTime, dump.lowPrice),
                        Confirmed = dump.observedAt,
                        Kind = dump.boundaryKind
                    };
                }
                return;
            }
            renderedIndicatorDump = null;
            // Latest end time among all detection lines; zero or less means no signal yet, which
            // hides the estimate.
            long detectionLimit = 0L;
            if (simulator.DetectLines != null)
                for (int i = 0; i < simulator.DetectLines.Count; i++)
                    detectionLimit = Math.Max(detectionLimit, simulator.DetectLines[i].EndTimeMs);
            if (detectionLimit <= 0L) { DynamicDumpEstimate = null; return; }

            DynamicDumpVisible = true;
            var instrument = simulator.CurrentInstrument;
            int session = simulator.GetChartSessionId(instrument);
            // Switching instrument or session clears the estimate and the throttle, so the next
            // call evaluates immediately.
            if (!instrument.Equals(dumpInstrument) || session != dumpSession)
            {
                dumpInstrument = instrument;
                dumpSession = session;
                nextDumpUpdate = 0f;
                DynamicDumpEstimate = null;
            }
            // One evaluation per 0.2 unscaled seconds; between evaluations the previous estimate
            // stays.
            if (Time.unscaledTime < nextDumpUpdate) return;
            nextDumpUpdate = Time.unscaledTime + 0.2f;
            long now = renderClockOverrideMs > 0
                ? renderClockOverrideMs
                : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The estimate is cleared before each evaluation, so any return below leaves it null
            // with the status set just before; after a successful evaluation the status stays
            // Waiting for boundary unless trades are stale.
            DynamicDumpEstimate = null;
            DynamicDumpStatus = "Waiting for boundary";
            // Nothing is evaluated while the newest detection still ends in the future relative to
            // now.
            if (detectionLimit > now) return;

            const long windowMs = 24000L;
            // Both ends of the 24-second window must map to visual indices; if either lookup fails
            // the estimate stays null.
            if (!simulator.TryGetVisualIndexForSymbolTime(instrument,
                    now - windowMs, out float depthStart)
                || !simulator.TryGetVisualIndexForSymbolTime(instrument,
                    now, out float depthEnd))
                return;
            var snapshot = simulator.BuildDumpDepthSnapshot(
                instrument, depthStart, depthEnd, out bool excluded);
            // The snapshot builder reports excluded; the status then becomes Trade limit and no
            // estimate is produced.
            if (excluded) { DynamicDumpStatus = "Trade limit"; return; }

            dumpSamples.Clear();
            for (int i = 0; i < snapshot.Count; i++)
                dumpSamples.Add(new DynamicDumpDepth.Sample(
                    snapshot[i].TimeMs, snapshot[i].Price));
            dynamicDump.Evaluate(dumpSamples, now);
            DynamicDumpEstimate = dynamicDump.Current;
            // An empty snapshot, or one whose last trade is more than 1.5 s before now, still
            // keeps the evaluated estimate but marks the status as waiting for trades.
            if (snapshot.Count == 0 || now - snapshot[snapshot.Count - 1].TimeMs > 1500L)
                DynamicDumpStatus = "Waiting for trades";
        }

        // Normalization statistics live outside the terminal object; this renderer only adopts the validated mode.
        public TradeDotSizingMode TradeDotSizing { get; private set; } = TradeDotSizingMode.Large;
        /// <summary>
        /// Values outside Constant..RelativeVolume fall back to Constant; with save set, the mode
        /// is written to PlayerPrefs under TradeDotSizingMode and flushed, which Awake reads back.
        /// </summary>
        public void SetTradeDotSizingMode(TradeDotSizingMode mode, bool save = true)
        {
            TradeDotSizing = mode >= TradeDotSizingMode.Large && mode <= TradeDotSizingMode.RelativeVolume
                ? mode : TradeDotSizingMode.Large;
            if (save) { PlayerPrefs.SetInt("TradeDotSizingMode", (int)TradeDotSizing); PlayerPrefs.Save(); }
        }
        /// <summary>
        /// One normalizer per view-state key, so each instrument, session and feed mode keeps its
        /// own volume statistics; cleared wholesale at 64 keys.
        /// </summary>
        readonly Dictionary<string, TradeVolumeNormalizer> tradeDotNormalizers
            = new Dictionary<string, TradeVolumeNormalizer>();
        /// <summary>
        /// Only relative-volume sizing needs a mean; other modes or a missing tick list set it to
        /// zero. The normalizer is fed the full tick list and the real-time clock in seconds every
        /// frame.
        /// </summary>
        private void UpdateTradeDotVolume()
        {
            if (TradeDotSizing != TradeDotSizingMode.RelativeVolume || simulator?.Ticks == null)
            { tradeDotVolumeMean = 0f; return; }
            string key = BuildViewStateKey();
            if (!tradeDotNormalizers.TryGetValue(key, out TradeVolumeNormalizer normalizer))
            {
                if (tradeDotNormalizers.Count >= 64) tradeDotNormalizers.Clear();
                tradeDotNormalizers[key] = normalizer = new TradeVolumeNormalizer();
            }
            normalizer.Update(simulator.Ticks, Time.realtimeSinceStartupAsDouble);
            tradeDotVolumeMean = normalizer.Mean;
        }

        /// <summary>
        /// Counters from the cached dot layer, reported as zero in frames where it did not draw.
        /// </summary>
        public int CachedDotVertices => cachedDotsUsed && cachedDots != null ? cachedDots.VertexCount : 0;
        public int CachedDotUploads => cachedDotsUsed && cachedDots != null ? cachedDots.Uploads : 0;
        public int CachedDotIndexUploads => cachedDotsUsed && cachedDots != null ? cachedDots.IndexUploads : 0;
        public bool CachedDotWorkers => cachedDotsUsed && cachedDots != null && cachedDots.UsedWorkers;
        /// <summary>
        /// Wall-clock cost of the last Rebuild in milliseconds, measured in Update.
        /// </summary>
        public double LastBuildMilliseconds { get; private set; }
        /// <summary>
        /// Newest trade time drawn this frame; Update resets it to zero and every dot path raises
        /// it.
        /// </summary>
        public long LastRenderedTradeTimeMs { get; private set; }
        public string LastRenderedSymbol { get; private set; }

        /// <summary>
        /// Set from outside to stop drag-panning while the drag gesture itself stays tracked.
        /// </summary>
        public bool SuppressPan { get; set; }

        /// <summary>
        /// Configured tick count limited by how many ticks exist; zero without a simulator.
        /// </summary>
        public int VisibleTickCount => Mathf.Min(visibleTicks, simulator != null ? simulator.Ticks.Count : 0);
        public float VisibleMinPrice { get; private set; }
        public float VisibleMaxPrice { get; private set; }

        /// <summary>
        /// Tick index range chosen by Rebuild; VisibleEndIndex is -1 when nothing renders.
        /// </summary>
        public int VisibleStartIndex { get; private set; }
        public int VisibleEndIndex { get; private set; }
        public int VisibleTickCountInRange { get; private set; }
        public int VisibleAggregateCountInRange { get; private set; }
        public int LastRenderSnapshotCount { get; private set; }
        public int LastGapSnapshotCount { get; private set; }
        public int LastHotLayerPrimitives { get; private set; }
        public int LastWarmLayerPrimitives { get; private set; }
        public int LastColdLayerPrimitives { get; private set; }
        public int LastGapCount { get; private set; }
        public float LastGapSeconds { get; private set; }
        public float LastMaxGapSeconds { get; private set; }
        public IReadOnlyList<VisibleGapLabel> VisibleGapLabels => visibleGapLabels;
        public float VisualStartIndex { get; private set; }
        public float VisualEndIndex { get; private set; }
        public bool IsFollowingLive => followLive;
        /// <summary>
        /// Clamped so any level yields a preset: level 3 reads as 8 minutes and level 20 as 256.
        /// </summary>
        public int TimeWindowMinutes => TimeZoomMinutes[Mathf.Clamp(timeZoomLevel, 0, TimeZoomMinutes.Length - 1)];
        /// <summary>
        /// With smooth zoom on, the window can take any value between presets.
        /// </summary>
        public float TimeWindowMinutesFloat => smoothTimeZoomEnabled ? smoothTimeWindowMinutes : TimeWindowMinutes;
        /// <summary>
        /// Visual indices per second, never below 1: the external feed's rate in live mode, the
        /// simulator's ticks per second otherwise, and the serialized fallback only without a
        /// simulator.
        /// </summary>
        public float VisualTicksPerSecond => Mathf.Max(1.0f, simulator != null && simulator.UseExternalFeed ? simulator.ExternalVisualTicksPerSecond : simulator != null ? simulator.ticksPerSecond : externalVisualTicksPerSecond);
        /// <summary>
        /// Right end of the plot; the strip between OutputX and chartRect.xMax stays free of trade
        /// geometry.
        /// </summary>
        public float OutputX => chartRect.xMin + PlotWidth;
        public float PlotWidth => chartRect.width * Mathf.Clamp01(1.0f - rightOutputOffset01);
        /// <summary>
        /// The price area sits above the volume band and its gap: with the defaults yMin is -3.35 +
        /// 0.78 + 0.12 = -2.45. Its height never drops below 0.1, so price mappings stay defined.
        /// </summary>
        public Rect PriceRect => new Rect(chartRect.xMin, chartRect.yMin + volumeBandHeight + volumeBandGap, chartRect.width, Mathf.Max(0.1f, chartRect.height - volumeBandHeight - volumeBandGap));
        /// <summary>
        /// The volume band starts 0.08 above the chart bottom and spans only PlotWidth.
        /// </summary>
        public Rect VolumeRect => new Rect(chartRect.xMin, chartRect.yMin + 0.08f, PlotWidth, volumeBandHeight);

        /// <summary>
        /// Restores the saved dot sizing without writing it again and prepares the dynamic mesh
        /// that Rebuild refills each frame.
        /// </summary>
        private void Awake()
        {
            SetTradeDotSizingMode((TradeDotSizingMode)PlayerPrefs.GetInt(
                "TradeDotSizingMode", (int)TradeDotSizingMode.Large), false);
            showQuoteTicks = false;
            mesh = new Mesh
            {
                name = "Tick chart mesh"
            };
            // 32-bit indices are needed because one frame's vertex list can pass the 65 535
            // vertices a 16-bit index buffer can address; the lists are pre-sized for 180 000.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            GetComponent<MeshRenderer>().sharedMaterial = MeshUtil.MakeMaterial("Tick chart vertex color", Color.white);
        }

        /// <summary>
        /// Order matters: the view state for the current key must be loaded before input and
        /// Rebuild read zoom or pan, and it is saved after Rebuild so this frame's pan, zoom and
        /// smoothing values stay with the tab.
        /// </summary>
        private void Update()
        {
            EnsureActiveViewState();
            FitChartRectToViewport();
            // Without a simulator or an active symbol the mesh and labels are cleared so no stale
            // chart remains.
            if (simulator == null || !simulator.HasActiveSymbol)
            {
                ClearMesh();
                return;
            }

            HandleInput();
            long buildStarted = Stopwatch.GetTimestamp();
            LastRenderedTradeTimeMs = 0;
            LastRenderedSymbol = simulator.CurrentSymbol;
            Rebuild();
            // Stopwatch ticks converted to milliseconds through Stopwatch.Frequency.
            LastBuildMilliseconds = (Stopwatch.GetTimestamp() - buildStarted) * 1000.0 / Stopwatch.Frequency;
            SaveActiveViewState();
        }

        /// <summary>
        /// Reads keyboard and mouse once per frame. Text editing or any blocking overlay ends a
        /// drag and skips all input. Space returns to the live edge, the wheel steps the time zoom
        /// around the mouse, and a left-button drag pans time horizontally and price vertically.
        /// </summary>
        private void HandleInput()
        {
            if (TerminalTextInput.Editing)
            {
                isPanningChart = false;
                return;
            }

            // Any modal or blocking overlay, or a missing workspace licence outside training,
            // takes input away from the chart.
            if (WindowsTimePrompt.BlocksInput || TerminalOverlay.WelcomeBlocksInput || TerminalOverlay.LicenseUpgradeBlocksInput || TerminalOverlay.ArchiveConfirmBlocksInput || TerminalOverlay.FeedQualityPointerBlocked || (!TrainingSession.Enabled && (LicenseClient.Current == null || !LicenseClient.Current.CanOpenWorkspace)) || MarketActivityWindow.BlocksInput || TerminalUpdateManager.BlocksInput)
            {
                isPanningChart = false;
                return;
            }

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(KeyCode.Space) && !shift)
            {
                ReturnToLiveEdge();
            }

            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f)
            {
                // Control with the wheel is left to other handlers; returning here also skips the
                // click and drag checks for this frame.
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                {
                    return;
                }

                ZoomAtMouse(wheel);
            }

            if (Input.GetMouseButtonDown(0))
            {
                lastMouse = Input.mousePosition;
                // A drag starts only when the press lands inside the chart rectangle, outside the
                // fixed UI margins, and without Alt held.
                isPanningChart = ContainsScreenPoint(Input.mousePosition) && !IsPointerOverFixedUi(Input.mousePosition)
                    && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt);
            }

            bool panModifierHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Control held or SuppressPan set pauses panning without ending the drag; lastMouse is
            // not updated while paused.
            if (Input.GetMouseButton(0) && isPanningChart && !SuppressPan && !panModifierHeld)
            {
                // Deltas are screen pixels since the last panned frame.
                Vector3 delta = Input.mousePosition - lastMouse;
                lastMouse = Input.mousePosition;
                PanChartByScreenDelta(delta.x);
                PanPriceByScreenDelta(delta.y);
            }

            if (Input.GetMouseButtonUp(0))
            {
                isPanningChart = false;
            }
        }

        /// <summary>
        /// Switches view state when the key from BuildViewStateKey changes: the outgoing tab is
        /// saved, then the state for the new key is loaded. A key seen for the first time copies
        /// the current zoom and grid settings but keeps default pan, follow-live and centre fields,
        /// so a new tab opens on the live edge with a freshly derived price centre.
        /// </summary>
        private void EnsureActiveViewState()
        {
            string key = BuildViewStateKey();
            if (key == activeViewStateKey)
            {
                return;
            }

            SaveActiveViewState();
            if (!chartViewStates.TryGetValue(key, out ChartViewState state))
            {
                state = new ChartViewState
                {
                    Zoom = zoom,
                    TimeZoomLevel = timeZoomLevel,
                    SmoothTimeZoomEnabled = smoothTimeZoomEnabled,
                    SmoothTimeWindowMinutes = smoothTimeWindowMinutes,
                    PriceGridPercent = priceGridPercent
                };
                chartViewStates[key] = state;
            }

            activeViewStateKey = key;
            LoadViewState(state);
            // A drag in progress belonged to the previous view and is dropped.
            isPanningChart = false;
        }

        private string BuildViewStateKey()
        {
            if (simulator == null)
            {
                return "<none>";
            }

            InstrumentKey instrument = simulator.CurrentInstrument;
            int session = simulator.GetChartSessionId(instrument);
            return instrument + "|" + session + "|" + (simulator.UseExternalFeed ? "live" : "market");
        }

        /// <summary>
        /// Reports whether the current key already had a saved view before switching to it, so
        /// callers can tell restored tabs from new ones.
        /// </summary>
        public bool RestoreExistingTabView()
        {
            bool existed = chartViewStates.ContainsKey(BuildViewStateKey());
            EnsureActiveViewState();
            return existed;
        }

        /// <summary>
        /// Copies every view field into the state for the active key, creating it if missing;
        /// nothing happens before a key has been set.
        /// </summary>
        private void SaveActiveViewState()
        {
            if (string.IsNullOrEmpty(activeViewStateKey))
            {
                return;
            }

            if (!chartViewStates.TryGetValue(activeViewStateKey, out ChartViewState state))
            {
                state = new ChartViewState();
                chartViewStates[activeViewStateKey] = state;
            }

            state.FollowLive = followLive;
            state.Zoom = zoom;
            state.TimeZoomLevel = timeZoomLevel;
            state.SmoothTimeZoomEnabled = smoothTimeZoomEnabled;
            state.SmoothTimeWindowMinutes = smoothTimeWindowMinutes;
            state.PriceGridPercent = priceGridPercent;
            state.PanTicks = panTicks;
            state.FrozenVisualEnd = frozenVisualEnd;
            state.SmoothVisualEndIndex = smoothVisualEndIndex;
            state.PreviousTickCount = previousTickCount;
            state.PreviousTotalTicksGenerated = previousTotalTicksGenerated;
            state.SmoothVisualInitialized = smoothVisualInitialized;
            state.PriceCenter = priceCenter;
            state.PriceCenterInitialized = priceCenterInitialized;
            state.PreviousPriceCenterTotalTicks = previousPriceCenterTotalTicks;
            state.PriceCenterSymbol = priceCenterSymbol;
            state.PriceCenterExternalMode = priceCenterExternalMode;
            state.NextLastPriceSampleTime = nextLastPriceSampleTime;
            state.LastPriceSampleSymbol = lastPriceSampleSymbol;
            state.LastPriceSampleExternalMode = lastPriceSampleExternalMode;
            state.LastPriceSampleExternalEpoch = lastPriceSampleExternalEpoch;
            state.LastPriceSampleTotalTicks = lastPriceSampleTotalTicks;
            // The sample list is stored by reference, so the state and the renderer share one list
            // until the next LoadViewState.
            state.LastPriceSamples = lastPriceSamples;
        }

        /// <summary>
        /// Inverse of SaveActiveViewState; a state without a sample list gets a fresh empty one so
        /// sampling never sees null.
        /// </summary>
        private void LoadViewState(ChartViewState state)
        {
            zoom = state.Zoom;
            timeZoomLevel = state.TimeZoomLevel;
            smoothTimeZoomEnabled = state.SmoothTimeZoomEnabled;
            smoothTimeWindowMinutes = state.SmoothTimeWindowMinutes;
            priceGridPercent = state.PriceGridPercent;
            panTicks = state.PanTicks;
            followLive = state.FollowLive;
            frozenVisualEnd = state.FrozenVisualEnd;
            smoothVisualEndIndex = state.SmoothVisualEndIndex;
            previousTickCount = state.PreviousTickCount;
            previousTotalTicksGenerated = state.PreviousTotalTicksGenerated;
            smoothVisualInitialized = state.SmoothVisualInitialized;
            priceCenter = state.PriceCenter;
            priceCenterInitialized = state.PriceCenterInitialized;
            previousPriceCenterTotalTicks = state.PreviousPriceCenterTotalTicks;
            priceCenterSymbol = state.PriceCenterSymbol;
            priceCenterExternalMode = state.PriceCenterExternalMode;
            nextLastPriceSampleTime = state.NextLastPriceSampleTime;
            lastPriceSampleSymbol = state.LastPriceSampleSymbol;
            lastPriceSampleExternalMode = state.LastPriceSampleExternalMode;
            lastPriceSampleExternalEpoch = state.LastPriceSampleExternalEpoch;
            lastPriceSampleTotalTicks = state.LastPriceSampleTotalTicks;
            lastPriceSamples = state.LastPriceSamples ?? new List<LastPriceSample>(4096);
        }

        /// <summary>
        /// Steps the time zoom one preset per wheel event, wheel up to a shorter window and down to
        /// a longer one, keeping the visual index under the mouse at the same screen fraction; a
        /// live view stays pinned to the live edge instead. Example at 48 ticks/s, mouse at 0.5:
        /// going from 4 to 8 minutes widens the window from 11 520 to 23 040 ticks, so the new end
        /// lies 11 519.5 indices right of the mouse index.
        /// </summary>
        private void ZoomAtMouse(float wheel)
        {
            int oldLevel = timeZoomLevel;
            timeZoomLevel = Mathf.Clamp(timeZoomLevel + (wheel > 0.0f ? -1 : 1), 0, TimeZoomMinutes.Length - 1);
            // zoom and the smooth window are set even when the level did not change, so they
            // always match the preset.
            zoom = 1.0f / TimeWindowMinutes;
            smoothTimeWindowMinutes = TimeWindowMinutes;

            if (timeZoomLevel == oldLevel)
            {
                return;
            }

            if (simulator == null || simulator.Ticks.Count == 0)
            {
                return;
            }

            float mousePlot01 = GetMousePlotX01();

            // The old width is taken from the old preset, because TimeWindowMinutes already
            // reflects the new level.
            int oldVisibleTicks = GetDesiredVisibleTicksForMinutes(TimeZoomMinutes[oldLevel]);
            float oldViewportEnd = GetViewportVisualEnd(oldVisibleTicks);
            float oldViewportStart = oldViewportEnd - Mathf.Max(1.0f, oldVisibleTicks - 1);
            float mouseVisualIndex = Mathf.Lerp(oldViewportStart, oldViewportEnd, mousePlot01);

            bool wasLive = followLive;
            int newVisibleTicks = GetDesiredVisibleTicks(zoom);
            // newEnd = mouseIndex + (1 - mouseFraction) * (newTicks - 1), which keeps the point
            // under the cursor in place.
            float newViewportEnd = mouseVisualIndex + (1.0f - mousePlot01) * Mathf.Max(1, newVisibleTicks - 1);
            if (wasLive)
            {
                followLive = true;
                panTicks = 0.0f;
            }
            else
            {
                SetViewportVisualEnd(newViewportEnd);
            }
        }

        /// <summary>
        /// Continuous variant: each wheel event scales the window by 1.12 (wheel down) or 1/1.12
        /// (wheel up), clamped to 1..256 minutes, and anchors at the mouse the same way as
        /// ZoomAtMouse; 4 minutes becomes 4.48 on wheel down.
        /// </summary>
        private void SmoothZoomAtMouse(float wheel)
        {
            if (simulator == null || simulator.Ticks.Count == 0)
            {
                return;
            }

            float oldMinutes = TimeWindowMinutesFloat;
            float factor = Mathf.Pow(1.12f, wheel > 0.0f ? -1.0f : 1.0f);
            float newMinutes = Mathf.Clamp(oldMinutes * factor, TimeZoomMinutes[0], TimeZoomMinutes[TimeZoomMinutes.Length - 1]);
            // At a clamp limit the window no longer changes and the view is left as it is.
            if (Mathf.Abs(newMinutes - oldMinutes) < 0.0001f)
            {
                return;
            }

            float mousePlot01 = GetMousePlotX01();
            int oldVisibleTicks = GetDesiredVisibleTicksForMinutes(oldMinutes);
            float oldViewportEnd = GetViewportVisualEnd(oldVisibleTicks);
            float oldViewportStart = oldViewportEnd - Mathf.Max(1.0f, oldVisibleTicks - 1);
            float mouseVisualIndex = Mathf.Lerp(oldViewportStart, oldViewportEnd, mousePlot01);

            bool wasLive = followLive;
            smoothTimeWindowMinutes = newMinutes;
            zoom = 1.0f / Mathf.Max(0.0001f, newMinutes);

            int newVisibleTicks = GetDesiredVisibleTicks(zoom);
            float newViewportEnd = mouseVisualIndex + (1.0f - mousePlot01) * Mathf.Max(1, newVisibleTicks - 1);
            if (wasLive)
            {
                followLive = true;
                panTicks = 0.0f;
            }
            else
            {
                SetViewportVisualEnd(newViewportEnd);
            }
        }

        /// <summary>
        /// Mouse x as a fraction of the plot width, clamped to 0..1, or 0.5 without a main camera;
        /// minus the camera z as depth projects the mouse onto the world z = 0 plane.
        /// </summary>
        private float GetMousePlotX01()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return 0.5f;
            }

            Vector3 mouseWorld = cam.ScreenToWorldPoint(new Vector3(Input.mousePosition.x, Input.mousePosition.y, -cam.transform.position.z));
            return Mathf.Clamp01(Mathf.InverseLerp(chartRect.xMin, OutputX, mouseWorld.x));
        }

        /// <summary>
        /// Rebuilds the whole frame: choose the visual window and tick range, pick exact, aggregate
        /// or layered mode, take a tick snapshot, fix the price scale, then append grid, detection
        /// boxes, drop levels, last-price line, dots and candles, server history, quotes,
        /// liquidations and trade markers, scan for gaps and upload the mesh once. Pipeline
        /// telemetry records input and output counts.
        /// </summary>
        private void Rebuild()
        {
            UpdateTradeDotVolume();
            // Labels and the cached-layer flag are reset first so every return path starts from a
            // clean frame.
            DropLevelLabels.Clear();
            DetectNameLabels.Clear();
            DetectLabelSymbol = simulator != null ? simulator.CurrentSymbol : null;
            cachedDotsUsed = false;
            // With no trades, aggregates or server history there is nothing to place, so counters
            // are zeroed and the mesh cleared.
            if (simulator == null || !simulator.HasActiveSymbol || !HasTickRenderableData())
            {
                ChartPipelineIoTelemetry.RecordInvalid(
                    "Renderer", "input",
                    simulator != null ? simulator.CurrentSymbol : string.Empty,
                    simulator != null ? simulator.GetChartSessionId(simulator.CurrentInstrument) : 0,
                    "rebuild", string.Empty, "no_renderable_data");
                VisibleStartIndex = 0;
                VisibleEndIndex = -1;
                VisibleTickCountInRange = 0;
                VisibleAggregateCountInRange = 0;
                LastRenderLayerMode = "none";
                LastRenderSnapshotMode = "none";
                LastRenderSnapshotCount = 0;
                LastGapSnapshotCount = 0;
                ClearMesh();
                return;
            }
            vertices.Clear();
            indices.Clear();
            colors.Clear();

            // Window width in visual indices from the time zoom; the end comes from the live or
            // frozen position.
            int tickCount = GetDesiredVisibleTicks(zoom);
            int currentAbsoluteCount = simulator.UseExternalFeed ? simulator.ActiveRenderTradeCount : simulator.Ticks.Count;
            // Absolute index of the first retained tick: ticks that left the buffer still count in
            // TotalTicksGenerated, so 50 000 generated with 12 000 retained gives base 38 000.
            long currentAbsoluteBaseIndex = simulator.TotalTicksGenerated - currentAbsoluteCount;

            // Use animated visual positions for mathematical regularity
            float visualEnd = GetViewportVisualEnd(tickCount);
            // The span is the tick count minus one so the window holds exactly tickCount index
            // positions, both ends included.
            float visualSpan = Mathf.Max(1.0f, tickCount - 1);
            float visualStart = visualEnd - visualSpan;

            int tickStart = FindFirstVisibleTickIndex(visualStart, currentAbsoluteBaseIndex);
            int tickEnd = FindLastVisibleTickIndex(visualEnd, currentAbsoluteBaseIndex);
            // External feeds replace the binary-search range with a padded search over live render
            // trades.
            if (simulator.UseExternalFeed)
            {
                FindExternalVisibleTickRange(visualStart, visualEnd, visualSpan, out tickStart, out tickEnd);
            }

            int tickCountInRange = tickEnd >= tickStart ? tickEnd - tickStart + 1 : 0;
            // Replay and training always draw exact trades with no aggregation or server history.
            bool replayExactLayers = simulator.IsTradeReplay || TrainingSession.Enabled;
            bool layeredLive = optimizedRenderLayers && simulator.UseExternalFeed && !replayExactLayers;
            // The planner splits the window into hot, warm and cold ranges with their own
            // primitive budgets; non-layered frames get the default plan.
            ChartRenderLayerPlan layerPlan = layeredLive
                ? ChartRenderLayerPlanner.Plan(
                    visualStart, visualEnd, GetLiveVisualEnd(tickCount),
                    VisualTicksPerSecond, tickCountInRange, renderLayerSettings)
                : default;
            // Aggregate mode applies to layered live views, windows of eight minutes or more, or
            // more ticks than max(1000, maxTickDotsRendered); 4 minutes at 48/s is 11 520 ticks,
            // under 12 000, so it stays exact unless layered.
            bool aggregateMode = !replayExactLayers
                && (layeredLive || TimeWindowMinutesFloat >= AggregateDotWindowMinutes
                    || tickCountInRange > Mathf.Max(1000, maxTickDotsRendered));
            VisibleStartIndex = tickStart;
            VisibleEndIndex = tickEnd;
            VisualStartIndex = visualStart;
            VisualEndIndex = visualEnd;
            // Derived from the live end every frame, so panTicks always matches the current view.
            panTicks = Mathf.Max(0, GetLiveVisualEnd(tickCount) - visualEnd);

            long snapshotStarted = Stopwatch.GetTimestamp();
            // Layered mode snapshots only the hot tail; older ranges come from aggregates.
            MarketTickRenderSnapshot tickSnapshot = layeredLive
                ? simulator.BuildActiveTickRenderSnapshot(
                    layerPlan.Hot.VisualStart, layerPlan.Hot.VisualEnd, currentAbsoluteBaseIndex)
                : simulator.BuildActiveTickRenderSnapshot(tickStart, tickEnd, currentAbsoluteBaseIndex);
            long snapshotFinished = Stopwatch.GetTimestamp();
            ChartPipelineIoTelemetry.Record("Renderer", "input", simulator.CurrentSymbol, tickSnapshot.ChartSessionId,
                1, 1, tickSnapshot.Count > 0 ? 1 : 0, layeredLive ? "hot-tail" : "visible",
                "frame=" + Time.frameCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "snapshotCount=" + tickSnapshot.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " visualStart=" + visualStart.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + " visualEnd=" + visualEnd.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            LastRenderSnapshotMode = layeredLive ? "hot-tail" : "visible";
            LastRenderSnapshotCount = tickSnapshot.Count;
            LastGapSnapshotCount = 0;
            // Visual index of the oldest retained live trade, or +infinity when there is none.
            float firstLiveTradeVisual = simulator.ActiveRenderTradeCount > 0
                ? simulator.GetActiveRenderTradeVisualIndex(0) : float.PositiveInfinity;
            // Cutoff left of which server history is drawn unconditionally: never in replay; in
            // layered mode the later of the hot start and the oldest live trade; everywhere in
            // aggregate mode; otherwise up to the first live trade.
            serverHistoryCutoff = replayExactLayers
                ? float.NegativeInfinity
                : layeredLive ? Mathf.Max(layerPlan.Hot.VisualStart, firstLiveTradeVisual)
                : aggregateMode ? float.PositiveInfinity : firstLiveTradeVisual;
            AddGrid();

            // One cheap pass over the already-selected range gives the Y scale. Wide views also include
            // closed historical candles.
            float min = float.MaxValue;
            float max = float.MinValue;
            int pricedVisibleTickCount = tickCountInRange;
            int aggregateVisualCount = 0;
            if (aggregateMode)
            {
                aggregateVisualCount = IncludeVisibleAggregatesInPriceRange(visualStart, visualEnd, ref min, ref max);
                // If no aggregate overlaps the window, sampled raw ticks supply the range.
                if (min == float.MaxValue || max == float.MinValue)
                    IncludeSampledTicksInPriceRange(tickSnapshot, visualStart, visualEnd, ref min, ref max);
            }
            else
            {
                pricedVisibleTickCount = 0;
                for (int i = 0; i < tickSnapshot.Count; i++)
                {
                    MarketTick tick = tickSnapshot[i];
                    float tickVisual = tickSnapshot.GetVisualIndex(i, simulator.UseExternalFeed);
                    if (tickVisual < visualStart || tickVisual > visualEnd) continue;
                    float price = tick.Price;
                    min = Mathf.Min(min, price);
                    max = Mathf.Max(max, price);
                    pricedVisibleTickCount++;
                }
            }

            IncludeVisibleDetectLinesInPriceRange(visualStart, visualEnd, ref min, ref max);
            // Nothing priced in view: a band of plus and minus 0.5 % around the last price, or
            // around 1 without a price.
            if (min == float.MaxValue || max == float.MinValue)
            {
                float fallback = simulator.LastPrice > 0.0f ? simulator.LastPrice : 1.0f;
                min = fallback * 0.995f;
                max = fallback * 1.005f;
            }

            // Server candles that will be drawn widen the range as well.
            if (simulator.ServerHistory != null)
                foreach (MarketAggregate a in simulator.ServerHistory.Rows)
                    if (a.VisualIndexEnd >= visualStart && a.VisualIndexStart <= visualEnd
                        && ShouldDrawServerAggregate(a)) { min = Mathf.Min(min, a.Low); max = Mathf.Max(max, a.High); }

            // Padding is 14 % of the range but at least one price unit.
            float pricePadding = Mathf.Max(1.0f, (max - min) * 0.14f);
            min -= pricePadding;
            max += pricePadding;
            // With a positive priceGridPercent the preset replaces these bounds with a fixed band
            // around priceCenter; the padded range then only supplies the midpoint used while no
            // centre exists.
            ApplyPriceScalePreset(ref min, ref max);
            VisibleMinPrice = min;
            VisibleMaxPrice = max;

            Rect priceRect = PriceRect;
            AddDetectLines(visualStart, visualEnd, visualSpan, min, max, priceRect);
            AddSignalDropLevels(visualStart, visualEnd, visualSpan, min, max, priceRect);
            AddLastPriceLine(tickSnapshot, visualStart, visualSpan, min, max, aggregateMode);
            LastRenderLayerMode = replayExactLayers ? "replay-exact" : layeredLive ? "layered" : "legacy";
            LastHotLayerPrimitives = LastWarmLayerPrimitives = LastColdLayerPrimitives = 0;
            long dotsStarted = Stopwatch.GetTimestamp();
            // Hot primitives are reported as visible trades, and warm plus cold ones as
            // aggregates.
            if (layeredLive)
            {
                AddLayeredTradeDots(layerPlan, tickSnapshot, visualStart, visualSpan, min, max);
                pricedVisibleTickCount = LastHotLayerPrimitives;
                aggregateVisualCount = LastWarmLayerPrimitives + LastColdLayerPrimitives;
            }
            else if (aggregateMode)
            {
                // Without precomputed aggregates in view, sampled raw ticks are drawn instead.
                if (!AddPrecomputedAggregateDots(visualStart, visualSpan, min, max))
                    AddSampledTickDots(tickSnapshot, visualStart, visualSpan, min, max);
            }
            else
            {
                // The cached layer draws exact trades when it is ready; otherwise they go into
                // this mesh.
                if (!TryDrawCachedDots(tickSnapshot, visualStart, visualStart + visualSpan, visualStart, visualSpan, min, max, out int cachedCount))
                    AddTickDots(tickSnapshot, visualStart, visualSpan, min, max);
                else
                    pricedVisibleTickCount = cachedCount;
            }

            aggregateVisualCount += DrawServerHistory(visualStart, visualSpan, min, max);
            long dotsFinished = Stopwatch.GetTimestamp();
            VisibleTickCountInRange = pricedVisibleTickCount;
            VisibleAggregateCountInRange = aggregateVisualCount;

            AddQuoteTicks(visualStart, visualSpan, min, max);
            AddLiquidations(visualStart, visualSpan, min, max);
            // Trade markers appear in exact mode and in aggregate views of four minutes or less.
            if (!aggregateMode || TimeWindowMinutesFloat <= 4.0f)
                AddTradeMarkers(visualStart, visualSpan, min, max);
            // The hot-tail snapshot does not cover the whole window, so a full-range snapshot is
            // built only in frames where a gap scan is due.
            if (layeredLive && ShouldScanVisibleGaps())
            {
                var gapSnapshot = simulator.BuildActiveTickRenderSnapshot(
                    tickStart, tickEnd, currentAbsoluteBaseIndex);
                LastGapSnapshotCount = gapSnapshot.Count;
                DetectAndLogVisibleGaps(visualStart, visualEnd, gapSnapshot, tickCountInRange);
            }
            else DetectAndLogVisibleGaps(visualStart, visualEnd, tickSnapshot, pricedVisibleTickCount);
            long uploadStarted = Stopwatch.GetTimestamp();

            mesh.Clear();
            // The cached layer is hidden in frames that did not use it so its previous dots do not
            // linger.
            if (!cachedDotsUsed && cachedDots != null) cachedDots.Hide();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.SetColors(colors);
            mesh.RecalculateBounds();
            long uploadFinished = Stopwatch.GetTimestamp();

            // Render cost is logged at most once per unscaled second.
            if (Time.unscaledTime >= nextRenderCostLog)
            {
                nextRenderCostLog = Time.unscaledTime + 1.0f;
                double ms = 1000.0 / Stopwatch.Frequency;
                ChartTelemetry.Log("chart_render_cost", simulator.CurrentSymbol,
                    "frame=" + Time.frameCount + " windowMinutes=" + TimeWindowMinutesFloat.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    + " snapshot=" + tickSnapshot.Count + " vertices=" + vertices.Count + " cachedVertices=" + CachedDotVertices
                    + " snapshotMs=" + ((snapshotFinished - snapshotStarted) * ms).ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                    + " dotsMs=" + ((dotsFinished - dotsStarted) * ms).ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                    + " uploadMs=" + ((uploadFinished - uploadStarted) * ms).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
            }
            ChartPipelineIoTelemetry.Record("Renderer", "output", simulator.CurrentSymbol,
                tickSnapshot.ChartSessionId, 1, 1, vertices.Count > 0 ? 1 : 0, LastRenderLayerMode,
                "frame=" + Time.frameCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "vertices=" + vertices.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " visibleTicks=" + VisibleTickCountInRange.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " aggregates=" + VisibleAggregateCountInRange.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Decides whether a server candle is drawn. Left of serverHistoryCutoff it always is;
        /// further right it is drawn only when no live render trade starts inside it, meaning the
        /// first live trade at or after its start lies at or beyond its end. Replay and training
        /// never draw server history.
        /// </summary>
        private bool ShouldDrawServerAggregate(MarketAggregate a)
        {
            if (simulator.IsTradeReplay || TrainingSession.Enabled) return false;
            if (a.VisualIndexEnd <= serverHistoryCutoff) return true;

            int firstLive = simulator.FindFirstActiveRenderTradeIndexAtOrAfter(a.VisualIndexStart);
            return firstLive >= simulator.ActiveRenderTradeCount
                || simulator.GetActiveRenderTradeVisualIndex(firstLive) >= a.VisualIndexEnd;
        }

        /// <summary>
        /// A local aggregate is skipped when it ends before the cutoff and server history covers
        /// its whole range.
        /// </summary>
        private bool ServerReplaces(MarketAggregate a)
        {
            return a.VisualIndexEnd <= serverHistoryCutoff && simulator.ServerHistory != null
                && simulator.ServerHistory.Covers(a.VisualIndexStart, a.VisualIndexEnd);
        }

        /// <summary>
        /// Draws server candles overlapping the window and price band, using the history's own
        /// index range to skip rows outside the window; returns the count for the aggregate total.
        /// </summary>
        private int DrawServerHistory(float start, float span, float min, float max)
        {
            ServerAggregateHistory history = simulator.ServerHistory;
            if (history == null) return 0;

            int drawn = 0;
            history.GetVisibleRange(start, start + span, out int firstIndex, out int lastIndexExclusive);
            for (int i = firstIndex; i < lastIndexExclusive; i++)
            {
                MarketAggregate a = history.Rows[i];
                if (a.VisualIndexEnd < start || a.VisualIndexStart > start + span || a.High < min || a.Low > max
                    || !ShouldDrawServerAggregate(a)) continue;
                AddMarketAggregateDot(a, start, span, min, max);
                drawn++;
            }
            return drawn;
        }

        /// <summary>
        /// Any live trade, server row or two-second aggregate is enough to render.
        /// </summary>
        private bool HasTickRenderableData()
        {
            if (simulator == null) return false;
            if (simulator.ActiveRenderTradeCount > 0) return true;
            if (simulator.ServerHistory?.Rows.Count > 0) return true;
            if (simulator.TwoSecondAggregates != null && simulator.TwoSecondAggregates.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Cheap pre-check that lets Rebuild skip the extra full-range snapshot when no scan is
        /// due.
        /// </summary>
        private bool ShouldScanVisibleGaps()
        {
            return simulator != null && simulator.UseExternalFeed && Time.unscaledTime >= nextGapScanTime;
        }

        /// <summary>
        /// Finds data gaps in the visible window at most every two seconds, only for external feeds
        /// outside training. Analyzer gaps are reduced by the drawn server candles so only holes
        /// nothing fills remain; each is relabelled if it overlaps a detection box, logged, sent
        /// for repair, added to the Last* metrics and logged as visible. Metrics are reset at each
        /// scan, so they describe the latest scan only.
        /// </summary>
        private void DetectAndLogVisibleGaps(float visualStart, float visualEnd, MarketTickRenderSnapshot tickSnapshot, int visibleTickCount)
        {
            if (TrainingSession.Enabled || simulator == null || !simulator.UseExternalFeed || Time.unscaledTime < nextGapScanTime) return;

            nextGapScanTime = Time.unscaledTime + GapScanIntervalSeconds;
            float visualTicksPerSecond = VisualTicksPerSecond;
            LastGapScanTime = Time.unscaledTime;
            LastGapCount = 0;
            LastGapSeconds = 0.0f;
            LastMaxGapSeconds = 0.0f;
            LastGapKind = "OK";
            visibleGapLabels.Clear();
            ChartPipelineIoTelemetry.Record("Gap Detector", "input", simulator.CurrentSymbol,
                tickSnapshot.ChartSessionId, 1, 1, tickSnapshot.Count > 0 ? 1 : 0,
                "render_snapshot",
                "frame=" + Time.frameCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "snapshotCount=" + tickSnapshot.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " visualStart=" + visualStart.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                + " visualEnd=" + visualEnd.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

            MarketGapAnalyzer.AnalyzeTickSnapshot(tickSnapshot, simulator.UseExternalFeed, visualStart, visualEnd, visualTicksPerSecond, MinLoggedGapSeconds, detectedGaps);
            gapHistoryCoverage.Clear();
            if (simulator.ServerHistory != null)
                foreach (MarketAggregate a in simulator.ServerHistory.Rows)
                    if (a.VisualIndexEnd >= visualStart && a.VisualIndexStart <= visualEnd && ShouldDrawServerAggregate(a))
                        gapHistoryCoverage.Add(a);
            // Subtraction writes into scratch, which is copied back so detectedGaps holds only the
            // uncovered pieces.
            MarketGapAnalyzer.SubtractPresentationCoverage(detectedGaps, gapHistoryCoverage, visualTicksPerSecond, MinLoggedGapSeconds, uncoveredGapScratch);
            detectedGaps.Clear(); detectedGaps.AddRange(uncoveredGapScratch);
            for (int i = 0; i < detectedGaps.Count; i++)
            {
                MarketGap gap = detectedGaps[i];
                if (TryBuildSetupGap(gap, out MarketGap setupGap)) gap = setupGap;
                string reason = ResolveGapReason(gap);
                LogGapEvidence(gap, reason, visualTicksPerSecond);
                RequestGapRepair(gap, visualTicksPerSecond, reason);
                RegisterGapMetric(gap.VisualStart, gap.VisualEnd, gap.VisualEnd - gap.VisualStart, gap.Kind, visualTicksPerSecond, reason);
                LogVisibleGap(gap, visibleTickCount, visualTicksPerSecond, "repairRequested=True");
            }
        }

        /// <summary>
        /// Relabels a gap that overlaps any valid detection box as a setup-window gap, keeping its
        /// visual range and seconds. The first overlapping box wins; missing gap times are taken
        /// from that box's start and end times.
        /// </summary>
        private bool TryBuildSetupGap(MarketGap gap, out MarketGap setupGap)
        {
            setupGap = gap;
            if (simulator == null || simulator.DetectLines == null || simulator.DetectLines.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < simulator.DetectLines.Count; i++)
            {
                DetectLineMark mark = simulator.DetectLines[i];
                if (mark.StartPrice <= 0.0f || mark.EndPrice <= 0.0f || (mark.EndVisualIndex <= 0.0f && mark.EndTimeMs <= 0L))
                {
                    continue;
                }

                float markStart = mark.StartVisualIndex;
                float markEnd = mark.EndVisualIndex;
                if (TryResolveDetectLineVisualRange(mark, out float resolvedStart, out float resolvedEnd))
                {
                    markStart = resolvedStart;
                    markEnd = resolvedEnd;
                }

                // Resolved indices can come back reversed; swapping keeps the overlap test
                // correct.
                if (markEnd < markStart)
                {
                    float swap = markStart;
                    markStart = markEnd;
                    markEnd = swap;
                }

                // Closed-range overlap test: touching endpoints still count as overlapping.
                if (gap.VisualEnd < markStart || gap.VisualStart > markEnd)
                {
                    continue;
                }

                long timeStart = gap.TimeStartMs > 0L ? gap.TimeStartMs : mark.StartTimeMs;
                long timeEnd = gap.TimeEndMs > 0L ? gap.TimeEndMs : mark.EndTimeMs;
                setupGap = new MarketGap(gap.VisualStart, gap.VisualEnd, gap.Seconds, "detect-setup", "SETUP WINDOW GAP", timeStart, timeEnd);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Logs a detected-gap lifecycle event whose id is built from the gap padded by twelve
        /// seconds of visual indices on each side, the same range RequestGapRepair sends.
        /// </summary>
        private void LogGapEvidence(MarketGap gap, string reason, float visualTicksPerSecond)
        {
            if (simulator == null)
                return;
            string symbol = simulator.CurrentSymbol;
            float padding = Mathf.Max(visualTicksPerSecond, visualTicksPerSecond * GapRepairPaddingSeconds);
            float repairStart = gap.VisualStart - padding;
            float repairEnd = gap.VisualEnd + padding;
            string id = BybitPublicFeed.BuildGapId(symbol, gap.Kind, reason, repairStart, repairEnd, gap.TimeStartMs, gap.TimeEndMs);
            ChartTelemetry.LogGapLifecycleState(MarketGapLifecycle.Detected(symbol, id, gap.Kind, reason, gap.TimeStartMs, gap.TimeEndMs), "evidence_detected");
        }

        /// <summary>
        /// Adds one gap to the scan totals. Seconds are visual size divided by ticks per second, so
        /// 960 indices at 48/s is 20 s. The longest gap sets LastGapKind, with ties going to the
        /// later gap; labels stop at MaxVisibleGapLabels and fall back to kind-based text without a
        /// reason.
        /// </summary>
        private void RegisterGapMetric(float gapStart, float gapEnd, float gapVisualSize, string kind, float visualTicksPerSecond, string reason = "")
        {
            float size = gapVisualSize;
            float seconds = size / Mathf.Max(1.0f, visualTicksPerSecond);
            LastGapCount++;
            LastGapSeconds += seconds;
            if (seconds >= LastMaxGapSeconds)
            {
                LastMaxGapSeconds = seconds;
                LastGapKind = kind;
            }

            LastGapDetectedTime = Time.unscaledTime;
            if (visibleGapLabels.Count < MaxVisibleGapLabels)
            {
                visibleGapLabels.Add(new VisibleGapLabel(gapStart, gapEnd, string.IsNullOrWhiteSpace(reason) ? BuildGapReason(kind) : reason));
            }
        }

        /// <summary>
        /// The two waiting texts are treated as placeholders and recomputed from the feed's current
        /// state; any other reason is kept.
        /// </summary>
        private string ResolveGapReason(MarketGap gap)
        {
            if (!string.IsNullOrWhiteSpace(gap.Reason)
                && !string.Equals(gap.Reason, "WAITING CACHE REPAIR", StringComparison.Ordinal)
                && !string.Equals(gap.Reason, "WAITING LIVE TICKS", StringComparison.Ordinal))
            {
                return gap.Reason;
            }

            return BuildGapReason(gap.Kind);
        }

        /// <summary>
        /// Reason text by priority: non-legacy charts get a fixed continuity notice; then a missing
        /// feed; then the feed's repair summary when it is for this symbol and under twelve seconds
        /// old; then a disconnected feed; otherwise a waiting text chosen by whether the gap sits
        /// at the right edge.
        /// </summary>
        private string BuildGapReason(string kind)
        {
            if (simulator != null && !simulator.IsLegacyBybitChart)
                return "RECENT HISTORY ONLY · CONTINUITY UNVERIFIED";
            if (bybitFeed == null)
            {
                return "NO FEED";
            }

            string symbol = simulator != null ? simulator.CurrentSymbol : string.Empty;
            if (!string.IsNullOrEmpty(symbol)
                && string.Equals(bybitFeed.LastTickRepairSymbol, symbol, StringComparison.OrdinalIgnoreCase)
                && Time.unscaledTime - bybitFeed.LastTickRepairTime < GapRepairPaddingSeconds
                && !string.IsNullOrWhiteSpace(bybitFeed.LastTickRepairSummary))
            {
                return bybitFeed.LastTickRepairSummary;
            }

            if (!bybitFeed.IsConnected && !bybitFeed.IsConnecting)
            {
                return "FEED OFF";
            }

            return kind == "right-edge" ? "WAITING LIVE TICKS" : "WAITING CACHE REPAIR";
        }

        /// <summary>
        /// Asks the feed to refetch the gap padded by twelve seconds of visual indices on each
        /// side, 576 indices at 48/s. Only legacy external charts with a non-empty gap qualify; the
        /// return value says whether a request was sent.
        /// </summary>
        private bool RequestGapRepair(MarketGap gap, float visualTicksPerSecond, string reason)
        {
            if (bybitFeed == null || simulator == null || !simulator.IsLegacyBybitChart || !simulator.UseExternalFeed || gap.VisualEnd <= gap.VisualStart)
            {
                return false;
            }

            float visualTickSeconds = Mathf.Max(visualTicksPerSecond, visualTicksPerSecond * GapRepairPaddingSeconds);
            float repairStart = gap.VisualStart - visualTickSeconds;
            float repairEnd = gap.VisualEnd + visualTickSeconds;
            bybitFeed.RequestVisibleRangeTickRepair(repairStart, repairEnd, gap.TimeStartMs, gap.TimeEndMs, gap.Kind, reason);
            return true;
        }

        /// <summary>
        /// Returns true only the first time a key is seen. Beyond 512 keys the oldest are evicted
        /// first, so a very old key can count as new again.
        /// </summary>
        private bool RememberGapKey(string key)
        {
            if (loggedGapKeys.Contains(key))
            {
                return false;
            }

            loggedGapKeys.Add(key);
            loggedGapKeyOrder.Enqueue(key);
            while (loggedGapKeyOrder.Count > MaxGapKeys)
            {
                loggedGapKeys.Remove(loggedGapKeyOrder.Dequeue());
            }

            return true;
        }

        /// <summary>
        /// Also empties the label lists and hides the cached layer so nothing from the last frame
        /// stays on screen.
        /// </summary>
        private void ClearMesh()
        {
            DropLevelLabels.Clear();
            DetectNameLabels.Clear();
            if (cachedDots != null) cachedDots.Hide();
            vertices.Clear();
            indices.Clear();
            colors.Clear();
            if (mesh != null) mesh.Clear();
        }

        /// <summary>
        /// Linear scan from start to end of the tick buffer for the first tick whose visual index
        /// falls inside the window; +infinity when none exists or the range is invalid.
        /// </summary>
        private float FindFirstVisibleTickVisual(int start, int end, float visualStart, float visualEnd, long absoluteBaseIndex)
        {
            if (start < 0 || end < start || simulator == null)
            {
                return float.PositiveInfinity;
            }

            for (int i = start; i <= end && i < simulator.Ticks.Count; i++)
            {
                float visual = GetTickVisualIndex(i, absoluteBaseIndex);
                if (visual >= visualStart && visual <= visualEnd)
                {
                    return visual;
                }
            }

            return float.PositiveInfinity;
        }

        /// <summary>
        /// Same search over a snapshot's own visual indices.
        /// </summary>
        private float FindFirstVisibleTickVisual(MarketTickRenderSnapshot snapshot, float visualStart, float visualEnd)
        {
            if (simulator == null || snapshot.Count <= 0)
            {
                return float.PositiveInfinity;
            }

            for (int i = 0; i < snapshot.Count; i++)
            {
                float visual = snapshot.GetVisualIndex(i, simulator.UseExternalFeed);
                if (visual >= visualStart && visual <= visualEnd)
                {
                    return visual;
                }
            }

            return float.PositiveInfinity;
        }

        /// <summary>
        /// Draws exact trades through the cached dot layer, creating it as a child object the first
        /// time. Returns false with count zero, letting the caller draw into the mesh, when caching
        /// is off, the feed is simulated, the snapshot is empty or the layer is not ready yet. On
        /// success it passes the sizing mode and volume mean and marks the layer used for this
        /// frame.
        /// </summary>
        private bool TryDrawCachedDots(MarketTickRenderSnapshot snapshot, float start, float end,
            float visualStart, float visualSpan, float min, float max, out int count,
            int maxDraw = int.MaxValue)
        {
            count = 0;
            if (!cacheTradeGeometry || !simulator.UseExternalFeed || snapshot.Count == 0) return false;
            if (cachedDots == null)
            {
                GameObject child = new GameObject("Cached trade dots");
                child.transform.SetParent(transform, false);
                cachedDots = child.AddComponent<CachedTradeDotLayer>();
            }
            if (!cachedDots.Ready) return false;
            cachedDots.SizingMode = TradeDotSizing;
            cachedDots.VolumeMean = tradeDotVolumeMean;
            // The layer receives the price plot area in world units, matching the mesh mapping.
            Rect plot = new Rect(chartRect.xMin, PriceRect.yMin, PlotWidth, PriceRect.height);
            count = cachedDots.Draw(BuildViewStateKey(), snapshot, start, end, visualStart, visualSpan,
                min, max, plot, pointSize, spawnAnimationSeconds, simulator.IsTradeReplay,
                out long maxTime, maxDraw);
            LastRenderedTradeTimeMs = Math.Max(LastRenderedTradeTimeMs, maxTime);
            cachedDotsUsed = true;
            return true;
        }

        /// <summary>
        /// Fills a layered plan: cold and warm ranges from aggregates, falling back to strided
        /// exact ticks when a range has no aggregates, and the hot range from the cached layer or
        /// exact ticks.
        /// </summary>
        private void AddLayeredTradeDots(ChartRenderLayerPlan plan, MarketTickRenderSnapshot snapshot,
            float visualStart, float visualSpan, float min, float max)
        {
            LastColdLayerPrimitives = AddAggregateDotsInLayer(plan.Cold, visualStart, visualSpan, min, max);
            LastWarmLayerPrimitives = AddAggregateDotsInLayer(plan.Warm, visualStart, visualSpan, min, max);
            if (LastColdLayerPrimitives == 0 && plan.Cold.IsValid)
                LastColdLayerPrimitives = AddExactTickDotsInRange(snapshot, plan.Cold.VisualStart, plan.Cold.VisualEnd,
                    visualStart, visualSpan, min, max, plan.Cold.MaxPrimitives);
            if (LastWarmLayerPrimitives == 0 && plan.Warm.IsValid)
                LastWarmLayerPrimitives = AddExactTickDotsInRange(snapshot, plan.Warm.VisualStart, plan.Warm.VisualEnd,
                    visualStart, visualSpan, min, max, plan.Warm.MaxPrimitives);
            if (TryDrawCachedDots(snapshot, plan.Hot.VisualStart, plan.Hot.VisualEnd, visualStart, visualSpan,
                    min, max, out int hotCount, plan.Hot.MaxPrimitives))
                LastHotLayerPrimitives = hotCount;
            else LastHotLayerPrimitives = AddExactTickDotsInRange(snapshot, plan.Hot.VisualStart, plan.Hot.VisualEnd,
                visualStart, visualSpan, min, max, plan.Hot.MaxPrimitives);
            // Last resort so a layered frame is not left empty while the snapshot holds trades.
            if (LastColdLayerPrimitives + LastWarmLayerPrimitives <= 0 && LastHotLayerPrimitives <= 0)
                AddSampledTickDots(snapshot, visualStart, visualSpan, min, max);
        }

        /// <summary>
        /// Draws two-second aggregates inside one layer range and the price band, skipping those
        /// server history replaces and merging neighbours so the layer stays near its budget;
        /// returns primitives drawn.
        /// </summary>
        private int AddAggregateDotsInLayer(ChartRenderLayerWindow layer, float visualStart, float visualSpan, float min, float max)
        {
            if (!layer.IsValid || simulator.TwoSecondAggregates == null) return 0;
            var rows = simulator.TwoSecondAggregates;
            ServerAggregateHistory server = simulator.ServerHistory;
            visibleLayerAggregates.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                MarketAggregate a = rows[i];
                if (a.VisualIndexEnd < layer.VisualStart || a.VisualIndexStart > layer.VisualEnd
                    || a.High < min || a.Low > max) continue;
                if (a.VisualIndexEnd <= serverHistoryCutoff && server != null
                    && server.Covers(a.VisualIndexStart, a.VisualIndexEnd)) continue;
                visibleLayerAggregates.Add(a);
            }
            // Pixel-scale aggregation merges neighbouring buckets so the layer stays within its primitive budget.
            int mergeCount = Mathf.Max(1, Mathf.CeilToInt(visibleLayerAggregates.Count
                / (float)Mathf.Max(1, layer.MaxPrimitives)));
            int source = 0;
            int drawn = 0;
            MarketAggregate merged = default;
            bool any = false;
            for (int i = 0; i < visibleLayerAggregates.Count; i++)
            {
                MarketAggregate a = visibleLayerAggregates[i];
                // MergeLater folds the next aggregate into the running one; a fresh group starts
                // from the aggregate itself.
                merged = any ? merged.MergeLater(a) : a;
                any = true;
                if (++source % mergeCount != 0) continue;
                AddMarketAggregateDot(merged, visualStart, visualSpan, min, max);
                drawn++;
                any = false;
            }
            if (any) { AddMarketAggregateDot(merged, visualStart, visualSpan, min, max); drawn++; }
            // The still-open aggregate is added only while the layer has budget left.
            if (simulator.TryGetActiveTwoSecondAggregate(out MarketAggregate partial)
                && partial.VisualIndexEnd >= layer.VisualStart && partial.VisualIndexStart <= layer.VisualEnd
                && partial.High >= min && partial.Low <= max && drawn < layer.MaxPrimitives)
            {
                AddMarketAggregateDot(partial, visualStart, visualSpan, min, max);
                drawn++;
            }
            return drawn;
        }

        /// <summary>
        /// Draws exact trades within a sub-range and the price band, thinned by a stride so about
        /// maxDraw appear; the first pass counts candidates so the stride fits that count.
        /// </summary>
        private int AddExactTickDotsInRange(MarketTickRenderSnapshot snapshot, float drawVisualStart,
            float drawVisualEnd, float visualStart, float visualSpan, float min, float max, int maxDraw)
        {
            if (snapshot.Count <= 0 || drawVisualEnd <= drawVisualStart || maxDraw <= 0) return 0;
            int candidates = 0;
            for (int i = 0; i < snapshot.Count; i++)
            {
                MarketTick t = snapshot[i];
                float index = snapshot.GetVisualIndex(i, simulator.UseExternalFeed);
                if (index >= drawVisualStart && index <= drawVisualEnd && t.Price >= min && t.Price <= max)
                    candidates++;
            }
            if (candidates <= 0) return 0;
            int stride = Mathf.Max(1, Mathf.CeilToInt(candidates / (float)Mathf.Max(1, maxDraw)));
            int seen = 0;
            int drawn = 0;
            Rect rect = PriceRect;
            for (int i = 0; i < snapshot.Count; i++)
            {
                MarketTick tick = snapshot[i];
                float tickVisual = snapshot.GetVisualIndex(i, simulator.UseExternalFeed);
                if (tickVisual < drawVisualStart || tickVisual > drawVisualEnd
                    || tick.Price < min || tick.Price > max) continue;
                // Keeps every stride-th candidate plus the last, since seen equals candidates
                // right after the last one increments it: 11 candidates with maxDraw 4 give stride
                // 3 and draw positions 0, 3, 6, 9 and 10.
                if ((seen++ % stride) != 0 && seen != candidates) continue;
                float x = chartRect.xMin + (tickVisual - visualStart) / visualSpan * PlotWidth;
                if (x < chartRect.xMin || x > OutputX) continue;
                float y = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, tick.Price)));
                // Replay shows dots at full size; live dots grow over spawnAnimationSeconds from
                // the trade's Time.
                float ageSeconds = simulator.IsTradeReplay ? 1f
                    : Mathf.Clamp01((Time.time - tick.Time) / spawnAnimationSeconds);
                // Smoothstep 3t² - 2t³: t 0.5 stays 0.5 and t 0.25 becomes about 0.156.
                float eased = ageSeconds * ageSeconds * (3f - 2f * ageSeconds);
                AddTickDisc(new Vector2(x, y), tick.IsBuy, tick.Size, eased);
                LastRenderedTradeTimeMs = Math.Max(LastRenderedTradeTimeMs, tick.TimeMs);
                drawn++;
            }
            return drawn;
        }

        /// <summary>
        /// Unthinned path: every snapshot trade in the window becomes a disc with the spawn
        /// animation.
        /// </summary>
        private void AddTickDots(MarketTickRenderSnapshot snapshot, float visualStart, float visualSpan, float min, float max)
        {
            Rect rect = PriceRect;
            for (int i = 0; i < snapshot.Count; i++)
            {
                MarketTick tick = snapshot[i];
                float tickVisualIndex = snapshot.GetVisualIndex(i, simulator.UseExternalFeed);
                if (tickVisualIndex < visualStart || tickVisualIndex > visualStart + visualSpan) continue;
                float x = chartRect.xMin + (tickVisualIndex - visualStart) / visualSpan * PlotWidth;
                if (x < chartRect.xMin || x > OutputX) continue;

                float y = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, tick.Price)));
                float ageSeconds = simulator.IsTradeReplay ? 1f : Mathf.Clamp01((Time.time - tick.Time) / spawnAnimationSeconds);
                float eased = ageSeconds * ageSeconds * (3.0f - 2.0f * ageSeconds);
                AddTickDisc(new Vector2(x, y), tick.IsBuy, tick.Size, eased);
                LastRenderedTradeTimeMs = Math.Max(LastRenderedTradeTimeMs, tick.TimeMs);
            }
        }

        /// <summary>
        /// Strides over the raw snapshot before filtering, so the stride comes from the whole
        /// snapshot: 36 000 trades with a 12 000 budget draw every third one that falls in view.
        /// Dots are drawn at full size with no animation.
        /// </summary>
        private void AddSampledTickDots(MarketTickRenderSnapshot snapshot,
            float visualStart, float visualSpan, float min, float max)
        {
            if (simulator == null || snapshot.Count <= 0) return;
            Rect rect = PriceRect;
            int candidates = Mathf.Max(1, snapshot.Count);
            int stride = Mathf.Max(1, Mathf.CeilToInt((float)candidates / Mathf.Max(1, maxTickDotsRendered)));
            for (int i = 0; i < snapshot.Count; i += stride)
            {
                MarketTick tick = snapshot[i];
                float tickVisualIndex = snapshot.GetVisualIndex(i, simulator.UseExternalFeed);
                if (tickVisualIndex < visualStart || tickVisualIndex > visualStart + visualSpan
                    || tick.Price < min || tick.Price > max)
                    continue;
                float x = chartRect.xMin + (tickVisualIndex - visualStart) / visualSpan * PlotWidth;
                if (x < chartRect.xMin || x > OutputX) continue;
                float y = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, tick.Price)));
                AddTickDisc(new Vector2(x, y), tick.IsBuy, tick.Size, 1.0f);
                LastRenderedTradeTimeMs = Math.Max(LastRenderedTradeTimeMs, tick.TimeMs);
            }
        }
        /// <summary>
        /// Draws trade markers as two nested squares, coloured by spot or not. Markers are read as
        /// sorted by visual index: a binary search finds the first in view and the loop stops at
        /// the first past the end.
        /// </summary>
        private void AddTradeMarkers(float visualStart, float visualSpan, float min, float max)
        {
            if (!showTradeMarkers || simulator == null || simulator.TradeMarkers == null || simulator.TradeMarkers.Count == 0)
            {
                return;
            }

            float visualEnd = visualStart + visualSpan;
            int firstVisibleIndex = FindFirstVisibleTradeMarkerIndex(visualStart);
            if (firstVisibleIndex < 0)
            {
                return;
            }

            int visibleMarkerCount = CountVisibleTradeMarkers(firstVisibleIndex, visualEnd);
            if (visibleMarkerCount <= 0)
            {
                return;
            }

            int markerStride = Mathf.Max(1, Mathf.CeilToInt((float)visibleMarkerCount / Mathf.Max(1, maxTradeMarkersRendered)));
            Rect rect = PriceRect;
            int drawn = 0;
            for (int i = firstVisibleIndex; i < simulator.TradeMarkers.Count; i++)
            {
                MarketTradeMarker marker = simulator.TradeMarkers[i];
                if (marker.VisualIndex > visualEnd)
                {
                    break;
                }

                if (marker.VisualIndex < visualStart || marker.Price < min || marker.Price > max)
                    continue;
                // The stride counter advances for every in-range marker, so thinning is even
                // across the window; the x check happens after thinning.
                if (drawn++ % markerStride != 0) continue;
                float x = chartRect.xMin + (marker.VisualIndex - visualStart) / visualSpan * PlotWidth;
                if (x < chartRect.xMin || x > OutputX) continue;
                float y = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, marker.Price)));
                // Size grows linearly from 0.75 to 1.55 times tradeMarkerSize as Size goes from 0
                // to 8, and stays at 1.55 beyond.
                float size = tradeMarkerSize * Mathf.Lerp(0.75f, 1.55f, Mathf.Clamp01(marker.Size / 8.0f));
                Color outer = marker.IsSpot
                    ? TerminalTheme.Rgb(91, 204, 255, 0.86f)
                    : TerminalTheme.Rgb(72, 178, 255, 0.86f);
                Color inner = marker.IsSpot
                    ? TerminalTheme.Rgb(54, 154, 255, 0.42f)
                    : TerminalTheme.Rgb(36, 128, 255, 0.42f);
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(x - size * 0.58f, y - size * 0.58f, size * 1.16f, size * 1.16f), outer);
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(x - size * 0.42f, y - size * 0.42f, size * 0.84f, size * 0.84f), inner);
            }
        }

        /// <summary>
        /// Counts markers from start up to the window end, including ones outside the price band,
        /// so the stride errs on the thinner side.
        /// </summary>
        private int CountVisibleTradeMarkers(int start, float visualEnd)
        {
            int count = 0;
            for (int i = start; i < simulator.TradeMarkers.Count; i++)
            {
                if (simulator.TradeMarkers[i].VisualIndex > visualEnd)
                {
                    break;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Lower-bound binary search for the first marker at or after visualStart; -1 when every
        /// marker lies before it.
        /// </summary>
        private int FindFirstVisibleTradeMarkerIndex(float visualStart)
        {
            int count = simulator.TradeMarkers.Count;
            if (count <= 0)
            {
                return -1;
            }

            int low = 0;
            int high = count - 1;
            int firstVisible = count;
            while (low <= high)
            {
                int mid = low + ((high - low) / 2);
                if (simulator.TradeMarkers[mid].VisualIndex >= visualStart)
                {
                    firstVisible = mid;
                    high = mid - 1;
                }
                else
                {
                    low = mid + 1;
                }
            }

            return firstVisible < count ? firstVisible : -1;
        }

        /// <summary>
        /// Draws every two-second aggregate in the window and price band that server history does
        /// not replace, plus the open aggregate; returns false when none was drawn so the caller
        /// falls back to sampled ticks.
        /// </summary>
        private bool AddPrecomputedAggregateDots(float visualStart, float visualSpan, float min, float max)
        {
            if (simulator.TwoSecondAggregates == null || simulator.TwoSecondAggregates.Count == 0)
            {
                return false;
            }

            bool drewAny = false;
            float visualEnd = visualStart + visualSpan;
            for (int i = 0; i < simulator.TwoSecondAggregates.Count; i++)
            {
                MarketAggregate aggregate = simulator.TwoSecondAggregates[i];
                if (ServerReplaces(aggregate)) continue;
                if (aggregate.VisualIndexEnd < visualStart || aggregate.VisualIndexStart > visualEnd || aggregate.High < min || aggregate.Low > max)
                {
                    continue;
                }

                AddMarketAggregateDot(aggregate, visualStart, visualSpan, min, max);
                drewAny = true;
            }

            if (simulator.TryGetActiveTwoSecondAggregate(out MarketAggregate partial)
                && partial.VisualIndexEnd >= visualStart
                && partial.VisualIndexStart <= visualEnd
                && partial.High >= min
                && partial.Low <= max)
            {
                AddMarketAggregateDot(partial, visualStart, visualSpan, min, max);
                drewAny = true;
            }

            return drewAny;
        }

        /// <summary>
        /// Draws an aggregate as a compact OHLC glyph at its end index: a muted stick from low to
        /// high, an open tick to the left and a close tick to the right, coloured as buy when close
        /// is at least open. The end is clamped to the window end so an open candle still shows at
        /// the right edge.
        /// </summary>
        private void AddMarketAggregateDot(MarketAggregate aggregate, float visualStart, float visualSpan, float min, float max)
        {
            Rect rect = PriceRect;
            float visualX = Mathf.Clamp(aggregate.VisualIndexEnd, aggregate.VisualIndexStart, visualStart + visualSpan);
            float x = chartRect.xMin + (visualX - visualStart) / visualSpan * PlotWidth;
            if (x < chartRect.xMin || x > OutputX) return;
            float low = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, aggregate.Low)));
            float high = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, aggregate.High)));
            float open = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, aggregate.Open)));
            float close = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, aggregate.Close)));
            // Widths scale with pointSize: at 0.013 the stick is 0.00286 wide and each tick
            // 0.00845 long.
            float stickHalf = Mathf.Max(0.001f, pointSize * 0.22f);
            float step = Mathf.Max(stickHalf * 2f, pointSize * 0.65f);
            Color stick = TerminalTheme.Muted;
            Color body = aggregate.Close >= aggregate.Open ? TerminalTheme.BuyTick : TerminalTheme.SellTick;
            MeshUtil.AddQuad(vertices, indices, colors,
                new Rect(x - stickHalf * 0.5f, Mathf.Min(low, high), stickHalf, Mathf.Max(stickHalf, Mathf.Abs(high - low))), stick);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(x - step, open - stickHalf * 0.5f, step, stickHalf), body);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(x, close - stickHalf * 0.5f, step, stickHalf), body);
        }

        /// <summary>
        /// Stacks discs per trade: a glow for buys only, a dark contrast ring, the side-coloured
        /// body and a lighter core. Ease 0 shrinks the radius to 35 % and fades the body to 55 %
        /// alpha; Size from 0 to 5 raises body alpha from 0.82 to 1.
        /// </summary>
        private void AddTickDisc(Vector2 center, bool isBuy, float sizeMeasure, float ease)
        {
            float eased = Mathf.Clamp01(ease);
            float radius = TradeDotAppearance.Radius(pointSize, sizeMeasure, TradeDotSizing, tradeDotVolumeMean) * Mathf.Lerp(0.35f, 1.0f, eased);
            Color body = isBuy ? TerminalTheme.BuyTick : TerminalTheme.SellTick;
            body.a = Mathf.Lerp(0.82f, 1.0f, Mathf.Clamp01(sizeMeasure / 5.0f)) * Mathf.Lerp(0.55f, 1.0f, eased);
            Color core = isBuy ? TerminalTheme.BuyTickCore : TerminalTheme.SellTickCore;
            core.a = body.a;
            Color contrast = TerminalTheme.Rgb(6, 8, 9, 0.72f);
            if (isBuy)
            {
                Color glow = TerminalTheme.BuyTickGlow;
                glow.a *= Mathf.Lerp(0.55f, 1.0f, eased);
                MeshUtil.AddDisc(vertices, indices, colors, center, radius * 1.72f, glow, glow, 12);
            }

            MeshUtil.AddDisc(vertices, indices, colors, center, radius * 1.22f, contrast, contrast, 10);
            MeshUtil.AddDisc(vertices, indices, colors, center, radius, body, body, 10);
            MeshUtil.AddDisc(vertices, indices, colors, center, radius * 0.46f, core, core, 8);
        }

        /// <summary>
        /// Draws quote ticks as three stacked discs while showQuoteTicks is on; Awake switches it
        /// off at start.
        /// </summary>
        private void AddQuoteTicks(float visualStart, float visualSpan, float min, float max)
        {
            if (!showQuoteTicks || simulator == null)
            {
                return;
            }

            Rect rect = PriceRect;
            float visualEnd = visualStart + visualSpan;
            QuoteTick[] quotes = simulator.BuildActiveQuoteTickSnapshot(visualStart, visualEnd);
            if (quotes.Length == 0)
            {
                return;
            }

            float radius = pointSize * 0.82f;
            Color outer = TerminalTheme.Rgb(106, 58, 255, 0.78f);
            Color inner = TerminalTheme.Rgb(224, 207, 255, 0.96f);
            Color contrast = TerminalTheme.Rgb(5, 6, 10, 0.68f);
            for (int i = 0; i < quotes.Length; i++)
            {
                QuoteTick quote = quotes[i];
                if (quote.VisualIndex < visualStart || quote.VisualIndex > visualEnd || quote.Price < min || quote.Price > max)
                    continue;
                float x = chartRect.xMin + (quote.VisualIndex - visualStart) / visualSpan * PlotWidth;
                if (x < chartRect.xMin || x > OutputX) continue;
                float y = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, quote.Price)));
                MeshUtil.AddDisc(vertices, indices, colors, new Vector2(x, y), radius * 1.20f, contrast, contrast, 10);
                MeshUtil.AddDisc(vertices, indices, colors, new Vector2(x, y), radius, outer, outer, 10);
                MeshUtil.AddDisc(vertices, indices, colors, new Vector2(x, y), radius * 0.42f, inner, inner, 8);
            }
        }

        /// <summary>
        /// Maps a price to world y with the last frame's visible range; InverseLerp and the clamp
        /// keep out-of-range prices on the price area's edge.
        /// </summary>
        public float PriceToY(float price)
        {
            Rect rect = PriceRect;
            return ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(VisibleMinPrice, VisibleMaxPrice, price)));
        }

        private float ClampPriceY(float y)
        {
            Rect rect = PriceRect;
            return Mathf.Clamp(y, rect.yMin, rect.yMax);
        }

        /// <summary>
        /// Widens min and max with every two-second aggregate overlapping the window, and the open
        /// one, whether or not server history replaces it; returns how many contributed.
        /// </summary>
        private int IncludeVisibleAggregatesInPriceRange(float visualStart, float visualEnd, ref float min, ref float max)
        {
            if (simulator.TwoSecondAggregates == null || simulator.TwoSecondAggregates.Count == 0)
            {
                return 0;
            }

            int included = 0;
            for (int i = 0; i < simulator.TwoSecondAggregates.Count; i++)
            {
                MarketAggregate aggregate = simulator.TwoSecondAggregates[i];
                if (aggregate.VisualIndexEnd < visualStart || aggregate.VisualIndexStart > visualEnd)
                {
                    continue;
                }

                min = Mathf.Min(min, aggregate.Low);
                max = Mathf.Max(max, aggregate.High);
                included++;
            }

            if (simulator.TryGetActiveTwoSecondAggregate(out MarketAggregate partial)
                && partial.VisualIndexEnd >= visualStart
                && partial.VisualIndexStart <= visualEnd)
            {
                min = Mathf.Min(min, partial.Low);
                max = Mathf.Max(max, partial.High);
                included++;
            }

            return included;
        }

        /// <summary>
        /// Reads at most about 24 000 ticks: 100 000 ticks give stride 5, so extremes between
        /// samples can be missed.
        /// </summary>
        private void IncludeSampledTicksInPriceRange(
            MarketTickRenderSnapshot snapshot, float visualStart, float visualEnd,
            ref float min, ref float max)
        {
            if (simulator == null || snapshot.Count <= 0)
                return;
            int rawCount = snapshot.Count;
            int stride = Mathf.Max(1, Mathf.CeilToInt(rawCount / (float)WideViewTickMinMaxSampleBudget));
            for (int i = 0; i < snapshot.Count; i += stride)
            {
                MarketTick tick = snapshot[i];
                float tickVisualIndex = snapshot.GetVisualIndex(i, simulator.UseExternalFeed);
                if (tickVisualIndex < visualStart || tickVisualIndex > visualEnd)
                    continue;

                min = Mathf.Min(min, tick.Price);
                max = Mathf.Max(max, tick.Price);
            }
        }

        /// <summary>
        /// Inverse of PriceToY for a screen point; returns 0 without a main camera and stays inside
        /// the visible range because InverseLerp clamps.
        /// </summary>
        public float ScreenToPrice(Vector3 screenPosition)
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return 0.0f;
            }

            Vector3 worldPoint = cam.ScreenToWorldPoint(new Vector3(screenPosition.x, screenPosition.y, -cam.transform.position.z));
            Rect rect = PriceRect;
            return Mathf.Lerp(VisibleMinPrice, VisibleMaxPrice, Mathf.InverseLerp(rect.yMin, rect.yMax, worldPoint.y));
        }

        /// <summary>
        /// Hit test against the whole chart rectangle, volume band and right strip included.
        /// </summary>
        public bool ContainsScreenPoint(Vector3 screenPosition)
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return false;
            }

            Vector3 worldPoint = cam.ScreenToWorldPoint(new Vector3(screenPosition.x, screenPosition.y, -cam.transform.position.z));
            return chartRect.Contains(new Vector2(worldPoint.x, worldPoint.y));
        }

        public Vector2 ScreenToChartWorld(Vector3 screenPosition)
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return Vector2.zero;
            }

            Vector3 worldPoint = cam.ScreenToWorldPoint(new Vector3(screenPosition.x, screenPosition.y, -cam.transform.position.z));
            return new Vector2(worldPoint.x, worldPoint.y);
        }

        public bool IsPriceInView(float price)
        {
            return price >= VisibleMinPrice && price <= VisibleMaxPrice;
        }

        /// <summary>
        /// Clamps to 0.01..50 % and makes sure a price centre exists for the new scale.
        /// </summary>
        public void SetPriceGridPercent(float percent)
        {
            priceGridPercent = Mathf.Clamp(percent, MinPriceGridPercent, MaxPriceGridPercent);
            EnsurePriceCenter();
        }

        /// <summary>
        /// Picks a view from drop size: 8 % or more gives 16 minutes and a 2 % grid, 5 % gives 8
        /// minutes and 1 %, 2 % gives 4 minutes and 0.5 %, smaller gives 2 minutes and 0.2 %. It
        /// then returns to the live edge and centres on the last price when one exists.
        /// </summary>
        public void ApplySignalViewPreset(float dropPercent)
        {
            float absolute = Mathf.Abs(dropPercent);
            // Exceptional reversals get a little more price context; small 0.2% moves stay centered and readable.
            int minutes = absolute >= 8.0f ? 16 : absolute >= 5.0f ? 8 : absolute >= 2.0f ? 4 : 2;
            for (int i = 0; i < TimeZoomMinutes.Length; i++)
            {
                if (TimeZoomMinutes[i] >= minutes)
                {
                    timeZoomLevel = i;
                    break;
                }
            }

            zoom = 1.0f / TimeWindowMinutes;
            smoothTimeWindowMinutes = TimeWindowMinutes;
            float grid = absolute >= 8.0f ? 2.0f : absolute >= 5.0f ? 1.0f : absolute >= 2.0f ? 0.5f : 0.2f;
            SetPriceGridPercent(grid);
            ReturnToLiveEdge();
            priceCenter = simulator != null && simulator.LastPrice > 0f ? simulator.LastPrice : priceCenter;
            priceCenterInitialized = simulator != null && simulator.LastPrice > 0f;
        }

        /// <summary>
        /// Frames the largest recent drop: price centred on its midpoint with the drop filling 78 %
        /// of the scale, and the shortest preset window in which the drop spans at most 56 %,
        /// centred on the drop. Without a qualifying drop it falls back to the smallest signal
        /// preset.
        /// </summary>
        public void ApplyOptimalDropView()
        {
            if (simulator == null || simulator.LastPrice <= 0f)
            {
                return;
            }

            if (!TryFindRecentDropdown(out float high, out float low, out float start, out float end))
            {
                ApplySignalViewPreset(0.0f);
                return;
            }
            float center = Mathf.Max(0.000001f, (high + low) * 0.5f);
            float halfRange = Mathf.Max(Mathf.Abs(high - low), center * 0.001f) / 0.78f;
            // Example: high 102, low 98 give 4 / 0.78 = 5.128 and a grid of 5.128 / 800 * 100 =
            // 0.641 %, so the eight-band scale covers 5.128 and the drop fills 78 %; the grid is
            // clamped to 0.1..10 %.
            SetPriceGridPercent(Mathf.Clamp(halfRange / (center * 8f) * 100f, 0.1f, 10f));
            priceCenter = center;
            priceCenterInitialized = true;
            // Recording symbol and mode keeps EnsurePriceCenter from resetting this centre on its
            // next call.
            priceCenterSymbol = simulator.CurrentSymbol;
            priceCenterExternalMode = simulator.UseExternalFeed;
            // Example at 48 ticks/s: a drop spanning 5760 indices gives 5760 / 0.56 / 2880 = 3.57,
            // rounded up to 4 minutes; spans shorter than two seconds of indices count as two
            // seconds.
            int minutes = Mathf.CeilToInt(Mathf.Max(VisualTicksPerSecond * 2f,
                Mathf.Abs(end - start)) / 0.56f / Mathf.Max(1f, VisualTicksPerSecond * 60f));
            for (int i = 0; i < TimeZoomMinutes.Length; i++)
                if (TimeZoomMinutes[i] >= minutes) { timeZoomLevel = i; break; }
            zoom = 1f / TimeWindowMinutes;
            smoothTimeWindowMinutes = TimeWindowMinutes;
            int visibleTicks = GetDesiredVisibleTicks(zoom);
            float mid = (start + end) * 0.5f;
            SetViewportVisualEnd(mid + Mathf.Max(1f, visibleTicks - 1f) * 0.5f);
        }

        /// <summary>
        /// Turns percents into preview prices around the last price; multiplying by
        /// MinPriceGridPercent (0.01) converts a percent to a fraction, so 0.5 % take-profit on 100
        /// gives 100.5. Percents below 0.001 are raised to it and the stop price stays positive.
        /// </summary>
        public void ApplyTradingSetupAutoFit(float takeProfitPercent, float stopLossPercent)
        {
            float anchor = simulator != null && simulator.LastPrice > 0f ? simulator.LastPrice : 0f;
            float tpPreview = anchor > 0f ? anchor * (1.0f + Mathf.Max(0.001f, takeProfitPercent) * MinPriceGridPercent) : 0.0f;
            float slPreview = anchor > 0f ? anchor * Mathf.Max(0.0001f, 1.0f - Mathf.Max(0.001f, stopLossPercent) * MinPriceGridPercent) : 0.0f;
            ApplyTradingSetupAutoFit(anchor, tpPreview, slPreview);
        }

        /// <summary>
        /// Fixes a four-minute live view and sets the price scale so the take-profit to stop-loss
        /// range is framed around its midpoint. Missing prices default to the last price, plus 0.25
        /// % and minus 0.15 %; the range is at least 0.02 % of the centre.
        /// </summary>
        public void ApplyTradingSetupAutoFit(float entryPrice, float takeProfitPrice, float stopLossPrice)
        {
            if (simulator == null || simulator.LastPrice <= 0f)
            {
                return;
            }

            SetTimeWindowPresetMinutes(4);
            ReturnToLiveEdge();

            float anchor = entryPrice > 0f ? entryPrice : simulator.LastPrice;
            float tp = takeProfitPrice > 0f ? takeProfitPrice : anchor * 1.0025f;
            float sl = stopLossPrice > 0f ? stopLossPrice : anchor * 0.9985f;
            float center = Mathf.Max(0.000001f, (tp + sl) * 0.5f);
            float requiredRange = Mathf.Max(Mathf.Abs(tp - sl), Mathf.Abs(center) * 0.0002f);
            // The take-profit to stop-loss range fills forty-five percent of the price scale.
            const float PriceRangeShare = 0.45f;
            // Eight grid bands span 8 * grid % of the centre, so grid = range / 0.45 / (8 *
            // centre) * 100; centre 100.05 with range 0.4 gives about 0.111 %.
            float requiredGrid = requiredRange / PriceRangeShare / (Mathf.Abs(center) * 8.0f) * 100.0f;

            priceCenter = center;
            priceCenterInitialized = true;
            priceCenterSymbol = simulator.CurrentSymbol;
            priceCenterExternalMode = simulator.UseExternalFeed;
            SetPriceGridPercent(Mathf.Clamp(requiredGrid, MinPriceGridPercent, MaxPriceGridPercent));
        }

        /// <summary>
        /// Centres a four-minute window on a replay range and, with both prices given, centres the
        /// scale on their midpoint with their distance filling 55 % of the height, at least 0.2 %
        /// of the centre.
        /// </summary>
        public void FocusReplayRange(float visualStart, float visualEnd, float entryPrice, float exitPrice)
        {
            if (simulator == null || visualEnd <= visualStart)
                return;
            SetTimeWindowPresetMinutes(4);
            int visibleTicks = GetDesiredVisibleTicks(zoom);
            float mid = (visualStart + visualEnd) * 0.5f;
            SetViewportVisualEnd(mid + Mathf.Max(1f, visibleTicks - 1f) * 0.5f);
            if (entryPrice > 0f && exitPrice > 0f)
            {
                float center = (entryPrice + exitPrice) * 0.5f;
                float required = Mathf.Max(Mathf.Abs(entryPrice - exitPrice), Mathf.Abs(center) * 0.002f);
                priceCenter = center;
                priceCenterInitialized = true;
                priceCenterSymbol = simulator.CurrentSymbol;
                priceCenterExternalMode = simulator.UseExternalFeed;
                SetPriceGridPercent(Mathf.Clamp(required / 0.55f / (Mathf.Abs(center) * 8f) * 100f,
                    MinPriceGridPercent, MaxPriceGridPercent));
            }
        }

        /// <summary>
        /// Scans the longest preset lookback, 256 minutes of indices, for the deepest fall from a
        /// running peak to a later price. Aggregates feed their high at their start and low at
        /// their end, then the newest ticks are fed in order; a new high resets the peak. The
        /// result counts only if the drop is at least 0.18 % and moves forward in time.
        /// </summary>
        private bool TryFindRecentDropdown(out float highPrice, out float lowPrice, out float startVisual, out float endVisual)
        {
            highPrice = lowPrice = startVisual = endVisual = 0.0f;
            float currentVisualEnd = GetLiveVisualEnd(GetDesiredVisibleTicks(zoom));
            float lookbackStart = currentVisualEnd - TimeZoomMinutes[TimeZoomMinutes.Length - 1] * 60.0f * VisualTicksPerSecond;

            bool hasPeak = false;
            float peakPrice = 0.0f;
            float peakVisual = 0.0f;
            float bestDrop = 0.0f;
            float bestHigh = 0.0f, bestLow = 0.0f, bestStart = 0.0f, bestEnd = 0.0f;
            void Consider(float visual, float price)
            {
                if (price <= 0f || visual < lookbackStart) return;
                if (!hasPeak || price > peakPrice) { hasPeak = true; peakPrice = price; peakVisual = visual; return; }
                // Drop relative to the running peak: peak 100 followed by 99.5 gives 0.5 %.
                float dropPercent = (peakPrice - price) / peakPrice * 100f;
                if (dropPercent > bestDrop)
                { bestDrop = dropPercent; bestHigh = peakPrice; bestLow = price; bestStart = peakVisual; bestEnd = visual; }
            }

            if (simulator.TwoSecondAggregates != null)
            {
                for (int i = 0; i < simulator.TwoSecondAggregates.Count; i++)
                {
                    MarketAggregate aggregate = simulator.TwoSecondAggregates[i]; if (aggregate.VisualIndexEnd < lookbackStart) continue;
                    Consider(aggregate.VisualIndexStart, aggregate.High);
                    Consider(aggregate.VisualIndexEnd, aggregate.Low);
                }
            }
            if (simulator.Ticks.Count > 0)
            {
                long baseIndex = simulator.TotalTicksGenerated - simulator.Ticks.Count;
                // Only the newest 120 000 ticks are scanned, which bounds the cost of this call.
                for (int i = Mathf.Max(0, simulator.Ticks.Count - 120000); i < simulator.Ticks.Count; i++)
                {
                    MarketTick tick = simulator.Ticks[i];
                    Consider(GetTickVisualIndex(i, baseIndex), tick.Price);
                }
            }

            highPrice = bestHigh; lowPrice = bestLow; startVisual = bestStart; endVisual = bestEnd;
            return bestDrop >= 0.18f && highPrice > 0f && lowPrice > 0f && endVisual > startVisual;
        }
        /// <summary>
        /// Snaps the current percent to the nearest preset and moves one preset in the given
        /// direction, clamped at the ends: 0.64 snaps to 0.5 and steps up to 1.
        /// </summary>
        public void StepPriceGridPreset(int direction)
        {
            int nearest = 0;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < PriceGridPresets.Length; i++)
            {
                float distance = Mathf.Abs(priceGridPercent - PriceGridPresets[i]);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = i;
                }
            }

            int next = Mathf.Clamp(nearest + direction, 0, PriceGridPresets.Length - 1);
            SetPriceGridPercent(PriceGridPresets[next]);
        }

        /// <summary>
        /// Multiplies the percent by 1.18 per step: 1 % becomes 1.18 % or about 0.847 %.
        /// </summary>
        public void StepPriceGridSmooth(int direction)
        {
            float factor = Mathf.Pow(1.18f, direction);
            SetPriceGridPercent(priceGridPercent * factor);
        }

        public void ApplyPriceGridWheel(float wheelY)
        {
            if (Mathf.Abs(wheelY) <= 0.001f)
            {
                return;
            }

            // Wheel up gives a smaller percent, which zooms the price scale in.
            int direction = wheelY > 0.0f ? -1 : 1;
            StepPriceGridSmooth(direction);
        }

        /// <summary>
        /// Resets pan and smoothing so the next frame snaps to the live edge.
        /// </summary>
        public void ReturnToLiveEdge()
        {
            followLive = true;
            frozenVisualEnd = -1.0f;
            smoothVisualInitialized = false;
            panTicks = 0.0f;
        }

        /// <summary>
        /// The width comes from the current time window in minutes, see
        /// GetDesiredVisibleTicksForMinutes.
        /// </summary>
        private int GetDesiredVisibleTicks(float chartZoom)
        {
            return GetDesiredVisibleTicksForMinutes(TimeWindowMinutesFloat);
        }

        /// <summary>
        /// minutes * 60 * visual rate, at least 60: 4 minutes at 48/s is 11 520.
        /// </summary>
        private int GetDesiredVisibleTicksForMinutes(float minutes)
        {
            return Mathf.Max(60, Mathf.RoundToInt(minutes * 60.0f * VisualTicksPerSecond));
        }

        public void SetSmoothTimeZoomEnabled(bool enabled)
        {
            smoothTimeZoomEnabled = enabled;
        }

        public void ToggleSmoothTimeZoom()
        {
            SetSmoothTimeZoomEnabled(!smoothTimeZoomEnabled);
        }

        public void ApplySignalHorizontalZoom()
        {
            SetTimeWindowPresetMinutes(TimeZoomMinutes[0]);
            ReturnToLiveEdge();
        }

        /// <summary>
        /// Selects the first preset at least minutes long; above 256 the level stays as it was.
        /// </summary>
        public void SetTimeWindowPresetMinutes(int minutes)
        {
            for (int i = 0; i < TimeZoomMinutes.Length; i++)
            {
                if (TimeZoomMinutes[i] >= minutes)
                {
                    timeZoomLevel = i;
                    break;
                }
            }

            smoothTimeWindowMinutes = TimeWindowMinutes;
            zoom = 1.0f / TimeWindowMinutes;
        }

        /// <summary>
        /// Snaps the level to the closest preset; equal distances keep the lower one, so 3 minutes
        /// picks 2.
        /// </summary>
        private void SyncNearestTimeZoomLevel(float minutes)
        {
            int nearest = 0;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < TimeZoomMinutes.Length; i++)
            {
                float distance = Mathf.Abs(TimeZoomMinutes[i] - minutes);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = i;
                }
            }

            timeZoomLevel = nearest;
        }

        /// <summary>
        /// Live end unless a frozen position exists. A frozen end is clamped between the earliest
        /// end that still fills the window and the live end, and within half an index of live it
        /// turns back into following live.
        /// </summary>
        private float GetViewportVisualEnd(int desiredVisibleTicks)
        {
            float liveEnd = GetLiveVisualEnd(desiredVisibleTicks);
            if (followLive || frozenVisualEnd < 0.0f)
            {
                return liveEnd;
            }

            float oldestEnd = GetOldestVisualIndex() + Mathf.Max(1.0f, desiredVisibleTicks - 1.0f);
            frozenVisualEnd = Mathf.Clamp(frozenVisualEnd, oldestEnd, liveEnd);
            if (frozenVisualEnd >= liveEnd - 0.5f)
            {
                followLive = true;
                frozenVisualEnd = -1.0f;
                panTicks = 0.0f;
                return liveEnd;
            }

            return frozenVisualEnd;
        }

        /// <summary>
        /// Right edge while following live: external feeds tie it to wall-clock time, so quiet
        /// periods keep their width; simulated feeds ease it toward the newest tick.
        /// </summary>
        private float GetLiveVisualEnd(int desiredVisibleTicks)
        {
            if (simulator == null || !HasTickRenderableData())
            {
                return 0.0f;
            }

            long absoluteBaseIndex = simulator.TotalTicksGenerated - simulator.Ticks.Count;
            if (simulator.UseExternalFeed)
            {
                // External candles advance with UTC wall time, so idle periods/data outages keep the same spacing and
                // do not vanish by changing the right edge to the time of the last tick.
                return simulator.SynchronizeLiveCursor(simulator.CurrentInstrument,
                    renderClockOverrideMs > 0 ? renderClockOverrideMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }

            return UpdateSmoothVisualEndIndex(simulator.Ticks.Count - 1, desiredVisibleTicks, absoluteBaseIndex);
        }

        /// <summary>
        /// Moves the view end, clamped to available data; landing within half an index of live
        /// resumes following, otherwise the view freezes there and panTicks records the distance
        /// from live.
        /// </summary>
        private void SetViewportVisualEnd(float visualEnd)
        {
            if (simulator == null || !HasTickRenderableData())
            {
                return;
            }

            int desiredVisibleTicks = GetDesiredVisibleTicks(zoom);
            float liveEnd = GetLiveVisualEnd(desiredVisibleTicks);
            float oldestEnd = GetOldestVisualIndex() + Mathf.Max(1.0f, desiredVisibleTicks - 1.0f);
            float clampedEnd = Mathf.Clamp(visualEnd, oldestEnd, liveEnd);

            if (clampedEnd >= liveEnd - 0.5f)
            {
                followLive = true;
                frozenVisualEnd = -1.0f;
                smoothVisualInitialized = false;
                panTicks = 0.0f;
                return;
            }

            followLive = false;
            frozenVisualEnd = clampedEnd;
            smoothVisualInitialized = false;
            panTicks = liveEnd - clampedEnd;
        }

        /// <summary>
        /// Converts a horizontal drag into visual indices, a full-screen-width drag moving 2.4
        /// windows: 100 px on a 1920 px screen with 11 520 visible ticks moves 1440 indices, and
        /// dragging right shows older data.
        /// </summary>
        private void PanChartByScreenDelta(float screenDeltaX)
        {
            if (simulator == null || simulator.Ticks.Count == 0 || Mathf.Abs(screenDeltaX) < 0.001f)
            {
                return;
            }

            int desiredVisibleTicks = GetDesiredVisibleTicks(zoom);
            float liveEnd = GetLiveVisualEnd(desiredVisibleTicks);
            float currentEnd = followLive ? liveEnd : GetViewportVisualEnd(desiredVisibleTicks);
            float screenToVisualTicks = screenDeltaX / Mathf.Max(1.0f, Screen.width) * desiredVisibleTicks * 2.4f;
            SetViewportVisualEnd(currentEnd - screenToVisualTicks);
        }

        /// <summary>
        /// Lower-bound binary search over the tick buffer, relying on visual indices ascending with
        /// buffer position; returns Count when every tick lies before visualStart.
        /// </summary>
        private int FindFirstVisibleTickIndex(float visualStart, long absoluteBaseIndex)
        {
            int low = 0;
            int high = simulator.Ticks.Count;
            while (low < high)
            {
                int mid = low + ((high - low) / 2);
                float visual = GetTickVisualIndex(mid, absoluteBaseIndex);
                if (visual < visualStart)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }

            return low;
        }

        /// <summary>
        /// Upper-bound search minus one: the last tick at or before visualEnd, or -1 when there is
        /// none.
        /// </summary>
        private int FindLastVisibleTickIndex(float visualEnd, long absoluteBaseIndex)
        {
            int low = 0;
            int high = simulator.Ticks.Count;
            while (low < high)
            {
                int mid = low + ((high - low) / 2);
                float visual = GetTickVisualIndex(mid, absoluteBaseIndex);
                if (visual <= visualEnd)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }

            return low - 1;
        }

        /// <summary>
        /// Pads the window by three seconds or 8 % of the span, whichever is larger, so trades just
        /// off screen are included: a span of 11 519 at 48/s pads by 921.5. An empty result is
        /// start 0, end -1.
        /// </summary>
        private void FindExternalVisibleTickRange(float visualStart, float visualEnd, float visualSpan, out int start, out int end)
        {
            start = 0;
            end = -1;
            if (simulator == null || simulator.ActiveRenderTradeCount == 0)
            {
                return;
            }

            float visualPadding = Mathf.Max(VisualTicksPerSecond * 3.0f, visualSpan * 0.08f);
            float paddedStart = visualStart - visualPadding;
            float paddedEnd = visualEnd + visualPadding;
            start = simulator.FindFirstActiveRenderTradeIndexAtOrAfter(paddedStart);
            end = simulator.FindLastActiveRenderTradeIndexAtOrBefore(paddedEnd);
            if (start >= simulator.ActiveRenderTradeCount || end < start)
            {
                start = 0;
                end = -1;
            }
        }

        /// <summary>
        /// Simulated ticks are spaced by their absolute generation index; external ticks carry
        /// their own visual index.
        /// </summary>
        private float GetTickVisualIndex(int index, long absoluteBaseIndex)
        {
            if (!simulator.UseExternalFeed)
            {
                return absoluteBaseIndex + index;
            }

            return simulator.Ticks[index].VisualIndex;
        }

        /// <summary>
        /// Earliest drawable visual index: the oldest retained tick in simulated mode; in external
        /// mode the minimum over live trades, aggregates and server history, or 0 when none exists.
        /// </summary>
        private float GetOldestVisualIndex()
        {
            if (simulator == null || !HasTickRenderableData())
            {
                return 0.0f;
            }

            long absoluteBaseIndex = simulator.TotalTicksGenerated - simulator.Ticks.Count;
            if (simulator.UseExternalFeed)
            {
                float oldest = float.MaxValue;
                if (simulator.ActiveRenderTradeCount > 0)
                {
                    oldest = Mathf.Min(oldest, simulator.GetActiveRenderTradeVisualIndex(0));
                }

                if (simulator.TwoSecondAggregates != null && simulator.TwoSecondAggregates.Count > 0)
                {
                    oldest = Mathf.Min(oldest, simulator.TwoSecondAggregates[0].VisualIndexStart);
                }
                if (simulator.ServerHistory?.Rows.Count > 0)
                    oldest = Mathf.Min(oldest, simulator.ServerHistory.Rows[0].VisualIndexStart);
                return oldest < float.MaxValue ? oldest : 0f;
            }

            return absoluteBaseIndex;
        }

        /// <summary>
        /// Eases the simulated right edge toward the newest tick plus its fractional progress. It
        /// jumps straight there when uninitialised, after a data reset, when the target moved more
        /// than max(16, 20 % of the window), or when not following live; otherwise it advances by
        /// the larger of one frame's worth of ticks and smoothScrollCatchup of the remaining
        /// distance, never past the target.
        /// </summary>
        private float UpdateSmoothVisualEndIndex(int endIndex, int desiredVisibleTicks, long absoluteBaseIndex)
        {
            if (simulator == null)
            {
                return endIndex;
            }

            // Following live adds the simulator's progress toward the next tick, so the edge moves
            // between ticks; a frozen view uses whole indices.
            float target = absoluteBaseIndex + endIndex + (followLive ? simulator.TickProgress01 : 0.0f);
            bool countWasReset = simulator.Ticks.Count < previousTickCount || simulator.TotalTicksGenerated < previousTotalTicksGenerated;
            bool jumpedTooFar = Mathf.Abs(target - smoothVisualEndIndex) > Mathf.Max(16.0f, desiredVisibleTicks * 0.2f);
            if (!smoothVisualInitialized || countWasReset || jumpedTooFar || !followLive)
            {
                smoothVisualEndIndex = target;
                smoothVisualInitialized = true;
            }
            else
            {
                // Example: 10 ticks/s at 60 fps gives 0.167 indices; with 5 indices left and
                // catch-up 0.18 the step is max(0.167, 0.9) = 0.9.
                float minimumAdvance = Mathf.Max(1.0f, (float)simulator.ticksPerSecond) * Time.deltaTime;
                float distance = Mathf.Abs(target - smoothVisualEndIndex);
                float step = Mathf.Max(minimumAdvance, distance * smoothScrollCatchup);
                smoothVisualEndIndex = Mathf.MoveTowards(smoothVisualEndIndex, target, step);
                if (smoothVisualEndIndex > target)
                {
                    smoothVisualEndIndex = target;
                }
            }

            previousTickCount = simulator.Ticks.Count;
            previousTotalTicksGenerated = simulator.TotalTicksGenerated;
            return smoothVisualEndIndex;
        }

        /// <summary>
        /// Replaces min and max with a band of four grid steps either side of the centre, so each
        /// of the eight horizontal grid bands equals priceGridPercent of the centre: centre 100 at
        /// 1 % gives 96 to 104.
        /// </summary>
        private void ApplyPriceScalePreset(ref float min, ref float max)
        {
            if (simulator == null || priceGridPercent <= 0.0f)
            {
                return;
            }

            EnsurePriceCenter();

            float basePrice = priceCenterInitialized ? priceCenter : ((min + max) * 0.5f);
            float presetRange = Mathf.Max(0.000001f, Mathf.Abs(basePrice) * priceGridPercent * MinPriceGridPercent) * 4.0f;
            float center = basePrice;
            min = center - presetRange;
            max = center + presetRange;
        }

        /// <summary>
        /// Resets the centre to the last price when none is set or after a data reset, symbol
        /// change or feed-mode change; otherwise a panned centre is kept. Nothing happens without a
        /// positive last price.
        /// </summary>
        private void EnsurePriceCenter()
        {
            if (simulator == null || simulator.LastPrice <= 0.0f)
            {
                return;
            }

            bool countWasReset = simulator.TotalTicksGenerated < previousPriceCenterTotalTicks;
            bool symbolChanged = priceCenterSymbol != simulator.CurrentSymbol;
            bool modeChanged = priceCenterExternalMode != simulator.UseExternalFeed;
            if (!priceCenterInitialized || countWasReset || symbolChanged || modeChanged)
            {
                priceCenter = simulator.LastPrice;
                priceCenterInitialized = true;
                priceCenterSymbol = simulator.CurrentSymbol;
                priceCenterExternalMode = simulator.UseExternalFeed;
            }

            previousPriceCenterTotalTicks = simulator.TotalTicksGenerated;
        }

        /// <summary>
        /// Moves the price centre opposite to a vertical drag so the chart content follows the
        /// cursor. Pixels become world units, then a fraction of the price-area height, then price:
        /// a drag of one full area height shifts the centre by the whole visible range.
        /// </summary>
        private void PanPriceByScreenDelta(float screenDeltaY)
        {
            if (Mathf.Abs(screenDeltaY) < 0.001f || VisibleMaxPrice <= VisibleMinPrice)
            {
                return;
            }

            Rect rect = PriceRect;
            if (rect.height <= 0.0001f)
            {
                return;
            }

            EnsurePriceCenter();
            float range = VisibleMaxPrice - VisibleMinPrice;
            // With a main camera, world units per pixel are its orthographic height (2 * size)
            // over its pixel height; without one, the price-area height over the screen height
            // stands in.
            float worldPerPixel = Camera.main != null && Camera.main.pixelHeight > 0
                ? (Camera.main.orthographicSize * 2.0f) / Camera.main.pixelHeight
                : rect.height / Mathf.Max(1, Screen.height);
            float priceDelta = screenDeltaY * worldPerPixel / rect.height * range;
            priceCenter -= priceDelta;
        }

        /// <summary>
        /// Extra top margin in GUI units that FitChartRectToViewport keeps free.
        /// </summary>
        public float TopStatusInsetGui { get; set; }

        /// <summary>
        /// Places the chart between GUI margins of 8 left, 208 right, 90 bottom and 52 plus
        /// TopStatusInsetGui top, all scaled by the UI scale, and maps those screen corners to
        /// world space. The rectangle is left unchanged when 64 pixels or less would remain in
        /// either direction.
        /// </summary>
        private void FitChartRectToViewport()
        {
            if (!autoFitToViewport || Camera.main == null || Screen.width <= 0 || Screen.height <= 0)
            {
                return;
            }

            float scale = GetGuiScale();
            float leftGui = 8.0f * scale;
            float rightGui = Screen.width - 208.0f * scale;
            float bottomGui = 90.0f * scale;
            float topGui = Screen.height - (52.0f + TopStatusInsetGui) * scale;
            if (rightGui <= leftGui + 64.0f || topGui <= bottomGui + 64.0f)
            {
                return;
            }

            Camera cam = Camera.main;
            Vector3 bottomLeft = cam.ScreenToWorldPoint(new Vector3(leftGui, bottomGui, -cam.transform.position.z));
            Vector3 topRight = cam.ScreenToWorldPoint(new Vector3(rightGui, topGui, -cam.transform.position.z));
            chartRect = Rect.MinMaxRect(bottomLeft.x, bottomLeft.y, topRight.x, topRight.y);
        }

        /// <summary>
        /// GUI coordinates have their origin at the top, so screen y is flipped. The pointer counts
        /// as over fixed UI in the top 46, right 208 and bottom 90 GUI units, or whenever the
        /// overlay's trade button blocks it.
        /// </summary>
        private static bool IsPointerOverFixedUi(Vector3 screenPosition)
        {
            float scale = GetGuiScale();
            float guiX = screenPosition.x / scale;
            float guiY = (Screen.height - screenPosition.y) / scale;
            float screenW = Screen.width / scale;
            float screenH = Screen.height / scale;
            return TerminalOverlay.SmartTradeButtonPointerBlocked
                || guiY <= 46.0f || guiX >= screenW - 208.0f || guiY >= screenH - 90.0f;
        }

        private static float GetGuiScale()
        {
            return TerminalUiScale.Current;
        }

        private const int VerticalGridDivisions = 30;

        /// <summary>
        /// Thirty-one vertical lines with every fifth drawn heavier, nine horizontal lines over the
        /// price area forming the eight bands ApplyPriceScalePreset relies on, a line at the volume
        /// edge and a border.
        /// </summary>
        private void AddGrid()
        {
            float thickness = 0.008f;
            Rect rect = PriceRect;
            float gridRight = OutputX;
            float gridWidth = Mathf.Max(0.0f, gridRight - chartRect.xMin);
            for (int i = 0; i <= VerticalGridDivisions; i++)
            {
                float x = Mathf.Lerp(chartRect.xMin, gridRight, i / 30.0f);
                bool major = i % 5 == 0;
                Color color = major ? TerminalTheme.Rgb(72, 80, 84, 0.58f) : TerminalTheme.Grid;
                float lineThickness = major ? thickness * 2.0f : thickness * 1.25f;
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(x - lineThickness * 0.5f, chartRect.yMin, lineThickness, chartRect.height), color);
            }

            for (int i = 0; i <= 8; i++)
            {
                float y = Mathf.Lerp(rect.yMin, rect.yMax, i / 8.0f);
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(chartRect.xMin, y - thickness, gridWidth, thickness * 2.0f), TerminalTheme.Grid);
            }

            Color volumeEdge = TerminalTheme.Rgb(85, 96, 100, 0.45f);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(chartRect.xMin, rect.yMin - thickness, gridWidth, thickness * 2.0f), volumeEdge);

            Color border = TerminalTheme.Rgb(85, 96, 100, 0.75f);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(chartRect.xMin, chartRect.yMin, gridWidth, thickness * 2.0f), border);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(chartRect.xMin, chartRect.yMax, gridWidth, thickness * 2.0f), border);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(chartRect.xMin, chartRect.yMin, thickness * 2.0f, chartRect.height), border);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(gridRight, chartRect.yMin, thickness * 2.0f, chartRect.height), border);
        }

        /// <summary>
        /// Draws liquidations as two nested squares, using DisplayPrice when it is set and Price
        /// otherwise. Size grows from 0.035 to 0.095 as liquidation Size goes from 0 to 50
        /// (MaxPriceGridPercent) and stays there beyond.
        /// </summary>
        private void AddLiquidations(float visualStart, float visualSpan, float min, float max)
        {
            if (simulator == null)
            {
                return;
            }

            Rect rect = PriceRect;
            float visualEnd = visualStart + visualSpan;
            LiquidationMark[] liquidations = simulator.BuildActiveLiquidationSnapshot(visualStart, visualEnd);
            if (liquidations.Length == 0)
            {
                return;
            }

            for (int i = 0; i < liquidations.Length; i++)
            {
                LiquidationMark liquidation = liquidations[i];
                if (liquidation.VisualIndex < visualStart || liquidation.VisualIndex > visualEnd)
                {
                    continue;
                }

                float price = liquidation.DisplayPrice > 0.0f ? liquidation.DisplayPrice : liquidation.Price;
                if (price < min || price > max)
                {
                    continue;
                }

                float x = chartRect.xMin + (liquidation.VisualIndex - visualStart) / visualSpan * PlotWidth;
                if (x < chartRect.xMin || x > OutputX) continue;
                float y = ClampPriceY(Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(min, max, price)));
                float size = Mathf.Lerp(0.035f, 0.095f, Mathf.Clamp01(liquidation.Size / MaxPriceGridPercent));
                Color shadow = TerminalTheme.Rgb(205, 214, 218, 0.9f);
                Color face = TerminalTheme.Rgb(238, 244, 246, 0.92f);
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(x - size * 0.62f, y - size * 0.62f, size * 1.24f, size * 1.24f), face);
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(x - size * 0.45f, y - size * 0.45f, size * 0.9f, size * 0.9f), shadow);
            }
        }

        public string DetectLabelSymbol { get; private set; }
        /// <summary>
        /// Public label lists rebuilt every frame; Rebuild and ClearMesh empty them first.
        /// </summary>
        public readonly List<DropLevelPlacement> DropLevelLabels = new List<DropLevelPlacement>(7);
        /// <summary>
        /// Kept at or below 256 entries by AddSignalDropHeight.
        /// </summary>
        private readonly Dictionary<string, DropState> dropStates = new Dictionary<string, DropState>();
        private readonly HashSet<string> loggedDetectCoverageKeys = new HashSet<string>();
        public readonly List<DetectNamePlacement> DetectNameLabels = new List<DetectNamePlacement>();

        /// <summary>
        /// Draws each valid detection as a dotted rectangle between its start and end visual
        /// indices and prices. The range is re-resolved from its times when possible, trade
        /// coverage is logged, the box is clipped horizontally to the window and skipped when both
        /// clipped prices are off-scale. Named boxes also queue a label along their upper edge.
        /// </summary>
        private void AddDetectLines(float visualStart, float visualEnd, float visualSpan, float min, float max, Rect priceRect)
        {
            if (simulator == null || simulator.DetectLines == null || simulator.DetectLines.Count == 0)
            {
                return;
            }

            Color dotted = TerminalTheme.Rgb(93, 218, 187, 0.78f);
            Color glow = TerminalTheme.Rgb(196, 255, 237, 0.88f);
            for (int i = 0; i < simulator.DetectLines.Count; i++)
            {
                DetectLineMark mark = simulator.DetectLines[i];
                if (mark.StartPrice <= 0.0f || mark.EndPrice <= 0.0f || (mark.EndVisualIndex <= 0.0f && mark.EndTimeMs <= 0L))
                {
                    continue;
                }

                float markStart = mark.StartVisualIndex;
                float markEnd = mark.EndVisualIndex;
                if (TryResolveDetectLineVisualRange(mark, out float resolvedStart, out float resolvedEnd))
                {
                    markStart = resolvedStart;
                    markEnd = resolvedEnd;
                }

                if (markEnd < visualStart || markStart > visualEnd)
                {
                    continue;
                }

                // -1 marks a mark without a usable time range, for which no coverage is logged.
                int tradeCount = mark.StartTimeMs > 0L && mark.EndTimeMs >= mark.StartTimeMs
                    ? simulator.CountRenderTradesInTimeRange(simulator.CurrentSymbol, mark.StartTimeMs, mark.EndTimeMs)
                    : -1;
                if (tradeCount == 0)
                {
                    LogDetectCoverageOnce(mark, markStart, markEnd, tradeCount, "visible_empty_coverage");
                }
                else if (tradeCount > 0)
                {
                    LogDetectCoverageOnce(mark, markStart, markEnd, tradeCount, "visible_covered");
                }

                float visibleStart = Mathf.Max(markStart, visualStart);
                float visibleEnd = Mathf.Min(markEnd, visualEnd);
                if (visibleEnd <= visibleStart)
                {
                    continue;
                }

                // Prices at the clipped ends are interpolated along the mark only for the
                // visibility test; the box itself uses the full start and end prices, clamped into
                // the price area.
                float startT = Mathf.InverseLerp(markStart, markEnd, visibleStart);
                float endT = Mathf.InverseLerp(markStart, markEnd, visibleEnd);
                float rawPriceStart = Mathf.Lerp(mark.StartPrice, mark.EndPrice, startT);
                float rawPriceEnd = Mathf.Lerp(mark.StartPrice, mark.EndPrice, endT);
                if ((rawPriceStart < min && rawPriceEnd < min) || (rawPriceStart > max && rawPriceEnd > max))
                {
                    continue;
                }

                float x1 = chartRect.xMin + (visibleStart - visualStart) / visualSpan * PlotWidth;
                float x2 = chartRect.xMin + (visibleEnd - visualStart) / visualSpan * PlotWidth;
                float y1 = ClampPriceY(Mathf.Lerp(priceRect.yMin, priceRect.yMax, Mathf.InverseLerp(min, max, mark.StartPrice)));
                float y2 = ClampPriceY(Mathf.Lerp(priceRect.yMin, priceRect.yMax, Mathf.InverseLerp(min, max, mark.EndPrice)));
                if (!string.IsNullOrWhiteSpace(mark.DetectName))
                {
                    DetectNameLabels.Add(new DetectNamePlacement(
                        mark.DetectName, new Vector2(x1, Mathf.Max(y1, y2)), new Vector2(x2, Mathf.Max(y1, y2)),
                        mark.Id, mark.EndTimeMs));
                }
                // Four edges in order: horizontal at the start price, right side, horizontal at
                // the end price, left side.
                AddDottedDetectSegment(new Vector2(x1, y1), new Vector2(x2, y1), dotted, glow);
                AddDottedDetectSegment(new Vector2(x2, y1), new Vector2(x2, y2), dotted, glow);
                AddDottedDetectSegment(new Vector2(x2, y2), new Vector2(x1, y2), dotted, glow);
                AddDottedDetectSegment(new Vector2(x1, y2), new Vector2(x1, y1), dotted, glow);
            }
        }

        /// <summary>
        /// Label position for a detection name: both ends of the box's upper edge in world space,
        /// with id and signal time identifying the box.
        /// </summary>
        public readonly struct DetectNamePlacement
        {
            public readonly string Name; public readonly Vector2 Left; public readonly Vector2 Right;
            public readonly int Id; public readonly long SignalTime;
            public DetectNamePlacement(string name, Vector2 left, Vector2 right, int id, long signalTime)
            { Name = name; Left = left; Right = right; Id = id; SignalTime = signalTime; }
        }

        /// <summary>
        /// Per-signal drop model with its refresh time; Session ties it to a chart session so a
        /// session change rebuilds it.
        /// </summary>
        private sealed class DropState
        {
            public int Id; public int Session; public long SignalTime; public float NextUpdate;
            public bool Initialized;
            public readonly SignalDropLevels Model = new SignalDropLevels();
        }

        /// <summary>
        /// Drop-level label: text such as "-1.25%" plus the world x of the level's high.
        /// </summary>
        public readonly struct DropLevelPlacement { public readonly string Text; public readonly int Id; public readonly long SignalTime; public readonly float HighX;
            public DropLevelPlacement(string text, int id, long signalTime, float highX) { Text = text; Id = id; SignalTime = signalTime; HighX = highX; }
        }

        /// <summary>
        /// Draws a segment as evenly spaced double discs, skipping those outside the price area.
        /// Spacing is max(0.105, length / 320) and the count is clamped to 2..320, so a segment of
        /// length 1 gets 10 dots.
        /// </summary>
        private void AddDottedDetectSegment(Vector2 a, Vector2 b, Color color, Color core)
        {
            Vector2 axis = b - a;
            float length = axis.magnitude;
            if (length <= 0.001f)
            {
                return;
            }

            float dotSpacing = Mathf.Max(0.105f, length / 320.0f);
            int dotCount = Mathf.Clamp(Mathf.FloorToInt(length / dotSpacing) + 1, 2, 320);
            float radius = 0.014f;
            for (int i = 0; i < dotCount; i++)
            {
                float t = dotCount <= 1 ? 0.0f : i / (dotCount - 1.0f);
                Vector2 p = Vector2.Lerp(a, b, t);
                if (p.x < chartRect.xMin || p.x > OutputX || p.y < PriceRect.yMin || p.y > PriceRect.yMax)
                {
                    continue;
                }

                MeshUtil.AddDisc(vertices, indices, colors, p, radius, color, color, 8);
                MeshUtil.AddDisc(vertices, indices, colors, p, radius * 0.42f, core, core, 6);
            }
        }

        /// <summary>
        /// Widens min and max to both prices of every valid detection overlapping the window, so
        /// its box fits the automatic range.
        /// </summary>
        private void IncludeVisibleDetectLinesInPriceRange(float visualStart, float visualEnd, ref float min, ref float max)
        {
            if (simulator == null || simulator.DetectLines == null || simulator.DetectLines.Count == 0)
            {
                return;
            }

            for (int i = 0; i < simulator.DetectLines.Count; i++)
            {
                DetectLineMark mark = simulator.DetectLines[i];
                if (mark.StartPrice <= 0.0f || mark.EndPrice <= 0.0f || (mark.EndVisualIndex <= 0.0f && mark.EndTimeMs <= 0L))
                {
                    continue;
                }

                float markStart = mark.StartVisualIndex;
                float markEnd = mark.EndVisualIndex;
                if (TryResolveDetectLineVisualRange(mark, out float resolvedStart, out float resolvedEnd))
                {
                    markStart = resolvedStart;
                    markEnd = resolvedEnd;
                }

                if (markEnd < visualStart || markStart > visualEnd)
                {
                    continue;
                }

                min = Mathf.Min(min, Mathf.Min(mark.StartPrice, mark.EndPrice));
                max = Mathf.Max(max, Mathf.Max(mark.StartPrice, mark.EndPrice));
            }
        }

        /// <summary>
        /// Maps a mark's start and end times to current visual indices; on any failure, including
        /// missing or reversed times, it returns false with the stored indices.
        /// </summary>
        private bool TryResolveDetectLineVisualRange(DetectLineMark mark, out float startVisual, out float endVisual)
        {
            startVisual = mark.StartVisualIndex;
            endVisual = mark.EndVisualIndex;
            if (simulator == null || mark.StartTimeMs <= 0L || mark.EndTimeMs <= mark.StartTimeMs)
            {
                return false;
            }

            if (!simulator.TryGetVisualIndexForSymbolTime(simulator.CurrentInstrument, mark.StartTimeMs, out startVisual)
                || !simulator.TryGetVisualIndexForSymbolTime(simulator.CurrentInstrument, mark.EndTimeMs, out endVisual))
            {
                startVisual = mark.StartVisualIndex;
                endVisual = mark.EndVisualIndex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Price of the tick nearest visualIndex within plus or minus visualWindow, or 0 when none.
        /// </summary>
        private float FindNearestTickPrice(float visualIndex, float visualWindow)
        {
            if (simulator == null || simulator.Ticks == null || simulator.Ticks.Count == 0)
            {
                return 0.0f;
            }

            long absoluteBaseIndex = simulator.TotalTicksGenerated - simulator.Ticks.Count;
            float bestDistance = float.PositiveInfinity;
            float bestPrice = 0.0f;
            for (int i = simulator.Ticks.Count - 1; i >= 0; i--)
            {
                MarketTick tick = simulator.Ticks[i];
                float tickVisual = GetTickVisualIndex(i, absoluteBaseIndex);
                float distance = Mathf.Abs(tickVisual - visualIndex);
                // Scanning runs newest to oldest, so once a tick lies left of the window every
                // older one does too and the loop stops.
                if (distance > visualWindow && tickVisual < visualIndex - visualWindow)
                {
                    break;
                }

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestPrice = tick.Price;
                }
            }

            return bestDistance <= visualWindow ? bestPrice : 0.0f;
        }

        /// <summary>
        /// Appends a last-price sample at each even two-second mark of unscaled time; a data reset
        /// or a symbol, mode or external-epoch change clears the history first. At 5.3 s the next
        /// sample is due at 6 s.
        /// </summary>
        private void SampleLastPriceOncePerTwoSeconds()
        {
            if (simulator == null || simulator.LastPrice <= 0.0f)
            {
                return;
            }

            bool countWasReset = simulator.TotalTicksGenerated < lastPriceSampleTotalTicks;
            bool symbolChanged = lastPriceSampleSymbol != simulator.CurrentSymbol;
            bool modeChanged = lastPriceSampleExternalMode != simulator.UseExternalFeed;
            bool externalDataChanged = lastPriceSampleExternalEpoch != simulator.ExternalDataEpoch;
            if (countWasReset || symbolChanged || modeChanged || externalDataChanged)
            {
                lastPriceSamples.Clear();
                nextLastPriceSampleTime = 0.0f;
                lastPriceSampleSymbol = simulator.CurrentSymbol;
                lastPriceSampleExternalMode = simulator.UseExternalFeed;
                lastPriceSampleExternalEpoch = simulator.ExternalDataEpoch;
            }

            lastPriceSampleTotalTicks = simulator.TotalTicksGenerated;
            if (Time.unscaledTime < nextLastPriceSampleTime)
            {
                return;
            }

            float sampleVisualIndex = simulator.UseExternalFeed
                ? simulator.ExternalVisualCursor
                : simulator.TotalTicksGenerated + simulator.TickProgress01;
            lastPriceSamples.Add(new LastPriceSample(sampleVisualIndex, simulator.LastPrice));
            // Oldest samples are removed in one block so at most MaxLastPriceSamples remain.
            if (lastPriceSamples.Count > MaxLastPriceSamples)
            {
                lastPriceSamples.RemoveRange(0, lastPriceSamples.Count - MaxLastPriceSamples);
            }

            nextLastPriceSampleTime = (Mathf.Floor(Time.unscaledTime / 2.0f) * 2.0f) + 2.0f;
        }

        /// <summary>
        /// Draws the last-price line as one notch per two-second bucket with segments between
        /// neighbouring buckets. Aggregate views use aggregate closes; exact views use the last
        /// trade of each bucket and fall back to aggregates when no trade is visible. At 48/s a
        /// bucket is 96 indices.
        /// </summary>
        private void AddLastPriceLine(MarketTickRenderSnapshot snapshot, float visualStart, float visualSpan, float min, float max, bool preferAggregates)
        {
            if (simulator == null)
            {
                return;
            }

            Rect rect = PriceRect;
            float visualEnd = visualStart + visualSpan;
            float sampleStep = Mathf.Max(1.0f, VisualTicksPerSecond * 2.0f);
            Color lineColor = TerminalTheme.Rgb(238, 242, 244, 0.58f);
            Color notchColor = TerminalTheme.Rgb(246, 248, 249, 0.72f);
            Vector2 previous = Vector2.zero;
            bool hasPrevious = false;
            int previousBucket = int.MinValue;
            bool drewVisiblePoint = false;

            // Wide views use bucket-close candles, so their price line follows each completed candle close.
            // Compressed tick windows keep the bounded tick-close line.
            if (preferAggregates)
            {
                AddLastPriceLineFromAggregates(visualStart, visualEnd, visualSpan, min, max, sampleStep, rect,
                    lineColor, notchColor, ref previous, ref hasPrevious, ref previousBucket);
                return;
            }

            if (snapshot.Count > 0)
            {
                int currentBucket = int.MinValue;
                float currentVisual = 0.0f;
                float currentPrice = 0.0f;
                for (int i = 0; i < snapshot.Count; i++)
                {
                    MarketTick tick = snapshot[i];
                    float tickVisualIndex = snapshot.GetVisualIndex(i, simulator.UseExternalFeed);
                    if (tickVisualIndex < visualStart || tickVisualIndex > visualEnd)
                    {
                        continue;
                    }

                    // Buckets are global (index / step), not relative to the window, so they stay
                    // put as the view scrolls.
                    int bucket = Mathf.FloorToInt(tickVisualIndex / sampleStep);
                    if (currentBucket != int.MinValue && bucket != currentBucket)
                    {
                        // When the bucket changes, the previous bucket's last trade is emitted as
                        // its close.
                        AddLastPricePoint(currentVisual, currentPrice, currentBucket, sampleStep, visualStart,
                            visualSpan, min, max, rect, lineColor, notchColor, ref previous, ref hasPrevious, ref previousBucket);
                        drewVisiblePoint = true;
                    }

                    currentBucket = bucket;
                    currentVisual = tickVisualIndex;
                    currentPrice = tick.Price;
                }
                if (currentBucket != int.MinValue)
                {
                    AddLastPricePoint(currentVisual, currentPrice, currentBucket, sampleStep, visualStart,
                        visualSpan, min, max, rect, lineColor, notchColor, ref previous, ref hasPrevious, ref previousBucket);
                    drewVisiblePoint = true;
                }
            }

            if (!drewVisiblePoint)
            {
                AddLastPriceLineFromAggregates(visualStart, visualEnd, visualSpan, min, max, sampleStep, rect,
                    lineColor, notchColor, ref previous, ref hasPrevious, ref previousBucket);
            }
        }

        /// <summary>
        /// Emits one point per aggregate close at its end index, clamped to the window end; the
        /// previous-point state is shared with the caller through the refs.
        /// </summary>
        private void AddLastPriceLineFromAggregates(float visualStart, float visualEnd, float visualSpan,
            float min, float max, float sampleStep, Rect priceRect, Color lineColor, Color notchColor,
            ref Vector2 previous, ref bool hasPrevious, ref int previousBucket)
        {
            if (simulator.TwoSecondAggregates == null || simulator.TwoSecondAggregates.Count == 0)
            {
                return;
            }

            for (int i = 0; i < simulator.TwoSecondAggregates.Count; i++)
            {
                MarketAggregate aggregate = simulator.TwoSecondAggregates[i];
                float sampleVisual = Mathf.Clamp(aggregate.VisualIndexEnd, aggregate.VisualIndexStart, visualEnd);
                if (sampleVisual < visualStart || sampleVisual > visualEnd)
                {
                    continue;
                }

                int bucket = Mathf.FloorToInt(sampleVisual / sampleStep);
                AddLastPricePoint(sampleVisual, aggregate.Close, bucket, sampleStep, visualStart, visualSpan, min, max,
                    priceRect, lineColor, notchColor, ref previous, ref hasPrevious, ref previousBucket);
            }
        }

        /// <summary>
        /// Adds a notch for a price point and a segment back to the previous point when both are in
        /// consecutive buckets and at most 28 % of the plot width apart, which leaves breaks across
        /// gaps. A point outside the price band or the plot breaks the line.
        /// </summary>
        private void AddLastPricePoint(float visualIndex, float price, int bucket, float sampleStep, float visualStart,
            float visualSpan, float min, float max, Rect priceRect, Color lineColor, Color notchColor,
            ref Vector2 previous, ref bool hasPrevious, ref int previousBucket)
        {
            if (price < min || price > max)
            {
                hasPrevious = false;
                previousBucket = int.MinValue;
                return;
            }

            float x = chartRect.xMin + (visualIndex - visualStart) / visualSpan * PlotWidth;
            if (x < chartRect.xMin || x > OutputX) { hasPrevious = false; previousBucket = int.MinValue; return; }
            float y = ClampPriceY(Mathf.Lerp(priceRect.yMin, priceRect.yMax, Mathf.InverseLerp(min, max, price)));
            Vector2 point = new Vector2(x, y);
            if (hasPrevious && bucket - previousBucket == 1 && Mathf.Abs(point.x - previous.x) <= PlotWidth * 0.28f)
            {
                AddLineSegment(previous, point, 0.004f, lineColor);
            }

            AddLineSegment(new Vector2(x, y - 0.018f), new Vector2(x, y + 0.018f), 0.004f, notchColor);
            previous = point;
            hasPrevious = true;
            previousBucket = bucket;
        }

        /// <summary>
        /// Builds a quad of the given width around segment ab by offsetting both ends along the
        /// unit normal; near-zero segments are skipped. The three lists grow in step, four vertices
        /// and six indices per segment.
        /// </summary>
        private void AddLineSegment(Vector2 a, Vector2 b, float width, Color color)
        {
            Vector2 axis = b - a;
            if (axis.sqrMagnitude <= 0.000001f)
            {
                return;
            }

            Vector2 normal = new Vector2(-axis.y, axis.x).normalized * (width * 0.5f);
            int start = vertices.Count;
            vertices.Add(a - normal);
            vertices.Add(a + normal);
            vertices.Add(b + normal);
            vertices.Add(b - normal);
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
            indices.Add(start);
            indices.Add(start + 2);
            indices.Add(start + 3);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
        }

        /// <summary>
        /// One last-price sample as visual index and price.
        /// </summary>
        private readonly struct LastPriceSample
        {
            public readonly float VisualIndex;
            public readonly float Price;

            public LastPriceSample(float visualIndex, float price)
            {
                VisualIndex = visualIndex;
                Price = price;
            }
        }

        /// <summary>
        /// Visual range and text for one gap label from the latest scan.
        /// </summary>
        public readonly struct VisibleGapLabel
        {
            public readonly float VisualStart;
            public readonly float VisualEnd;
            public readonly string Reason;

            public VisibleGapLabel(float visualStart, float visualEnd, string reason)
            {
                VisualStart = visualStart;
                VisualEnd = visualEnd;
                Reason = reason;
            }
        }

        /// <summary>
        /// Everything a tab needs to restore its view; FollowLive starts true and FrozenVisualEnd
        /// at -1, so a new state opens on the live edge.
        /// </summary>
        private sealed class ChartViewState
        {
            public bool FollowLive = true;
            public float Zoom;
            public int TimeZoomLevel;
            public bool SmoothTimeZoomEnabled;
            public float SmoothTimeWindowMinutes;
            public float PriceGridPercent;
            public float PanTicks;
            public float FrozenVisualEnd = -1.0f;
            public float SmoothVisualEndIndex;
            public int PreviousTickCount;
            public long PreviousTotalTicksGenerated;
            public bool SmoothVisualInitialized;
            public float PriceCenter;
            public bool PriceCenterInitialized;
            public long PreviousPriceCenterTotalTicks;
            public string PriceCenterSymbol = string.Empty;
            public bool PriceCenterExternalMode;
            public float NextLastPriceSampleTime;
            public string LastPriceSampleSymbol = string.Empty;
            public bool LastPriceSampleExternalMode;
            public int LastPriceSampleExternalEpoch;
            public long LastPriceSampleTotalTicks;
            public List<LastPriceSample> LastPriceSamples = new List<LastPriceSample>(4096);
        }
    }
}
