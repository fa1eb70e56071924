/*
 * Holds the shared state and helpers of the live feed: thread-safe queues that buffer live,
 * repair, history, spot and liquidation trades, and bounded duplicate filters for trade and candle
 * keys. It also converts between trade timestamps and chart visual indexes through each symbol's
 * timebase held by the simulator. Coverage and gap text is built from cache JSON replies, and id
 * strings are built for gaps and repair requests. Teardown helpers cancel and dispose sockets,
 * then reset the flags that connect and poll logic depend on. DrainQueues and DisconnectSocketOnly
 * are the reset points: they empty buffers, clear the duplicate filters and advance the feed
 * generation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using Lynx.ChartData.Canonical;
using Lynx.Trading;
using Lynx.Trading.Execution;
using Lynx.Trading.Application;
using Lynx.Trading.Persistence;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
        public bool useExternalMarketCacheService = true;
        // LYNX_MARKET_CACHE_URL points the market cache service at another address, e.g. a stand-in on this machine.
        public string marketCacheServiceUrl = Environment.GetEnvironmentVariable("LYNX_MARKET_CACHE_URL") ?? "http://203.0.113.10:4181";
        public bool useGoCacheV2Backend = true;
        public string goCacheV2Url = "http://127.0.0.1:4191";
        public float liveCanvasTicksPerSecond = 48f;
        public int maxTradesAppliedPerFrame = 2000;
        public int maxHistoryTradesAppliedPerFrame = 96;
        public int maxTotalTradesAppliedPerFrame = 2200;
        public float maxTradeApplyWorkMsPerFrame = 1.75f;

        /// <summary>
        /// Ascending window sizes in seconds, from 30 s up to 21600 s (6 h).
        /// </summary>
        private static readonly int[] ProgressiveHistoryWindowBoundariesSeconds =
            new[] { 30, 60, 120, 240, 480, 900, 1800, 3600, 7200, 14400, 21600 };

        /// <summary>
        /// Static and shared by every instance; its BaseAddress lets calls pass relative paths to
        /// the exchange REST API. LYNX_BYBIT_API_URL (read by 007) points it at another origin.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("LYNX_BYBIT_API_URL") ?? "https://api.bybit.com")
        };

        /// <summary>
        /// Two separate HttpClient instances, so priority and background cache requests each get
        /// their own handler and connection pool.
        /// </summary>
        private static readonly HttpClient CachePriorityHttp = new HttpClient();
        private static readonly HttpClient CacheBackgroundHttp = new HttpClient();

        /// <summary>
        /// One trade waiting to be applied as part of a repair or setup request, kept together with
        /// the request it belongs to.
        /// </summary>
        private readonly struct QueuedRepairTrade
        {
            public readonly TickRepairRequest Request;
            public readonly MarketInboundTrade Trade;
            public readonly string ApplySource;
            public readonly float EnqueuedRealtime;

            public QueuedRepairTrade(
                TickRepairRequest request,
                MarketInboundTrade trade,
                string applySource,
                float enqueuedRealtime)
            {
                Request = request;
                Trade = trade;
                // The apply source is normalized once here, so every consumer of the queue sees
                // the same canonical string.
                ApplySource = MarketTradeApplySource.Normalize(applySource);
                EnqueuedRealtime = enqueuedRealtime;
            }
        }

        /// <summary>
        /// Each queue is thread-safe, so it can be filled on one thread while the frame loop drains
        /// it on another.
        /// </summary>
        private readonly ConcurrentQueue<MarketInboundTrade> trades = new ConcurrentQueue<MarketInboundTrade>();
        private readonly ConcurrentQueue<QueuedRepairTrade> prioritySetupTrades = new ConcurrentQueue<QueuedRepairTrade>();
        private readonly ConcurrentQueue<QueuedRepairTrade> repairTrades = new ConcurrentQueue<QueuedRepairTrade>();
        private readonly ConcurrentQueue<RepairApplyFrameStats> repairPostApplyVerifications = new ConcurrentQueue<RepairApplyFrameStats>();
        private readonly RepairApplyBatchTracker repairApplyBatchTracker = new RepairApplyBatchTracker();
        private readonly DetectSetupTransactionCoordinator detectSetupTransactions = new DetectSetupTransactionCoordinator();
        private readonly ConcurrentQueue<MarketInboundTrade> progressiveHistoryTrades = new ConcurrentQueue<MarketInboundTrade>();
        private readonly ConcurrentQueue<MarketInboundTrade> spotTrades = new ConcurrentQueue<MarketInboundTrade>();
        private readonly ConcurrentQueue<int> bookDirty = new ConcurrentQueue<int>();

        private readonly CanonicalMarketStore canonicalMarketStore = new CanonicalMarketStore(MaxSeenTradeKeys);
        private readonly ChartProjectionStore canonicalProjectionStore = new ChartProjectionStore();
        private readonly Dictionary<string, CanonicalBootstrapCoverage> canonicalBootstrapCoverageBySymbol =
            new Dictionary<string, CanonicalBootstrapCoverage>(StringComparer.Ordinal);
        private int canonicalContractReceiveFrame = -1;
        /// <summary>
        /// The set answers "seen before?" and the queue keeps insertion order, so the oldest key
        /// can be evicted once MaxSeenTradeKeys is exceeded. The two must always be changed
        /// together.
        /// </summary>
        private readonly Queue<MarketTradeKey> seenTradeKeyOrder = new Queue<MarketTradeKey>(MaxSeenTradeKeys);
        private readonly HashSet<MarketTradeKey> seenTradeKeys = new HashSet<MarketTradeKey>();
        private readonly HashSet<string> tradeSubscribedSymbols = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<MarketTradeKey> seenSpotTradeKeyOrder = new Queue<MarketTradeKey>(MaxSeenTradeKeys);
        private readonly HashSet<MarketTradeKey> seenSpotTradeKeys = new HashSet<MarketTradeKey>();
        /// <summary>
        /// Candle duplicates are keyed as "symbol|minute start" strings rather than as trade keys.
        /// </summary>
        private readonly Queue<string> seenCandleKeyOrder = new Queue<string>(MaxSeenCandleKeys);
        private readonly HashSet<string> seenCandleKeys = new HashSet<string>();
        /// <summary>
        /// Bids sort highest price first through DescendingFloatComparer and asks sort lowest
        /// first, so enumerating either side starts at the best level.
        /// </summary>
        private readonly SortedDictionary<float, float> bids = new SortedDictionary<float, float>(DescendingFloatComparer.Instance);
        private readonly SortedDictionary<float, float> asks = new SortedDictionary<float, float>();
        private readonly List<BookLevel> bidLevels = new List<BookLevel>(64);
        private readonly List<BookLevel> askLevels = new List<BookLevel>(64);
        private readonly List<BybitPublicTradeParser.Trade> parsedLiveTrades = new List<BybitPublicTradeParser.Trade>(256);
        private readonly List<BybitPublicTradeParser.Trade> parsedSpotTrades = new List<BybitPublicTradeParser.Trade>(128);
        /// <summary>
        /// Guards the bids and asks dictionaries.
        /// </summary>
        private readonly object bookLock = new object();
        private readonly object hotSnapshotLock = new object();
        private readonly object prioritySignalSeedLock = new object();
        private readonly object inactiveHotSyncLock = new object();
        private readonly Dictionary<string, HotSnapshot> hotSnapshots =
            new Dictionary<string, HotSnapshot>(StringComparer.Ordinal);
        private readonly HashSet<string> hotSnapshotRequestsInFlight = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, HotSnapshotRequest> hotSnapshotRequestsQueued =
            new Dictionary<string, HotSnapshotRequest>(StringComparer.Ordinal);
        private readonly WarmupSnapshotQueue warmupSnapshots = new WarmupSnapshotQueue();
        private readonly HashSet<string> hotSnapshotWarmupSymbols =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, SignalDetectHit> prioritySignalSeeds =
            new Dictionary<string, SignalDetectHit>(StringComparer.Ordinal);
        private readonly Dictionary<string, SignalSetupPayload> prioritySignalPayloads =
            new Dictionary<string, SignalSetupPayload>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> queuedPrioritySignalPayloadSessions =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly ConcurrentQueue<MarketInboundTrade> inactiveHotTrades = new ConcurrentQueue<MarketInboundTrade>();
        private readonly HashSet<string> inactiveHotSyncInFlight = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> inactiveHotSyncNextTime =
            new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly TickRepairRequestQueue tickRepairQueue = new TickRepairRequestQueue(TickRepairMaxQueued);
        private readonly MarketGapLifecycleRegistry gapLifecycleRegistry = new MarketGapLifecycleRegistry(512);
        private readonly List<MarketGap> backgroundGapScratch = new List<MarketGap>(8);
        /// <summary>
        /// Each semaphore has a count of one, so only one socket send, and separately one
        /// subscription change, can run at a time.
        /// </summary>
        private readonly SemaphoreSlim socketSendLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim subscriptionLock = new SemaphoreSlim(1, 1);
        private readonly Stopwatch tradeApplyWorkStopwatch = new Stopwatch();

        private string subscribedSymbol = string.Empty;
        private string subscribedSpotSymbol = string.Empty;
        private string activeMarketSubscriptionRequestedSymbol = string.Empty;
        /// <summary>
        /// Starts at -999 so the first time check against it already counts as long overdue.
        /// </summary>
        private float lastTradeApplyBudgetTelemetryTime = -999f;
        private float lastConsumerBackpressureTelemetryTime = -999f;
        private string lastConsumerBackpressureSymbol = string.Empty;
        private string lastConsumerBackpressureReason = string.Empty;
        /// <summary>
        /// One allocator per symbol, used to spread trades that share a timestamp.
        /// </summary>
        private readonly Dictionary<string, MarketTimestampVisualSpreadAllocator> sameTimestampTradeStates =
            new Dictionary<string, MarketTimestampVisualSpreadAllocator>(StringComparer.Ordinal);
        private string lastVisibleRangeBackfillKey = string.Empty;
        private string lastVisibleRangeTickRepairKey = string.Empty;
        private string initialHistorySeedSymbol = string.Empty;
        private string progressiveHistorySymbol = string.Empty;
        private string previousActiveRepairSymbol = string.Empty;
        private readonly ConcurrentQueue<LiveLiquidation> liquidations = new ConcurrentQueue<LiveLiquidation>();
        private float nextServerHistoryRefresh = 60f;
        private double prefetchStartedAt = -1d;

        /// <summary>
        /// A liquidation event tagged with the feed generation in which it arrived.
        /// </summary>
        private struct LiveLiquidation
        {
            public readonly string Symbol;
            public readonly float Price;
            public readonly float Size;
            public readonly bool IsLongLiquidated;
            public readonly long TimeMs;
            /// <summary>
            /// Compared against the current feed generation, so items queued before
            /// DisconnectSocketOnly advanced the generation can be recognised as stale.
            /// </summary>
            public readonly int Generation;

            public LiveLiquidation(
                string symbol,
                float price,
                float size,
                bool isLongLiquidated,
                long timeMs,
                int generation)
            {
                Symbol = symbol;
                Price = price;
                Size = size;
                IsLongLiquidated = isLongLiquidated;
                TimeMs = timeMs;
                Generation = generation;
            }
        }

        private readonly struct KlinePoint
        {
            public readonly long TimeMs;
            public readonly float Open;
            public readonly float High;
            public readonly float Low;
            public readonly float Close;
            public readonly float Volume;

            public KlinePoint(
                long timeMs,
                float open,
                float high,
                float low,
                float close,
                float volume)
            {
                TimeMs = timeMs;
                Open = open;
                High = high;
                Low = low;
                Close = close;
                Volume = volume;
            }
        }

        private readonly struct CachedCandleRestoreResult
        {
            public readonly int Count;
            public readonly long LatestTimeMs;

            public CachedCandleRestoreResult(int count, long latestTimeMs)
            {
                Count = count;
                LatestTimeMs = latestTimeMs;
            }
        }

        private readonly struct HistoricalTrade
        {
            public readonly float Price;
            public readonly float Size;
            public readonly bool IsBuy;
            public readonly long TimeMs;
            public readonly string TradeId;

            public HistoricalTrade(
                float price,
                float size,
                bool isBuy,
                long timeMs,
                string tradeId = "")
            {
                Price = price;
                Size = size;
                IsBuy = isBuy;
                TimeMs = timeMs;
                // A null trade id is stored as empty, so consumers never see null.
                TradeId = tradeId ?? string.Empty;
            }
        }

        /// <summary>
        /// Reverses float ordering so a SortedDictionary enumerates from the largest key.
        /// </summary>
        private sealed class DescendingFloatComparer : IComparer<float>
        {
            public static readonly DescendingFloatComparer Instance = new DescendingFloatComparer();

            public int Compare(float x, float y)
            {
                // y.CompareTo(x) swaps the operands; for 101 and 100 it returns -1, so 101 sorts
                // first.
                return y.CompareTo(x);
            }
        }

        /// <summary>
        /// A cached trade snapshot for one symbol, keeping the raw JSON and its time span.
        /// </summary>
        private sealed class HotSnapshot
        {
            public readonly string Json;
            public readonly long FetchedAtMs;
            public readonly int TradeCount;
            public readonly long OldestTradeTimeMs;
            public readonly long NewestTradeTimeMs;
            /// <summary>
            /// Unlike the readonly fields above, the two peak counters can be set after
            /// construction.
            /// </summary>
            public int PeakSecond;
            public int Peak100ms;

            public HotSnapshot(
                string json,
                long fetchedAtMs,
                int tradeCount,
                long oldestTradeTimeMs,
                long newestTradeTimeMs)
            {
                Json = json;
                FetchedAtMs = fetchedAtMs;
                TradeCount = tradeCount;
                OldestTradeTimeMs = oldestTradeTimeMs;
                NewestTradeTimeMs = newestTradeTimeMs;
            }
        }

        private struct HotSnapshotRequest
        {
            public int Priority;
            public long RequestedAtMs;
            /// <summary>
            /// A queued request must not be sent before this time in Unix milliseconds.
            /// </summary>
            public long NotBeforeMs;

            public HotSnapshotRequest(int priority, long requestedAtMs, long notBeforeMs)
            {
                Priority = priority;
                RequestedAtMs = requestedAtMs;
                NotBeforeMs = notBeforeMs;
            }
        }

        public string Status { get; private set; } = "OFF";
        public string LiveSocketStatus { get; private set; } = "OFF";
        public string RepairStatus { get; private set; } = "IDLE";
        public string OpenPipelineStatus { get; private set; } = "IDLE";
        public string SpotTradeSymbol { get; private set; } = string.Empty;
        public string SpotStatus { get; private set; } = "SPOT OFF";
        public string LastTickRepairSymbol { get; private set; } = string.Empty;
        public string LastTickRepairSummary { get; private set; } = string.Empty;
        public float LastTickRepairTime { get; private set; } = -999f;
        public string LastGapCoverage { get; private set; } = string.Empty;
        public string LastGapCoverageConclusion { get; private set; } = string.Empty;
        public float LastGapLifecycleTime { get; private set; } = -999f;

        /// <summary>
        /// Turns the "coverage" object of a cache reply into short status text. A missing object or
        /// blank reason gives empty, "OK" gives "OK", known reasons become a labelled message and
        /// unknown ones are returned with underscores turned into spaces.
        /// </summary>
        private static string ExtractCoverageSummary(string json)
        {
            string coverage = ExtractObject(json, "\"coverage\"");
            if (string.IsNullOrEmpty(coverage))
            {
                return string.Empty;
            }

            string reason = ExtractStringValue(coverage, "reason");
            if (string.IsNullOrWhiteSpace(reason) ||
                reason == "OK")
            {
                return string.IsNullOrWhiteSpace(reason) ? string.Empty : "OK";
            }

            // A number that fails to parse leaves its value at 0, which skips the matching dated
            // branch below.
            long cachedStart = 0;
            long cachedEnd = 0;
            long gap = 0;
            long.TryParse(
                ExtractNumberOrStringValue(coverage, "cachedStartMs"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out cachedStart);
            long.TryParse(
                ExtractNumberOrStringValue(coverage, "cachedEndMs"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out cachedEnd);
            long.TryParse(
                ExtractNumberOrStringValue(coverage, "largestGapMs"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out gap);

            if (reason == "REQUEST_BEFORE_CACHED_START" && cachedStart > 0)
            {
                return "CACHE START " + FormatUtcTime(cachedStart);
            }

            if (reason == "REQUEST_AFTER_CACHED_END" && cachedEnd > 0)
            {
                return "CACHE ENDS " + FormatUtcTime(cachedEnd);
            }

            if (reason == "REQUEST_OUTSIDE_CACHED_WINDOW" &&
                (cachedStart > 0 || cachedEnd > 0))
            {
                return "OUTSIDE CACHE " + FormatUtcTime(cachedStart) + "-" + FormatUtcTime(cachedEnd);
            }

            // The gap is shown in seconds with one decimal: largestGapMs 2500 gives "CACHE GAP
            // 2.5s". A gap of 0 falls through to the generic text "INTERNAL TRADE GAP".
            if (reason == "INTERNAL_TRADE_GAP" && gap > 0)
            {
                return "CACHE GAP " + (gap / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + "s";
            }

            if (reason == "NO_TRADES_FOR_SYMBOL")
            {
                return "NO CACHED TRADES";
            }

            return reason.Replace('_', ' ');
        }

        /// <summary>
        /// Returns the raw reason code, where ExtractCoverageSummary returns display text.
        /// </summary>
        private static string ExtractCoverageReason(string json)
        {
            string coverage = ExtractObject(json, "\"coverage\"");
            return string.IsNullOrEmpty(coverage)
                ? string.Empty
                : ExtractStringValue(coverage, "reason");
        }

        /// <summary>
        /// Formats as UTC time of day with a "Z" suffix. Zero, negative and out-of-range values all
        /// give "-", because FromUnixTimeMilliseconds throws outside its supported range and the
        /// catch handles that.
        /// </summary>
        private static string FormatUtcTime(long timeMs)
        {
            if (timeMs <= 0)
            {
                return "-";
            }

            try
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(timeMs).UtcDateTime.ToString(
                    "HH:mm:ss",
                    CultureInfo.InvariantCulture) + "Z";
            }
            catch
            {
                return "-";
            }
        }

        /// <summary>
        /// Makes the value a single token: blank becomes "-", and after trimming, each space, tab,
        /// CR and LF becomes '_'. For example, " BTC USDT " becomes "BTC_USDT". Telemetry lines
        /// such as the one in VisualIndexFromTime are space-separated, so this stops a value
        /// splitting into two fields.
        /// </summary>
        private static string SafeTelemetry(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? "-"
                : value.Trim().Replace(' ', '_').Replace('\t', '_').Replace('\r', '_').Replace('\n', '_');
        }

        /// <summary>
        /// Builds a pipe-separated id from the gap fields. The visual bounds are multiplied by ten
        /// and floored, so nearby float values collapse to the same id. For example, visualStart
        /// 12.37 and visualEnd 12.99 give the parts 123 and 129.
        /// </summary>
        public static string BuildGapId(
            string symbol,
            string kind,
            string reason,
            float visualStart,
            float visualEnd,
            long timeStartMs,
            long timeEndMs)
        {
            long startTenths = (long)Math.Floor(visualStart * 10f);
            long endTenths = (long)Math.Floor(visualEnd * 10f);
            return SafeTelemetry(symbol) + "|" +
                   SafeTelemetry(kind) + "|" +
                   SafeTelemetry(reason) + "|" +
                   startTenths.ToString(CultureInfo.InvariantCulture) + "|" +
                   endTenths.ToString(CultureInfo.InvariantCulture) + "|" +
                   timeStartMs.ToString(CultureInfo.InvariantCulture) + "|" +
                   timeEndMs.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives "symbol|source|startMs|endMs". For example, symbol "ETHUSDT", source "gap", start
        /// 1000 and end 5000 give "ETHUSDT|gap|1000|5000".
        /// </summary>
        private static string BuildRepairRequestId(
            string symbol,
            long startMs,
            long endMs,
            string source)
        {
            return SafeTelemetry(symbol) + "|" +
                   SafeTelemetry(source) + "|" +
                   startMs.ToString(CultureInfo.InvariantCulture) + "|" +
                   endMs.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies at most max levels in the source's sort order. With bids sorted descending and
        /// asks ascending, this keeps the best max levels of each side. The target is cleared
        /// first, so it can be reused every frame without growing.
        /// </summary>
        private static void CopyBookSide(
            SortedDictionary<float, float> source,
            List<BookLevel> target,
            int max)
        {
            target.Clear();
            foreach (var kvp in source)
            {
                if (target.Count >= max)
                {
                    break;
                }

                target.Add(new BookLevel(kvp.Key, kvp.Value));
            }
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same whatever the machine locale.
        /// </summary>
        private static bool TryParseFloat(string text, out float value)
        {
            return float.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Stores an anchor pairing a wall-clock time with a chart cursor for one symbol. Empty
        /// symbols and non-positive anchors are ignored.
        /// </summary>
        private void SetSymbolTimebase(string symbol, long anchorMs, float anchorCursor, bool overwrite = true)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            if (string.IsNullOrEmpty(normalized) || anchorMs <= 0)
            {
                return;
            }

            simulator?.SetSymbolVisualTimebase(normalized, anchorMs, anchorCursor, overwrite);
            // The timebase the simulator actually holds is read back and used from here on. This
            // keeps the cached anchor fields in step with the simulator rather than with the
            // arguments, which matters when overwrite is false.
            if (simulator != null &&
                simulator.TryGetSymbolVisualTimebase(normalized, out long effectiveMs, out float effectiveCursor))
            {
                anchorMs = effectiveMs;
                anchorCursor = effectiveCursor;
            }

            // Only the currently subscribed symbol updates visualAnchorMs and visualAnchorCursor,
            // and the match ignores case.
            if (string.Equals(normalized, subscribedSymbol, StringComparison.OrdinalIgnoreCase))
            {
                visualAnchorMs = anchorMs;
                visualAnchorCursor = anchorCursor;
            }
        }

        /// <summary>
        /// Succeeds only when the simulator exists and holds a timebase for the normalized symbol;
        /// otherwise timebase is default and the result is false.
        /// </summary>
        private bool TryGetSymbolTimebase(string symbol, out MarketVisualTimebase timebase)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            if (!string.IsNullOrEmpty(normalized) &&
                simulator != null &&
                simulator.TryGetSymbolVisualTimebase(normalized, out long anchorMs, out float anchorCursor))
            {
                timebase = new MarketVisualTimebase(anchorMs, anchorCursor);
                return true;
            }

            timebase = default;
            return false;
        }

        /// <summary>
        /// Maps a trade time to a chart position using the symbol's anchor and
        /// CanonicalVisualSpeed. Without a timebase it logs the miss and returns 0, so such trades
        /// land at the chart origin.
        /// </summary>
        private float VisualIndexFromTime(string symbol, long timeMs)
        {
            if (!TryGetSymbolTimebase(symbol, out MarketVisualTimebase timebase))
            {
                ChartTelemetry.Log(
                    "visual_index_missing_timebase",
                    symbol,
                    "timeMs=" + timeMs.ToString(CultureInfo.InvariantCulture) +
                    " subscribed=" + subscribedSymbol +
                    " connected=" + IsConnected.ToString(CultureInfo.InvariantCulture));
                return 0f;
            }

            return timebase.ToVisualIndex(timeMs, CanonicalVisualSpeed);
        }

        private float VisualIndexFromTime(long timeMs)
        {
            return VisualIndexFromTime(subscribedSymbol, timeMs);
        }

        /// <summary>
        /// This is the inverse of VisualIndexFromTime. Without a timebase it returns the current
        /// UTC wall-clock time rather than 0.
        /// </summary>
        private long TimeMsFromVisualIndex(string symbol, float visualIndex)
        {
            if (!TryGetSymbolTimebase(symbol, out MarketVisualTimebase timebase))
            {
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }

            return timebase.ToTimeMs(visualIndex, CanonicalVisualSpeed);
        }

        private long TimeMsFromVisualIndex(float visualIndex)
        {
            return TimeMsFromVisualIndex(subscribedSymbol, visualIndex);
        }

        /// <summary>
        /// Integer division rounds down to a multiple of MinuteMs. Non-positive input returns 0,
        /// because integer division would round a negative time toward zero, which is upward.
        /// </summary>
        private static long FloorToMinute(long timeMs)
        {
            return timeMs <= 0 ? 0 : timeMs / MinuteMs * MinuteMs;
        }

        /// <summary>
        /// Full reset for a symbol switch or reconnect: every buffered trade, book, spot and
        /// liquidation queue is emptied, all duplicate filters are cleared, and playback is reset.
        /// The backfill key is cleared so the next visible-range backfill is not skipped as already
        /// done.
        /// </summary>
        private void DrainQueues(bool preserveChartCursor = false)
        {
            while (trades.TryDequeue(out _)) { }
            DrainRepairQueue();
            DrainProgressiveHistoryQueue();
            while (spotTrades.TryDequeue(out _)) { }
            while (liquidations.TryDequeue(out _)) { }
            while (bookDirty.TryDequeue(out _)) { }
            seenTradeKeys.Clear();
            seenTradeKeyOrder.Clear();
            seenSpotTradeKeys.Clear();
            seenSpotTradeKeyOrder.Clear();
            seenCandleKeys.Clear();
            seenCandleKeyOrder.Clear();
            lastVisibleRangeBackfillKey = string.Empty;
            ResetPlayback(preserveChartCursor);
        }

        /// <summary>
        /// Also clears the pending-rebuild flag and its counter, so no rebuild fires for trades
        /// that were just discarded.
        /// </summary>
        private void DrainProgressiveHistoryQueue()
        {
            while (progressiveHistoryTrades.TryDequeue(out _)) { }
            progressiveHistoryRebuildPending = false;
            progressiveHistoryAppliedSinceRebuild = 0;
        }

        /// <summary>
        /// Empties both repair trade queues and the post-apply checks, then clears the batch
        /// tracker and the setup coordinator so none of them refer to discarded trades.
        /// </summary>
        private void DrainRepairQueue()
        {
            while (repairTrades.TryDequeue(out _))
            {
            }
            while (prioritySetupTrades.TryDequeue(out _))
            {
            }
            while (repairPostApplyVerifications.TryDequeue(out _))
            {
            }
            repairApplyBatchTracker.Clear();
            detectSetupTransactions.Clear();
        }

        /// <summary>
        /// Clears the perp trade and candle filters but leaves the spot filter as it is.
        /// </summary>
        private void ResetSeenTradeKeys()
        {
            seenTradeKeys.Clear();
            seenTradeKeyOrder.Clear();
            seenCandleKeys.Clear();
            seenCandleKeyOrder.Clear();
            lastVisibleRangeBackfillKey = string.Empty;
        }

        /// <summary>
        /// Removes only one symbol's keys from the set, then rotates the order queue exactly Count
        /// times. Each key from another symbol is re-enqueued, so their relative order, and
        /// therefore their eviction order, is kept. The compare is ordinal, which works because
        /// BuildTradeKey stores normalized symbols.
        /// </summary>
        private void ResetSeenTradeKeysForSymbol(string symbol)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            seenTradeKeys.RemoveWhere(key => string.Equals(key.Symbol, normalized, StringComparison.Ordinal));
            int remaining = seenTradeKeyOrder.Count;
            while (remaining > 0)
            {
                MarketTradeKey key = seenTradeKeyOrder.Dequeue();
                remaining--;
                if (!string.Equals(key.Symbol, normalized, StringComparison.Ordinal))
                {
                    seenTradeKeyOrder.Enqueue(key);
                }
            }
        }

        /// <summary>
        /// Returns true when the trade is new and should be applied, and false for a duplicate.
        /// Invalid keys are always accepted and never stored. The filter is a sliding window, so
        /// once a key is evicted past MaxSeenTradeKeys, the same trade would be accepted again.
        /// </summary>
        private bool RememberTradeKey(MarketTradeKey key)
        {
            if (!key.IsValid)
            {
                return true;
            }
            if (!seenTradeKeys.Add(key))
            {
                return false;
            }

            seenTradeKeyOrder.Enqueue(key);
            while (seenTradeKeyOrder.Count > MaxSeenTradeKeys)
            {
                seenTradeKeys.Remove(seenTradeKeyOrder.Dequeue());
            }

            return true;
        }

        /// <summary>
        /// A blank summary is stored as empty; otherwise it is stored trimmed.
        /// </summary>
        private void SetLastTickRepairStatus(string symbol, string summary)
        {
            LastTickRepairSymbol = NormalizeSymbolQuery(symbol);
            LastTickRepairSummary = string.IsNullOrWhiteSpace(summary) ? string.Empty : summary.Trim();
            LastTickRepairTime = Time.unscaledTime;
        }

        /// <summary>
        /// Sets the shared repair symbol and time, but leaves LastTickRepairSummary unchanged.
        /// </summary>
        private void SetLastGapCoverageVerdict(string symbol, MarketGapCoverageVerdict verdict)
        {
            LastTickRepairSymbol = NormalizeSymbolQuery(symbol);
            LastGapCoverage = verdict.Coverage;
            LastGapCoverageConclusion = verdict.Conclusion;
            LastGapCoverageVerified = verdict.IsVerified;
            LastGapCoverageBlocking = verdict.IsBlocking;
            LastTickRepairTime = Time.unscaledTime;
        }

        /// <summary>
        /// One key per symbol and minute, so a second candle in the same MinuteMs bucket is
        /// rejected. An empty symbol or non-positive time is accepted without being stored.
        /// </summary>
        private bool RememberCandleKey(string symbol, long timeMs)
        {
            if (string.IsNullOrEmpty(symbol) || timeMs <= 0)
            {
                return true;
            }

            string key = symbol + "|" + FloorToMinute(timeMs).ToString(CultureInfo.InvariantCulture);
            if (!seenCandleKeys.Add(key))
            {
                return false;
            }

            seenCandleKeyOrder.Enqueue(key);
            while (seenCandleKeyOrder.Count > MaxSeenCandleKeys)
            {
                seenCandleKeys.Remove(seenCandleKeyOrder.Dequeue());
            }

            return true;
        }

        /// <summary>
        /// Works like RememberTradeKey but uses its own set and queue, so spot and perp trades
        /// never reject each other.
        /// </summary>
        private bool RememberSpotTradeKey(MarketTradeKey key)
        {
            if (!key.IsValid)
            {
                return true;
            }
            if (!seenSpotTradeKeys.Add(key))
            {
                return false;
            }

            seenSpotTradeKeyOrder.Enqueue(key);
            while (seenSpotTradeKeyOrder.Count > MaxSeenTradeKeys)
            {
                seenSpotTradeKeys.Remove(seenSpotTradeKeyOrder.Dequeue());
            }

            return true;
        }

        /// <summary>
        /// Normalizes the symbol first, so keys match whatever casing or form the caller used.
        /// </summary>
        private static MarketTradeKey BuildTradeKey(
            string symbol,
            long timeMs,
            float price,
            float size,
            bool isBuy,
            string tradeId = "")
        {
            return MarketTradeKey.FromTrade(
                NormalizeSymbolQuery(symbol),
                timeMs,
                price,
                size,
                isBuy,
                tradeId);
        }

        /// <summary>
        /// True when the symbol is the main subscription or one of the trade subscriptions, and the
        /// socket is connected, connecting or about to restart.
        /// </summary>
        public bool IsStreamingSymbol(string symbol)
        {
            string normalized = NormalizeSymbolQuery(symbol);
            return !string.IsNullOrEmpty(normalized) &&
                   (NormalizeSymbolQuery(subscribedSymbol) == normalized ||
                    tradeSubscribedSymbols.Contains(normalized)) &&
                   (IsConnected || IsConnecting || restartRequested);
        }

        /// <summary>
        /// With preserveChartCursor false, the cursor and anchor go to zero. With it true, they are
        /// copied from the simulator: the cursor is clamped to at least 0, and the anchor is copied
        /// only if the subscribed symbol has a timebase. Rate counters and restored counts are
        /// always reset.
        /// </summary>
        private void ResetPlayback(bool preserveChartCursor = false)
        {
            if (!preserveChartCursor)
            {
                visualCursor = 0f;
                simulator?.SetExternalVisualCursor(0f);
            }
            else if (simulator != null)
            {
                visualCursor = Mathf.Max(0f, simulator.ExternalVisualCursor);
            }

            if (!preserveChartCursor)
            {
                visualAnchorMs = 0;
                visualAnchorCursor = 0f;
            }
            else if (!string.IsNullOrEmpty(subscribedSymbol) &&
                     TryGetSymbolTimebase(subscribedSymbol, out MarketVisualTimebase currentTimebase))
            {
                visualAnchorMs = currentTimebase.AnchorMs;
                visualAnchorCursor = currentTimebase.AnchorCursor;
            }

            lastQuoteMidPrice = 0f;
            lastQuoteVisualIndex = 0f;
            lastLiveTradePrice = 0f;
            lastLiveTradeVisualIndex = 0f;
            lastLiveTradeRealtime = -999f;
            receivedTradesThisSecond = 0;
            renderedTradesThisSecond = 0;
            TradesReceivedPerSecond = 0;
            TradesRenderedPerSecond = 0;
            CachedTradeCount = 0;
            RestoredTradeCount = 0;
            statsSecondTimer = 0f;
            simulator?.SetExternalTickProgress(0f);
        }

        /// <summary>
        /// Moves to a new feed generation before tearing down, so anything tagged with the old
        /// generation can be told apart. It then clears every subscription record, so the next
        /// connect starts from no subscribed symbols.
        /// </summary>
        private void DisconnectSocketOnly()
        {
            activeFeedGeneration = ++feedGeneration;
            DisposeSocketTransportOnly();
            subscribedSymbol = string.Empty;
            tradeSubscribedSymbols.Clear();
            activeMarketSubscriptionRequestedSymbol = string.Empty;
            activeMarketSubscriptionSwitchInFlight = false;
        }

        /// <summary>
        /// Cancel and Dispose errors are swallowed. The finally block always runs the reset, so
        /// in-flight flags, poll timers and the liquidation sequence start fresh on the next
        /// connect even if teardown threw.
        /// </summary>
        private void DisconnectGoCacheV2Only()
        {
            try
            {
                goCacheV2Cts?.Cancel();
                goCacheV2Client?.Dispose();
            }
            catch (Exception)
            {
            }
            finally
            {
                goCacheV2Cts?.Dispose();
                goCacheV2Cts = null;
                goCacheV2Client = null;
                goCacheV2Connecting = false;
                goCacheV2OrderBookInFlight = false;
                goCacheV2LiquidationInFlight = false;
                nextGoCacheV2OrderBookPollTime = 0f;
                nextGoCacheV2LiquidationPollTime = 0f;
                lastGoCacheV2LiquidationSeq = 0;
            }
        }

        /// <summary>
        /// Cancels the token and disposes the socket, but leaves subscription state and the feed
        /// generation untouched, unlike DisconnectSocketOnly.
        /// </summary>
        private void DisposeSocketTransportOnly()
        {
            try
            {
                cts?.Cancel();
                socket?.Dispose();
            }
            catch (Exception)
            {
            }

            cts = null;
            socket = null;
            IsConnecting = false;
        }

        /// <summary>
        /// Disposes only the socket. cts is neither cancelled nor cleared here.
        /// </summary>
        private void DisposeSocketOnlyPreserveChartSeed()
        {
            try
            {
                socket?.Dispose();
            }
            catch (Exception)
            {
            }

            socket = null;
            IsConnecting = false;
        }

        /// <summary>
        /// Besides closing the spot socket, this forgets the spot subscription and empties the spot
        /// trade queue, so no trades from the old connection are applied afterward.
        /// </summary>
        private void DisconnectSpotSocketOnly()
        {
            try
            {
                spotCts?.Cancel();
                spotSocket?.Dispose();
            }
            catch (Exception)
            {
            }

            spotCts = null;
            spotSocket = null;
            spotConnecting = false;
            subscribedSpotSymbol = string.Empty;
            while (spotTrades.TryDequeue(out _)) { }
        }
    }
}
