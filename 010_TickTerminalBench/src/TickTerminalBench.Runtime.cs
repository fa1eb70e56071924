/*
 * Drives a live market feed as a Unity component whose Update runs one budgeted pass per frame. It
 * drains the go-cache transport first. Non-legacy charts then take a short path that applies only
 * live trades and the order book. Every other chart gets the full pipeline: restarts, prefetch and
 * repair queues, subscription reconciliation, a scheduler-planned apply across six trade queues,
 * then order book, liquidations and warmup snapshots. Restarts, active-subscription switches and
 * warmup connects each run one at a time, with a flag for the work in progress and a stored
 * request replayed when it ends. Each socket session gets a generation number, and order book
 * updates stamped with an older one are dropped.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
{
    /// <summary>
    /// Linear-contract stream used by the trade warmup socket; subscriptions for the active chart
    /// and warmup symbols share this one connection.
    /// </summary>
    // LYNX_BYBIT_WS_URL (the private stream's setting, read by 007) points the public streams at its origin.
    private static string StreamOrigin => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LYNX_BYBIT_WS_URL")) ? "wss://stream.bybit.com" : new Uri(Environment.GetEnvironmentVariable("LYNX_BYBIT_WS_URL")).GetLeftPart(UriPartial.Authority);
    private static string Endpoint => StreamOrigin + "/v5/public/linear";
    private static string SpotEndpoint => StreamOrigin + "/v5/public/spot";
    private const string RestBaseUrl = "https://api.bybit.com";
    private const int RecentTradeLimit = 1000;
    private const int MaxSeenTradeKeys = 20000;
    private const int CanonicalShadowProjectionMaxTrades = 512;
    private const int MaxSeenCandleKeys = 30000;
    private const int BackfillDays = 2;
    private const int TickCacheHours = 6;
    private const int CoreChartHistoryMinutes = 60;
    private const int InitialChartSnapshotMinutes = 15;
    private const int FastOpenSnapshotSeconds = 60;
    private const int KlineLimit = 1000;
    private const long MinuteMs = 60000;
    private const long FreshCandleCacheMs = 90000;
    private const int CacheServiceFastOpenTimeoutMs = 1200;
    private const int CacheServiceSnapshotTimeoutMs = 1200;
    private const int CacheServiceRepairTimeoutMs = 3500;
    private const int GoCacheV2OrderBookTimeoutMs = 700;
    private const float GoCacheV2OrderBookPollIntervalSeconds = 0.35f;
    private const long GoCacheV2OrderBookMaxAgeMs = 2500;
    private const int GoCacheV2LiquidationTimeoutMs = 700;
    private const float GoCacheV2LiquidationPollIntervalSeconds = 0.5f;
    private const int GoCacheV2LiquidationMaxEventsPerPoll = 256;
    private const int LowLatencyOpenMaxCacheWaitMs = 1000;
    private const int LowLatencyOpenMinAttemptMs = 100;
    private const int CacheServiceUrgentRepairTimeoutMs = 900;
    private const int ProgressiveHistoryWindowTimeoutMs = 1800;
    private const int ProgressiveHistoryWindowMaxTrades = 12000;
    private const float ProgressiveHistoryRebuildMinIntervalSeconds = 0.04f;
    private const int HotSnapshotPrefetchTimeoutMs = 1200;
    /// <summary>
    /// Applied twice on a warmup connect: as the linked token's CancelAfter and as the hard timeout
    /// passed to the connect helper. The linked token also covers the subscription sends that
    /// follow.
    /// </summary>
    private const int WebSocketConnectTimeoutMs = 3500;
    private const int HotSnapshotPrefetchSeconds = 60;
    private const int HotSnapshotPrefetchMaxEntries = 128;
    private const int HotSnapshotMaxTrades = 8000;
    private const int HotSnapshotPrefetchMaxInFlight = 6;
    /// <summary>
    /// Prefetch concurrency drops from 6 to 1 while active history loads, leaving bandwidth for the
    /// visible chart.
    /// </summary>
    private const int HotSnapshotPrefetchMaxInFlightDuringActiveHistory = 1;
    private const int HotSnapshotPrefetchMaxStartsPerFrame = 3;
    /// <summary>
    /// Start rate likewise falls from 3 to 1 per frame during active history.
    /// </summary>
    private const int HotSnapshotPrefetchMaxStartsPerFrameDuringActiveHistory = 1;
    private const int HotSnapshotPrefetchMaxQueued = 96;
    private const long HotSnapshotPrefetchStartSpacingMs = 80;
    private const long HotSnapshotPrefetchRetryCooldownMs = 2500;
    private const long HotSnapshotPrefetchTtlMs = 5000;
    private const float InactiveChartHotSyncIntervalSeconds = 1f;
    private const int InactiveChartHotSyncSeconds = 20;
    private const int InactiveChartHotSyncMaxTrades = 1200;
    private const int InactiveChartHotSyncMaxInFlight = 1;
    private const int MaxRepairTradesAppliedPerRequest = 96;
    private const int TickRepairMaxQueued = 128;
    private const int TickRepairActivePriority = 1000;
    private const int TickRepairDetectSetupPriority = 1400;
    private const int TickRepairPreviousTabPriority = 700;
    private const int TickRepairInactivePriority = 420;
    private const int MaxDetectSetupTradesAppliedPerRequest = 8000;
    private const float TickRepairBackgroundScanIntervalSeconds = 2f;
    private const int TickRepairBackgroundScanSymbolsPerPass = 1;
    private const float TickRepairBackgroundWindowMinutes = 15f;
    private const float TickRepairBackgroundMinGapSeconds = 2f;
    private const long PrioritySignalSeedTtlMs = 300000;
    private const int PrioritySignalSeedMaxEntries = 128;
    private const float MaxQuoteTickTradeDivergencePercent = 0.6f;
    private const float MaxQuoteTickTradeAgeSeconds = 2.5f;
        private const int LiveTradeQueueHighWatermark = 8000;
    private const int FastOpenDirectApplyMaxTrades = 192;
    private const int DirectSeedYieldInterval = 128;
        private const int MaxRepairPostApplyVerificationsPerFrame = 1;
        /// <summary>
        /// Used as the setup (first-paint) cap in BuildTradeApplyPlanFromRuntimeQueues; unlike the
        /// live and history caps it is fixed rather than an instance field.
        /// </summary>
        private const int MaxDetectSetupFirstPaintTradesPerFrame = 512;
        private const int MinDetectSetupFirstPaintTradesPerFrame = 96;
        private const float MaxDetectSetupFirstPaintWorkMsPerFrame = 1f;
    private const long DetectSetupTransactionDeadlineMs = 5000;
    private const long DetectSetupFallbackTransactionDeadlineMs = 5000;
    private const string DefaultMarketCacheServiceUrl = "http://203.0.113.10:4181";
    private const float MinQuoteTickVisualSpacing = 0.04f;

    public MarketSimulator simulator;
    public MarketDataCache dataCache;
    public bool enableQuoteTickCapture = false;
    private CanonicalMarketStoreShadowObserver canonicalContractShadow;
    private float nextCanonicalShadowLogTime;
    private long canonicalContractReceiveTimeMs;
    private long legacyRejectedCanonicalNew;
    private long legacyAcceptedCanonicalDuplicate;
    /// <summary>
    /// Falls back to liveCanvasTicksPerSecond when no simulator is assigned.
    /// </summary>
    private float CanonicalVisualSpeed =>
        simulator != null ? simulator.ExternalVisualTicksPerSecond : liveCanvasTicksPerSecond;
    /// <summary>
    /// Incremented in OnDisable alongside clearing warmupSnapshots, so each disable starts a new
    /// value.
    /// </summary>
    private int warmupLifecycle;
    private System.Net.WebSockets.ClientWebSocket socket;
    private System.Net.WebSockets.ClientWebSocket spotSocket;
    private GoCacheV2Client goCacheV2Client;
    private float nextGoTransportLogTime;
    private System.Threading.CancellationTokenSource cts;
    private System.Threading.CancellationTokenSource spotCts;
    private System.Threading.CancellationTokenSource goCacheV2Cts;
    private bool goCacheV2Connecting;
    private bool goCacheV2OrderBookInFlight;
    private bool goCacheV2LiquidationInFlight;
    private float nextGoCacheV2OrderBookPollTime;
    private float nextGoCacheV2LiquidationPollTime;
    private long lastGoCacheV2OrderBookApplyMs;
    private ulong lastGoCacheV2LiquidationSeq;
    /// <summary>
    /// True while SwitchActiveMarketSubscriptionAsync runs; new requests only record a symbol,
    /// which the running switch replays in its finally block.
    /// </summary>
    private bool activeMarketSubscriptionSwitchInFlight;
    private float visualCursor;
    private long historyStartMs;
    private long visualAnchorMs;
    private float visualAnchorCursor;
    /// <summary>
    /// Set for the whole of RestartAsync; calls arriving meanwhile set restartRequested instead,
    /// and Update replays them after reconnectAtTime.
    /// </summary>
    private bool restartInFlight;
    private bool restartRequested;
    /// <summary>
    /// Accumulates whether any coalesced restart asked for history seeding; consumed and reset by
    /// Update before it starts the restart.
    /// </summary>
    private bool restartRequestedSeedHistory;
    /// <summary>
    /// Earliest unscaled time Update may run a pending restart; failed warmup connects push it 1.5
    /// s ahead.
    /// </summary>
    private float reconnectAtTime;
    private int receivedTradesThisSecond;
    private int renderedTradesThisSecond;
    private bool spotConnecting;
    private bool spotRestartRequested;
    private float statsSecondTimer;
    private int consumerBackpressureDropped;
    private int consumerBackpressureHeld;
    private int consumerBackpressureNoConsumer;
    private int consumerBackpressureStale;
    private int consumerBackpressureOverload;
    /// <summary>
    /// Incremented (unchecked, so it may wrap) for each new socket session; activeFeedGeneration
    /// holds the current session's value, and bookDirty entries are compared against it.
    /// </summary>
    private int feedGeneration;
    private int activeFeedGeneration;
    private bool visibleRangeBackfillInFlight;
    private float nextVisibleRangeBackfillTime;
    private bool activeTickRepairInFlight;
    private bool backgroundTickRepairInFlight;
    private TickRepairRequest activeTickRepairRequest;
    private TickRepairRequest backgroundTickRepairRequest;
    private float nextVisibleRangeTickRepairTime;
    private float lastQuoteMidPrice;
    private float lastQuoteVisualIndex;
    private float lastLiveTradePrice;
    private float lastLiveTradeVisualIndex;
    private float lastLiveTradeRealtime;
    private int hotSnapshotHits;
    private int hotSnapshotMisses;
    private int hotSnapshotCompleted;
    private int hotSnapshotFailed;
    private long hotSnapshotLatencyTotalMs;
    private long hotSnapshotLastLatencyMs;
    private long hotSnapshotNextStartMs;
    private int pendingOpenProfileId;
    private bool pendingLowLatencyOpen;
    private int activeOpenProfileId;
    private float openPipelineStartTime;
    private bool initialHistorySeedInFlight;
    private int progressiveHistoryGeneration;
    private int progressiveHistoryChartSessionId;
    private bool progressiveHistoryInFlight;
    private bool progressiveHistoryRebuildPending;
    private float progressiveHistoryNextRebuildTime;
    private int progressiveHistoryAppliedSinceRebuild;
    private int inactiveHotSyncActiveRequests;
    private float nextTickRepairBackgroundScanTime;
    private int tickRepairBackgroundScanCursor;
    internal Func<Task> RepairYieldOverride;

    /// <summary>
    /// True if either transport is up: the direct exchange socket or the go-cache client.
    /// </summary>
    public bool IsConnected => IsDirectSocketConnected || IsGoCacheV2Connected;
    public bool IsDirectSocketConnected => socket != null && socket.State == System.Net.WebSockets.WebSocketState.Open;
    public bool IsGoCacheV2Connected => goCacheV2Client != null && goCacheV2Client.IsConnected;
    public bool IsConnecting { get; private set; }
    public bool OpenPipelineInFlight { get; private set; }
    public float OpenPipelineAgeSeconds => OpenPipelineInFlight
        ? Mathf.Max(0f, Time.unscaledTime - openPipelineStartTime)
        : 0f;
    public int TradesReceivedPerSecond { get; private set; }
    public int TradesRenderedPerSecond { get; private set; }
    public int PendingTradeCount => trades.Count;
    /// <summary>
    /// Sums the progressive history, priority setup and repair queues; live, inactive and spot
    /// queues are not counted.
    /// </summary>
    public int PendingHistoryTradeCount => progressiveHistoryTrades.Count + prioritySetupTrades.Count + repairTrades.Count;
    public int PendingProgressiveHistoryTradeCount => progressiveHistoryTrades.Count;
    public int PendingRepairTradeCount => prioritySetupTrades.Count + repairTrades.Count;
    public bool ActiveTickRepairInFlight => activeTickRepairInFlight;
    public bool BackgroundTickRepairInFlight => backgroundTickRepairInFlight;
    public int LastRepairTradesAppliedPerFrame { get; private set; }
    public float LastRepairApplyLatencyMs { get; private set; }
    public float LastRepairApplyMs { get; private set; }
    public int CachedTradeCount { get; private set; }
    public int RestoredTradeCount { get; private set; }
    public bool EnableSpotTradeMarkers { get; private set; }
    public bool LastGapCoverageVerified { get; private set; }
    public bool LastGapCoverageBlocking { get; private set; }
    public bool HasLastGapLifecycle { get; private set; }
    public MarketGapLifecycle LastGapLifecycle { get; private set; }
    public float LastGapLifecycleAgeSeconds => HasLastGapLifecycle
        ? Mathf.Max(0f, Time.unscaledTime - LastGapLifecycleTime)
        : 999f;
    public string SubscribedSymbol => subscribedSymbol;
    public int TradeSubscriptionCount => tradeSubscribedSymbols.Count;
    public bool ActiveMarketSubscriptionSwitchInFlight => activeMarketSubscriptionSwitchInFlight;
    public MarketFeedOwner GetMarketFeedOwnerSnapshot()
    {
        return MarketFeedOwner.FromRuntimeSnapshot(IsConnected, activeFeedGeneration, subscribedSymbol, tradeSubscribedSymbols);
    }
    /// <summary>
    /// Static pass-through to TradeApplyScheduler.Plan that reads no instance state, so it can be
    /// called with any counts and caps.
    /// </summary>
    internal static TradeApplyScheduler.PlanResult BuildTradeApplyPlan(
        int setupPending,
        int livePending,
        int repairPending,
        int activeHistoryPending,
        int inactivePending,
        int spotPending,
        int maxSetupPerFrame,
        int maxLivePerFrame,
        int maxHistoryPerFrame,
        int maxTotalPerFrame)
    {
        return TradeApplyScheduler.Plan(
            setupPending, livePending, repairPending, activeHistoryPending, inactivePending, spotPending,
            maxSetupPerFrame, maxLivePerFrame, maxHistoryPerFrame, maxTotalPerFrame);
    }
    /// <summary>
    /// Maps runtime queues to plan inputs: setup from prioritySetupTrades, live from trades, repair
    /// from repairTrades, active history from progressiveHistoryTrades, inactive from
    /// inactiveHotTrades, spot from spotTrades.
    /// </summary>
    internal TradeApplyScheduler.PlanResult BuildTradeApplyPlanFromRuntimeQueues()
    {
        return BuildTradeApplyPlan(
            prioritySetupTrades.Count,
            trades.Count,
            repairTrades.Count,
            progressiveHistoryTrades.Count,
            inactiveHotTrades.Count,
            spotTrades.Count,
            MaxDetectSetupFirstPaintTradesPerFrame,
            maxTradesAppliedPerFrame,
            maxHistoryTradesAppliedPerFrame,
            maxTotalTradesAppliedPerFrame);
    }
    public GoCacheV2Client GoTransport => goCacheV2Client;

    public bool BenchmarkLegacyReceive { get; set; }

    /// <summary>
    /// Skips the canonical primer entirely during a training session; otherwise primes once and
    /// logs its counts with invariant formatting so the telemetry text is culture-independent.
    /// </summary>
    private void Awake()
    {
        if (TrainingSession.Enabled)
        {
            return;
        }

        CanonicalBootstrapPrimerResult primer = CanonicalBootstrapRuntimePrimer.Prime();
        ChartTelemetry.Log(
            "canonical_bootstrap_primer",
            string.Empty,
            "ready=" + primer.IsReady.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " accepted=" + primer.Accepted.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " merged=" + primer.Merged.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " rejected=" + primer.Rejected.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " durationMs=" + primer.DurationMs.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
    }

    private void Update()
    {
        // Runs before every early return, so the go-cache client is pumped each frame even with no
        // simulator or a paused chart.
        goCacheV2Client?.Pump(2048, 2d);
        // Non-legacy charts bypass the scheduler, restarts, repair, history and prefetch. They get
        // live trades at maxTradesAppliedPerFrame plus the order book, and skip quote-tick
        // capture.
        if (simulator != null && !simulator.IsLegacyBybitChart)
        {
            tradeApplyWorkStopwatch.Restart();
            int appliedPumpTrades = 0;
            ApplyTradesSmoothly(maxTradesAppliedPerFrame, Time.realtimeSinceStartup, ref appliedPumpTrades);
            // At most one bookDirty entry is dequeued per frame. An entry whose generation differs
            // from activeFeedGeneration is consumed and discarded, so a book update from a
            // torn-down session never reaches the chart.
            if (bookDirty.TryDequeue(out int dirtyKind) && dirtyKind == activeFeedGeneration)
            {
                // Both sides are copied under bookLock so the simulator receives bids and asks
                // from the same moment.
                lock (bookLock)
                {
                    CopyBookSide(bids, bidLevels, 36);
                    CopyBookSide(asks, askLevels, 36);
                }

                simulator.ApplyExternalOrderBookForSymbol(subscribedSymbol, bidLevels, askLevels);
            }
            return;
        }

        // The refresh needs an open, uncancelled session and no history load already running. The
        // next time is set before the call, so a call that returns without starting a load still
        // waits 60 s before trying again.
        if (Time.unscaledTime >= nextServerHistoryRefresh &&
            simulator != null &&
            simulator.HasActiveSymbol &&
            !simulator.IsTradeReplay &&
            IsConnected &&
            !progressiveHistoryInFlight &&
            cts != null &&
            !cts.IsCancellationRequested)
        {
            nextServerHistoryRefresh = Time.unscaledTime + 60f;
            EnsureProgressiveHistoryLoadForCurrentChart(0);
        }

        // Throttled to once per second. exchangeAgeMs is -1 until an exchange timestamp arrives;
        // otherwise, for example, now 1,000,500 minus latest 1,000,200 logs 300.
        if (goCacheV2Client != null && Time.unscaledTime >= nextGoTransportLogTime)
        {
            nextGoTransportLogTime = Time.unscaledTime + 1f;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ChartTelemetry.Log("gocache_v2_transport",
                subscribedSymbol,
                "received=" + goCacheV2Client.ReceivedTrades +
                " ingressPending=" + goCacheV2Client.PendingTrades +
                " applyPending=" + trades.Count +
                " latestExchangeMs=" + goCacheV2Client.LatestExchangeMs +
                " serverReceiveMs=" + goCacheV2Client.LatestServerReceiveMs +
                " unityReceiveMs=" + goCacheV2Client.LatestReceiveMs +
                " exchangeAgeMs=" + (goCacheV2Client.LatestExchangeMs > 0 ? nowMs - goCacheV2Client.LatestExchangeMs : -1));
        }

        // Everything past here depends on the simulator.
        if (simulator == null)
        {
            return;
        }

        // A queued restart waits until no restart or connect is running and reconnectAtTime has
        // passed. The seed flag is read and cleared before the call, so requests made during this
        // restart start a fresh accumulation. The return skips the rest of the frame.
        if (restartRequested && !restartInFlight && !IsConnecting && Time.unscaledTime >= reconnectAtTime)
        {
            bool seedHistoryOnRestart = restartRequestedSeedHistory;
            restartRequestedSeedHistory = false;
            RestartAsync(seedHistoryOnRestart);
            return;
        }

        // These pumps run before the active-symbol check, so prefetching and background repair
        // continue while no chart is open.
        PumpHotSnapshotPrefetchQueue();
        ScanBackgroundTickRepairCandidates();
        PumpTickRepairQueue();

        // With no active chart, tick progress is zeroed and backpressure counts queued trades as
        // having no consumer. Warmup snapshots still advance.
        if (!simulator.HasActiveSymbol)
        {
            simulator.SetExternalTickProgress(0f);
            ApplyConsumerBackpressureWhenNoConsumer();
            LogConsumerBackpressureIfNeeded(force: false);
            PumpWarmupSnapshots();
            return;
        }

        // Re-subscribe the active chart when the simulator's active symbol changes.
        if (useGoCacheV2Backend && IsGoCacheV2Connected && !string.IsNullOrEmpty(simulator.CurrentSymbol) &&
            NormalizeSymbolQuery(subscribedSymbol) != NormalizeSymbolQuery(simulator.CurrentSymbol))
        {
            // On go-cache the symbol change is handled by a non-forced connect call. The
            // fire-and-forget call repeats each frame until subscribedSymbol matches.
            _ = ConnectGoCacheV2Async(simulator.CurrentSymbol, false);
        }
        else if (IsDirectSocketConnected && !string.IsNullOrEmpty(simulator.CurrentSymbol) &&
                 NormalizeSymbolQuery(subscribedSymbol) != NormalizeSymbolQuery(simulator.CurrentSymbol))
        {
            // Direct socket path: reuses the open socket through RequestActiveMarketSubscription
            // instead of restarting it, and that method ignores repeats of the same symbol.
            RequestActiveMarketSubscription(simulator.CurrentSymbol);
        }

        // A paused or internally fed chart applies nothing; queued trades are accounted as having
        // no consumer rather than applied.
        if (!simulator.UseExternalFeed || simulator.Paused)
        {
            simulator.SetExternalTickProgress(0f);
            ApplyConsumerBackpressureWhenNoConsumer();
            LogConsumerBackpressureIfNeeded(force: false);
            return;
        }

        TradeApplyScheduler.PlanResult applyPlan = BuildTradeApplyPlanFromRuntimeQueues();
        LogTradeApplyBudgetIfNeeded(applyPlan);

        float applyFrameTime = Time.realtimeSinceStartup;
        tradeApplyWorkStopwatch.Restart();
        int appliedTrades = 0;
        // Live trades go first. appliedTrades is shared by reference across every apply call
        // below, so it ends as the frame's total.
        ApplyTradesSmoothly(applyPlan.Live, applyFrameTime, ref appliedTrades);
        // The setup first-paint budget is used only if the live queue was fully drained this
        // frame: with plan.Live 200 and 150 queued, trades.Count becomes 0 and setup gets
        // applyPlan.SetupFirstPaint; with 300 queued, setup gets 0.
        ApplyRepairTrades(trades.Count == 0 ? applyPlan.SetupFirstPaint : 0, applyFrameTime, ref appliedTrades, true, -1f, 0);
        PumpExpiredDetectSetupTransaction();
        // Expired setup transactions and post-apply verifications run between the setup pass and
        // the general repair pass.
        PumpRepairPostApplyVerifications(applyFrameTime, ref appliedTrades, -1f);
        ApplyRepairTrades(applyPlan.Repair, applyFrameTime, ref appliedTrades, false, -1f, 0);
        ApplyProgressiveHistoryTrades(applyPlan.ActiveHistory, applyFrameTime, ref appliedTrades);
        ApplyInactiveHotTrades(applyPlan.InactiveHotSync, applyFrameTime, ref appliedTrades);
        PumpInactiveChartHotSync();
        ApplySpotTrades(applyPlan.Spot, applyFrameTime, ref appliedTrades);
        EnsureSpotTradeStream();

        UpdateTradeStats();
        LogConsumerBackpressureIfNeeded(force: false);

        // Looked up every frame; the go-cache order book is polled only when no ExecutionBookFeed
        // sits on the same object, so only one book source feeds the chart.
        ExecutionBookFeed executionBookFeed = GetComponent<ExecutionBookFeed>();
        if (executionBookFeed == null)
        {
            PumpGoCacheV2OrderBook();
        }

        PumpGoCacheV2Liquidations();

        ApplyLiquidations();

        // Same generation check as the short path, but here the new top of book also records a
        // quote tick.
        if (bookDirty.TryDequeue(out int applyDirtyKind) && applyDirtyKind == activeFeedGeneration)
        {
            lock (bookLock)
            {
                CopyBookSide(bids, bidLevels, 36);
                CopyBookSide(asks, askLevels, 36);
            }

            simulator.ApplyExternalOrderBookForSymbol(subscribedSymbol, bidLevels, askLevels);
            AddQuoteTickFromTopOfBook();
        }

        PumpWarmupSnapshots();
    }

    // Heavy websocket restarts are reserved for topology changes. Route selection uses the existing live socket.
    private void RequestActiveMarketSubscription(string symbol)
    {
        // Requests are compared in normalized form, so variants of one symbol count as the same
        // request.
        string normalized = NormalizeSymbolQuery(symbol);
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        // A repeat of the symbol already pending does nothing.
        if (activeMarketSubscriptionRequestedSymbol == normalized)
        {
            return;
        }

        activeMarketSubscriptionRequestedSymbol = normalized;
        // While a switch runs, only the latest requested symbol is kept. The running switch starts
        // it from its finally block, so intermediate requests are skipped.
        if (activeMarketSubscriptionSwitchInFlight)
        {
            return;
        }

        _ = SwitchActiveMarketSubscriptionAsync(normalized);
    }

    private async Task SwitchActiveMarketSubscriptionAsync(string symbol)
    {
        // Set before the first await so requests made during the switch are queued rather than
        // started in parallel.
        activeMarketSubscriptionSwitchInFlight = true;
        try
        {
            // No open socket or session token means nothing to switch; the finally block still
            // clears the flag and replays any newer request.
            if (socket == null ||
                socket.State != System.Net.WebSockets.WebSocketState.Open ||
                cts == null)
            {
                return;
            }

            // The active chart requires both topics, unlike warmup subscriptions, which pass
            // false.
            await EnsureSocketSubscriptionsAsync(symbol, true, true, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Feed shutdown is not a live subscription switch failure.
        }
        catch (Exception ex)
        {
            ChartTelemetry.Log("feed_active_subscription_error", symbol, "error=" + ex.GetType().Name);
        }
        finally
        {
            // The request is cleared only if it is still the symbol just handled. Example:
            // switching to A while B is requested leaves B stored, and B differs from A, so a
            // switch to B starts next.
            if (activeMarketSubscriptionRequestedSymbol == symbol)
            {
                activeMarketSubscriptionRequestedSymbol = string.Empty;
            }

            activeMarketSubscriptionSwitchInFlight = false;
            string pending = activeMarketSubscriptionRequestedSymbol;
            if (!string.IsNullOrEmpty(pending) && pending != symbol)
            {
                _ = SwitchActiveMarketSubscriptionAsync(pending);
            }
        }
    }

    private void OnDisable()
    {
        // Cleared before Disconnect so pending warmup snapshots are not left waiting across a
        // disable.
        warmupLifecycle++;
        warmupSnapshots.Clear();
        Disconnect();
    }

    public void Toggle()
    {
        // A connect in progress counts as on, so a second toggle cancels it rather than starting a
        // parallel connect.
        if (IsConnected || IsConnecting)
        {
            Disconnect();
            return;
        }

        // Not awaited; connection progress shows through IsConnecting and the status strings.
        ConnectAsync(true);
    }

    public async Task RestartAsync(bool seedHistory = true)
    {
        // Coalesces overlapping restarts: seeding is ORed into the pending flag, and Update runs
        // the restart once this one finishes.
        if (restartInFlight)
        {
            restartRequested = true;
            restartRequestedSeedHistory |= seedHistory;
            return;
        }

        restartInFlight = true;
        // Cleared because this restart satisfies any request queued before it started.
        restartRequested = false;

        try
        {
            // Only the socket is torn down before reconnecting.
            DisconnectSocketOnly();
            await ConnectAsync(seedHistory);
        }
        finally
        {
            // Cleared even if the connect throws, so later restarts are never blocked.
            restartInFlight = false;
        }
    }

    public void RequestRestart(bool seedHistory = true)
    {
        // The first pending request sets the seed flag outright; later ones can only turn it on.
        // Example: RequestRestart(false) then RequestRestart(true) yields true, while a lone
        // RequestRestart(false) yields false.
        bool firstPendingRestart = !restartRequested;
        restartRequested = true;
        restartRequestedSeedHistory = firstPendingRestart
            ? seedHistory
            : restartRequestedSeedHistory || seedHistory;
    }

    public void RequestTradeWarmupSubscription(string symbol)
    {
        string normalized = NormalizeSymbolQuery(symbol);
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        // The chart surface and hot snapshot prefetch are prepared even when the symbol is already
        // subscribed.
        PrepareWarmupChartSurface(normalized);
        lock (hotSnapshotLock)
        {
            hotSnapshotWarmupSymbols.Add(normalized);
        }
        RequestHotSnapshotPrefetch(normalized, 125);

        // Already subscribed on the current socket, so no subscribe is sent.
        if (tradeSubscribedSymbols.Contains(normalized))
        {
            return;
        }

        // Deferred while connecting; this method does not retry it, so nothing subscribes the
        // symbol unless it is requested again.
        if (IsConnecting)
        {
            ChartTelemetry.Log("feed_trade_warmup_deferred_connecting", normalized, string.Empty);
            return;
        }

        // With a live connection the symbol is added to the existing socket ("hub" mode) without
        // requiring both topics; the token falls back to None when no session source exists.
        if (IsConnected)
        {
            CancellationToken token = cts != null ? cts.Token : CancellationToken.None;
            _ = EnsureSocketSubscriptionsAsync(normalized, true, false, token);
            ChartTelemetry.Log("feed_trade_warmup_subscribe_requested", normalized, "mode=hub");
            return;
        }

        // With no connection at all, a dedicated warmup connect is started.
        _ = ConnectTradeWarmupSocketAsync(normalized);
    }

    private void PrepareWarmupChartSurface(string symbol)
    {
        if (simulator == null)
        {
            return;
        }

        string normalized = NormalizeSymbolQuery(symbol);
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        // A timebase anchored at now with cursor 0 is created only when the symbol has none, so an
        // existing chart keeps its anchor.
        simulator.EnsureExternalFeedForSymbol(normalized, "BYBIT");
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!TryGetSymbolTimebase(normalized, out _))
        {
            SetSymbolTimebase(normalized, nowMs, 0f, false);
            simulator.SetExternalVisualCursorForSymbol(normalized, 0f);
            ChartTelemetry.Log("slot_prewarm_surface_ready", normalized, "anchorMs=" + nowMs.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private async Task ConnectTradeWarmupSocketAsync(string symbol)
    {
        // Bails out if any connection exists or is forming, so two warmup calls cannot open
        // competing sockets.
        if (simulator == null || IsConnected || IsConnecting)
        {
            return;
        }

        IsConnecting = true;
        // Each warmup session gets its own generation, so order book updates from an earlier
        // session are discarded.
        int sessionGeneration = unchecked(++feedGeneration);
        activeFeedGeneration = sessionGeneration;
        cts = new System.Threading.CancellationTokenSource();
        socket = new ClientWebSocket();
        SetLiveSocketStatus("WARMUP " + symbol);
        ChartTelemetry.Log("feed_trade_warmup_connect_start", symbol, "generation=" + sessionGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture));

        try
        {
            using (CancellationTokenSource connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                connectTimeout.CancelAfter(WebSocketConnectTimeoutMs);
                await ConnectSocketWithHardTimeoutAsync(
                    socket,
                    new Uri(Endpoint),
                    connectTimeout.Token,
                    WebSocketConnectTimeoutMs);
                // The subscription sends use the timeout token, so a stalled subscribe ends the
                // attempt like a stalled connect.
                await EnsureSocketSubscriptionsAsync(symbol, true, false, connectTimeout.Token);
                SetLiveSocketStatus("WARMUP HUB " + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                ChartTelemetry.Log("feed_trade_warmup_connect_done", symbol, "generation=" + sessionGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture) + " tradeSubs=" + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Receive and ping loops start only after subscribing succeeds, and take the session
            // token, not the timeout token, so they outlive the 3.5 s window.
            _ = ReceiveLoopAsync(sessionGeneration, cts.Token);
            _ = PingLoopAsync(cts.Token);
        }
        catch (OperationCanceledException ex) when (cts == null || !cts.IsCancellationRequested)
        {
            SetLiveSocketStatus("WARMUP TIMEOUT");
            ChartTelemetry.Log("feed_trade_warmup_connect_timeout", symbol, "timeoutMs=" + WebSocketConnectTimeoutMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " error=" + ex.GetType().Name);
            DisconnectSocketOnly();
            // Sets the retry delay that Update checks before any pending restart.
            reconnectAtTime = Time.unscaledTime + 1.5f;
        }
        catch (Exception ex)
        {
            SetLiveSocketStatus("WARMUP ERROR " + ex.GetType().Name);
            ChartTelemetry.Log("feed_trade_warmup_connect_error", symbol, "error=" + ex.GetType().Name);
            DisconnectSocketOnly();
            reconnectAtTime = Time.unscaledTime + 1.5f;
        }
        finally
        {
            IsConnecting = false;
            // An active-chart switch requested during the connect is replayed once the socket is
            // up.
            string pendingSymbol = activeMarketSubscriptionRequestedSymbol;
            if (!string.IsNullOrEmpty(pendingSymbol) && IsConnected)
            {
                _ = SwitchActiveMarketSubscriptionAsync(pendingSymbol);
            }
        }
    }

    public void ReleaseChartSymbol(string symbol)
    {
        string normalized = NormalizeSymbolQuery(symbol);
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }

        _ = ReleaseChartSymbolAsync(normalized);
    }

    private async Task ReleaseChartSymbolAsync(string symbol)
    {
        // subscriptionLock serializes releases with other users of that lock, so subscription
        // changes never overlap.
        await subscriptionLock.WaitAsync();
        try
        {
            // A symbol the simulator still needs keeps its subscription.
            if (simulator != null &&
                simulator.IsMarketDataRequired(Lynx.Trading.LegacyBybitMarket.Instrument(symbol)))
            {
                return;
            }

            // Removed from the set before the unsubscribe is sent, so the set shrinks even when no
            // socket is open.
            tradeSubscribedSymbols.Remove(symbol);
            if (socket != null &&
                socket.State == System.Net.WebSockets.WebSocketState.Open &&
                cts != null)
            {
                await SendSocketOpAsync("unsubscribe", new[] { "publicTrade." + symbol }, cts.Token);
            }

            ChartTelemetry.Log("feed_trade_released", symbol, "tradeSubs=" + tradeSubscribedSymbols.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ChartTelemetry.Log("feed_trade_release_error", symbol, "error=" + ex.GetType().Name);
        }
        finally
        {
            subscriptionLock.Release();
        }
    }

    public void SetNextOpenProfileId(int openProfileId)
    {
        SetNextOpenProfileId(openProfileId, false);
    }

    public void SetNextOpenProfileId(int openProfileId, bool lowLatencyOpen)
    {
        // Zero or negative ids are ignored, leaving any earlier pending profile and low-latency
        // flag unchanged.
        if (openProfileId <= 0)
        {
            return;
        }

        pendingOpenProfileId = openProfileId;
        pendingLowLatencyOpen = lowLatencyOpen;
    }

    // Also synchronises Status.
    private void SetLiveSocketStatus(string status)
    {
        LiveSocketStatus = string.IsNullOrWhiteSpace(status) ? "UNKNOWN" : status;
        Status = LiveSocketStatus;
    }

    /// <summary>
    /// Status always shows whichever of the socket or repair setters ran last; blank input maps to
    /// IDLE here and UNKNOWN for the socket.
    /// </summary>
    private void SetRepairStatus(string status)
    {
        RepairStatus = string.IsNullOrWhiteSpace(status) ? "IDLE" : status;
        Status = RepairStatus;
    }

    /// <summary>
    /// Starts the age clock read by OpenPipelineAgeSeconds; a blank stage defaults to OPEN.
    /// </summary>
    private void BeginOpenPipeline(string symbol, string stage)
    {
        OpenPipelineInFlight = true;
        openPipelineStartTime = Time.unscaledTime;
        OpenPipelineStatus = (string.IsNullOrWhiteSpace(stage) ? "OPEN" : stage) + " " + NormalizeSymbolQuery(symbol);
    }

    /// <summary>
    /// Clearing the flag makes OpenPipelineAgeSeconds read 0; a blank outcome defaults to READY.
    /// </summary>
    private void FinishOpenPipeline(string symbol, string outcome)
    {
        OpenPipelineInFlight = false;
        OpenPipelineStatus = (string.IsNullOrWhiteSpace(outcome) ? "READY" : outcome) + " " + NormalizeSymbolQuery(symbol);
    }
}
}
