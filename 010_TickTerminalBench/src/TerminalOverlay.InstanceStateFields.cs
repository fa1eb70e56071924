/*
 * Holds the per-instance state of the overlay component as one part of a partial class. It has no
 * methods, but every field is visible to all other parts of the class. The RequireComponent
 * attribute makes Unity add an ExchangeLatencyMonitor to any GameObject that receives this
 * component. Text boxes are stored as strings, and several have a numeric twin with a matching
 * default. Cache fields start at -1, long.MinValue or an empty string, values set apart from the
 * ones they are later meant to record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Lynx.Trading;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    [RequireComponent(typeof(ExchangeLatencyMonitor))]
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Entered or selected texts for the BingX panels. Each starts empty rather than null, so
        /// string operations on it work before any input.
        /// </summary>
        private string bingxUnknownProtectionId = "";
        private string bingxHistorySymbol = "";
        private string bingxHistoryFrom = "";
        private string bingxHistoryTo = "";
        private string bingxHistorySelected = "";
        /// <summary>
        /// Keyed by a long. Each entry carries an instrument key and a price together as a named
        /// tuple, so both are stored and removed as one unit.
        /// </summary>
        private readonly Dictionary<long, (InstrumentKey Key, double Price)> bingxSignalCloses = new();
        private string bingxUniverseStatus = "Hot Universe OFF";
        /// <summary>
        /// Starts at -1, below any frame number, so it cannot match a real frame before one is
        /// stored.
        /// </summary>
        private int bingxSlotPreviewFrame = -1;
        private readonly BookDynamics bookDynamics = new();
        /// <summary>
        /// The capacity of 2048 is only the initial allocation. The list grows past it if more
        /// trades are added.
        /// </summary>
        private readonly List<DumpIndicatorsV3.Trade> dynamicsTrades = new(2048);
        /// <summary>
        /// The text and the numeric value both default to 15. If one default is changed, the other
        /// must be changed with it, or the box and the value disagree on first draw.
        /// </summary>
        private string coinTradesMinutesText = "15";
        private int coinTradesMinutes = 15;
        /// <summary>
        /// Starts at long.MinValue so that no stored hash equals it before the first group list is
        /// built.
        /// </summary>
        private long coinTradesCacheHash = long.MinValue;
        private List<CoinTrades.Group> coinTradeGroups = new();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive and culture-independent, so "abc" and "ABC"
        /// count as two entries.
        /// </summary>
        private readonly HashSet<string> expandedCoinTrades = new(StringComparer.Ordinal);
        private readonly List<(CoinTrades.Group Group, int TradeIndex)> coinTradeRows = new();
        private string connectionSearch = "";
        private string connectionActionNotice = "";
        private int connectionDetailTab = 2;
        /// <summary>
        /// Fixed at two entries, so only indexes 0 and 1 are valid. Any other index throws
        /// IndexOutOfRangeException.
        /// </summary>
        private readonly bool[] connectionSelection = new bool[2];
        private bool connectionAutoRefresh = true;
        private readonly List<ConnectionStatusRow> connectionEvents = new();
        private readonly Dictionary<string, Texture2D> connectionIcons = new();
        private readonly Dictionary<OrderKey, string> contractOrderQuantities = new();
        private readonly HashSet<OrderKey> contractOrderEdits = new();
        private readonly Dictionary<OrderKey, string> contractOrderNotices = new();
        /// <summary>
        /// Maps one OrderKey to another, so a key can be used both as a lookup and as a stored
        /// value.
        /// </summary>
        private readonly Dictionary<OrderKey, OrderKey> contractQuantityCommands = new();
        private string contractProtectionTrigger = "";
        /// <summary>
        /// Paper-trading defaults kept as text, as entered: opening balance 1000, leverage 10, risk
        /// ceiling 10000.
        /// </summary>
        private string paperOpeningBalance = "1000";
        private string paperLeverage = "10";
        private string paperRiskCeiling = "10000";
        private readonly DecisionIndicators decisions = new();
        private readonly ScopedEntryIndicators scopedEntry = new();
        private readonly ScopedExitIndicators scopedExit = new();
        /// <summary>
        /// Not readonly, unlike the indicator objects above it, so the whole snapshot and history
        /// can be replaced by a new instance.
        /// </summary>
        private DecisionIndicators.Snapshot decisionSnapshot = new();
        private DecisionIndicators.History decisionHistory = new();
        private string decisionDebugText = "Waiting for data";
        private readonly Dictionary<string, string> decisionFieldText = new();
        private readonly Dictionary<InstrumentKey, DynamicDumpDepth.Estimate> signalDumpSeeds = new();
        private readonly DumpIndicatorsV3 dumpV3 = new();
        private readonly ScopedDumpDataset dumpOutcomes = new();
        /// <summary>
        /// A capacity of 12000 is only the initial allocation. It avoids regrowth up to that count,
        /// but the list can hold more.
        /// </summary>
        private readonly List<DumpIndicatorsV3.Trade> dumpV3Trades = new(12000);
        private DumpIndicatorsV3.Snapshot dumpV3Snapshot = new();
        /// <summary>
        /// Defaults to true, just as bybitUseTestnet does further down.
        /// </summary>
        private bool bingxUseVst = true;
        /// <summary>
        /// Entered credential texts. Each starts as string.Empty.
        /// </summary>
        private string bingxApiKeyText = string.Empty;
        private string bingxSecretText = string.Empty;
        private string bingxUiStatus = string.Empty;
        private string bingxProfileWarning = string.Empty;
        private readonly Dictionary<string, Texture2D> roadmapIcons = new();
        private readonly Dictionary<string, Texture2D> indicatorIcons = new();
        /// <summary>
        /// Starts as a shared empty array, so the field is never null before a real list is
        /// assigned.
        /// </summary>
        private IReadOnlyList<LegacyStrategyFileReview> legacyReviewFiles = Array.Empty<LegacyStrategyFileReview>();
        /// <summary>
        /// An internal, non-readonly delegate that any code in the assembly can replace. By default
        /// it passes the string to Unity's Application.OpenURL.
        /// </summary>
        internal Action<string> OpenLicensePlans = UnityEngine.Application.OpenURL;
        private string loginCodeEmail = string.Empty;
        private readonly TerminalLoginWindow loginWindow = new();
        private readonly Dictionary<string, ManualDumpState> manualDumps = new(StringComparer.Ordinal);
        private readonly List<string> expiredManualDumps = new();
        private float myLynxHeight = 1400f;
        private string liveHistoryFilter = "All";
        private readonly PendingContractInput<CapturedContractInput> pendingContractInput = new();
        /// <summary>
        /// Each of these cache keys starts at -1 until a count, period, mode or metric is stored
        /// alongside extraSeriesCache.
        /// </summary>
        private int extraCount = -1;
        private int extraPeriod = -1;
        private int extraMode = -1;
        private readonly List<float> extraSeriesCache = new();
        private int extraSeriesMetric = -1;
        private int extraSeriesCount = -1;
        private int extraSeriesPeriod = -1;
        private int extraSeriesMode = -1;
        private readonly HashSet<string> profitDaysProtectionAttempted = new(StringComparer.Ordinal);
        /// <summary>
        /// A FIFO queue of trades waiting for regret metrics, each with its cache key and the path of
        /// its chart snapshot file.
        /// </summary>
        private readonly Queue<(string key, string snapshot, TradeStateSimulator.TradeRecord record)> regretQueue = new();
        private readonly HashSet<string> regretPending = new(StringComparer.Ordinal);
        private string signalPresetNotice = "";
        private string signalSearch = "";
        private readonly Dictionary<string, Texture2D> signalDashboardIcons = new();
        private bool smartTradeEnabled = true;
        /// <summary>
        /// The float thresholds and their text boxes both start at 30. These pairs must be changed
        /// together.
        /// </summary>
        private float smartTradeEntryThreshold = 30f;
        private float smartTradeExitThreshold = 30f;
        private string smartTradeEntryText = "30";
        private string smartTradeExitText = "30";
        private int soundsSelected = -1;
        private string soundsNotice = "Changes to event settings require Apply.";
        /// <summary>
        /// A fixed buffer of 48 floats, allocated once for the whole lifetime of the component.
        /// </summary>
        private readonly float[] soundWave = new float[48];
        private string viewedArchiveName = "";
        private int statsSourceFrame = -1;
        private int statsHistoryPageSize = 10;
        private string statsHistoryExchange = "";
        private string statsHistoryAccount = "";
        private string statsHistorySymbol = "";
        private string statsHistoryOpenSelect = "";
        private string statsHistoryExportMessage = "";
        /// <summary>
        /// A multiplier that starts at 1, the neutral value.
        /// </summary>
        private float statsHistoryStretch = 1f;
        /// <summary>
        /// The display strings start as placeholders ("—", "--" or "0") until real values are
        /// written.
        /// </summary>
        private string statsPnlPercent = "—";
        private readonly List<DumpIndicatorsV3.Trade> sweepTrades = new(12000);
        private readonly Dictionary<string, string> sweepFields = new(StringComparer.Ordinal);
        private string sweepLastOutcome = "—";
        private int summaryHistoryCount = -1;
        private string summaryWr = "--";
        private string summaryPnl = "--";
        private string summaryTrades = "0";
        private string tabMovePrice = "";
        private string tabProtectionPrice = "";
        private string tabExitQuantity = "0";
        private string tabExitPrice = "";
        private string tabEntryLimitPrice = "";
        private readonly Dictionary<string, int> accountPositionDisplayIds = new();
        private float testingHeight = 900f;
        private float testingDetailsHeight = 800f;
        private float testingLastDraw = -100f;
        private float tradeDashboardHeight = 1200f;
        private readonly Dictionary<string, Texture2D> tradeSettingsIcons = new();
        private readonly Dictionary<string, float> tradeCardHeights = new();
        private readonly TradingEnableOperation tradingEnableOperation = new();
        private string trainingReceipt = "";
        private string trainingPayer = "";
        private float controlHeight = 32f;
        private float compactControlHeight = 30f;
        private float labelHeight = 20f;
        /// <summary>
        /// One builder per overlay. Its capacity of 512 characters is only an initial size.
        /// </summary>
        private readonly StringBuilder builder = new(512);
        /// <summary>
        /// ConcurrentQueue allows enqueue and dequeue from different threads without extra locking.
        /// A reader must use TryDequeue, because the queue may be empty.
        /// </summary>
        private readonly ConcurrentQueue<SymbolLookupResult> symbolLookupResults = new();
        private readonly ConcurrentQueue<SymbolLookupResult> slotLookupResults = new();
        private readonly ConcurrentQueue<SlotPickCacheResult> slotPickCacheResults = new();
        /// <summary>
        /// Two lists, each pre-sized for 16 entries. Only indexes 0 and 1 exist.
        /// </summary>
        private readonly List<string>[] slotPickCandidateCache = { new List<string>(16), new List<string>(16) };
        private string symbolSearch = string.Empty;
        private string symbolSearchStatus = string.Empty;
        private string priceGridPercentText = string.Empty;
        private string tpPercentText = string.Empty;
        private string slPercentText = string.Empty;
        private string limitSlPercentText = string.Empty;
        private string orderMarginText = string.Empty;
        private string leverageText = string.Empty;
        /// <summary>
        /// Status texts start in their cold state, before any readiness is reported.
        /// </summary>
        private string cacheServiceStatus = "COLD";
        private string cacheServiceUrl = DefaultMarketCacheServiceUrl;
        private string universeStatus = "UNIVERSE COLD";
        private readonly Dictionary<string, string> symbolUniverse = new();
        private readonly Dictionary<string, UniverseReadinessRow> universeReadinessBySymbol = new(StringComparer.Ordinal);
        private readonly List<string> tradeUniverseSymbols = new(32);
        private readonly List<string> watchUniverseSymbols = new(128);
        private readonly List<UniverseWarmupObservation> universeWarmupObservations = new(128);
        private readonly List<string> autoTestOpenSymbols = new(4);
        private readonly TerminalReadinessAggregator terminalReadinessAggregator = new();
        /// <summary>
        /// Not readonly, unlike the latch below, so the monitor can be replaced by a new instance.
        /// </summary>
        private CacheServiceHealthMonitor cacheHealthMonitor = new();
        /// <summary>
        /// The latch is built once with fixed constructor arguments and cannot be swapped
        /// afterwards.
        /// </summary>
        private readonly CacheAvailabilityLatch cacheAvailabilityLatch = new(3, 10000L);
        private string readinessPrimaryText = "COLD 0/0";
        private string readinessDetailText = "WAITING FOR CACHE";
        private bool historyUseCloseDate = true;
        private string historyFromText = string.Empty;
        private string historyToText = string.Empty;
        private string historyFilterText = string.Empty;
        private string historyFilter2Text = string.Empty;
        private float tradeSettingsContentHeight = 1400f;
        private string globalSignalBlackList = string.Empty;
        private string globalSignalWhiteList = string.Empty;
        private bool signalHotUniverseOnly = true;
        /// <summary>
        /// Starts at -1 so that no real revision number matches it before the first one is stored.
        /// </summary>
        private int signalDetectorUniverseRevision = -1;
        /// <summary>
        /// Starts equal to signalHotUniverseOnly. Both default to true, so a comparison of the two
        /// sees no change at start.
        /// </summary>
        private bool lastSignalHotUniverseOnly = true;
        private string coinFilterText = string.Empty;
        /// <summary>
        /// Start time fields default to -999, far below any non-negative time reading.
        /// </summary>
        private float symbolLookupStartedAt = -999f;
        private float slotLookupStartedAt = -999f;
        /// <summary>
        /// -1 means no slot index, since valid indexes start at 0.
        /// </summary>
        private int openSlotMenuIndex = -1;
        private string slotPickCacheStatus = "SLOTS COLD";
        /// <summary>
        /// Per-slot arrays, each with exactly two entries. The same index refers to the same slot
        /// in the symbol, refresh-time and hot-snapshot arrays.
        /// </summary>
        private readonly string[] slotPrewarmSymbols = { string.Empty, string.Empty };
        private readonly float[] nextSlotPrewarmRefreshTimes = new float[2];
        private readonly float[] nextSlotPrewarmHotSnapshotTimes = new float[2];
        private string pendingSlotOpenSymbol = string.Empty;
        private float pendingSlotOpenStartedAt = -999f;
        private int hoveredEmptySlotIndex = -1;
        private string hoveredEmptySlotSymbol = string.Empty;
        private int lockedEmptySlotPreviewIndex = -1;
        private string lockedEmptySlotPreviewSymbol = string.Empty;
        private float lockedEmptySlotPreviewStartedAt = -999f;
        private string lastAutoSymbolLookup = string.Empty;
        private string previousSymbolSearch = string.Empty;
        private string lastWindowTitle = string.Empty;
        private int pendingCloseSymbolIndex = -1;
        private string pendingCloseSymbol = string.Empty;
        private float lastSignalAutoOpenTime = -999f;
        private readonly Dictionary<string, SignalTabBlink> signalTabBlinks = new();
        private readonly Dictionary<string, ClosedTradeTabNotice> closedTradeTabNotices = new();
        private readonly Dictionary<string, float> autoCloseTabTimes = new();
        private readonly HashSet<string> pinnedTabs = new();
        private readonly List<SignalDetectConfig> signalDetects = new();
        private readonly List<SignalDetectHit> signalDetectHits = new();
        /// <summary>
        /// Fixed label sets. A stored selection index refers to a position in these arrays, so
        /// reordering them changes what saved indexes mean.
        /// </summary>
        private readonly string[] signalSoundKinds = { "Soft", "Pulse", "Bell", "Click" };
        private readonly string[] signalListModeLabels = { "Black", "White" };
        private readonly string[] chartLimitPolicyLabels = { "Block", "FIFO" };
        private readonly string[] emptySlotModeLabels = { "ACTIVE", "DUMP" };
        private readonly string[] historyPeriodLabels = { "All", "Today", "Yesterday", "Week", "Month" };
        /// <summary>
        /// Seven tabs in display order. A selected index of 0 through 6 maps to these labels.
        /// </summary>
        private readonly string[] workspaceTabLabels = { "STATS", "SIGNALS", "TRADE SETTINGS", "INDICATORS", "CONNECTIONS", "SOUNDS", "HOTKEYS" };
        /// <summary>
        /// Thirty-three chart names. Their order fixes which index each metric label uses.
        /// </summary>
        private readonly string[] performanceChartLabels = {"TRADES", "WIN RATE", "PROFIT FACTOR", "NET", "GROSS PROFIT", "GROSS LOSS", "AVG NET", "AVG WIN", "AVG LOSS", "EXPECTANCY", "FEES", "FEE SHARE", "AVG DURATION", "WINS / LOSSES", "BALANCE", "ENTRY REBOUND", "ENTRY PRESSURE", "ENTRY QUALITY", "EXIT REBOUND", "EXIT PRESSURE", "EXIT QUALITY", "ENTRY REGRET", "EXIT REGRET", "REGRET EFFECT", "STAT PLUS", "STAT MINUS", "30D PROJECTION", "AVG DISCIPLINE", "WORST TILT", "TILT LOSS", "PNL %", "MAX DD", "L / (L+M)"};

        /// <summary>
        /// Pre-sized for 512 values, which is only an initial capacity.
        /// </summary>
        private readonly List<float> performanceChartValues = new(512);
        private readonly Dictionary<string, RegretMetricSnapshot> regretMetricCache = new(StringComparer.Ordinal);
        private string trailingActivationText = string.Empty;
        private string trailingDistanceText = string.Empty;
        private string tpDecayAfterText = string.Empty;
        private string tpDecayToText = string.Empty;
        private string tpDecayDurationText = string.Empty;
        private string smartSlLookbackText = string.Empty;
        private string smartSlBufferText = string.Empty;
        private string smartSlMaxRiskText = string.Empty;
        private string bybitApiKeyText = string.Empty;
        private string bybitApiSecretText = string.Empty;
        private string authServiceUrlText = string.Empty;
        private string authEmailText = string.Empty;
        private string authCodeText = string.Empty;
        private string authFlowStatusText = string.Empty;
        private string authDevCodeText = string.Empty;
        private string licenseKeyText = string.Empty;
        private bool bybitUseTestnet = true;
        private string spotTradeSymbolText = string.Empty;
        /// <summary>
        /// Both default to 7. The numeric limit and its text box must stay in step.
        /// </summary>
        private int maxOpenCharts = 7;
        private string maxOpenChartsText = "7";
        /// <summary>
        /// Starts as a shared empty array, so it holds zero samples until a list is assigned.
        /// </summary>
        private string[] availableSoundSamples = Array.Empty<string>();
        /// <summary>
        /// The settings stores are not readonly, so each can be replaced as a whole instance.
        /// </summary>
        private SoundSettingsStore soundSettings = new();
        private RuntimeModeSettingsStore runtimeModeSettings = new();
        private string cachedScamMetricSymbol = string.Empty;
        private string cachedDumpQualityV2Symbol = string.Empty;
        private string cachedReboundQualityV2Key = string.Empty;
        private string cachedReboundMetricSymbol = string.Empty;
        private string cachedExitPressureKey = string.Empty;
        /// <summary>
        /// Counts start at -1, which no real trade count can equal.
        /// </summary>
        private int cachedTiltRiskTradeCount = -1;
        private int cachedTiltRiskActiveCount = -1;
        private readonly FeedQualityLamp feedQualityLamp = new();
        /// <summary>
        /// Starts at -1, below any real revision, so no stored revision matches it at start.
        /// </summary>
        private int soundLibraryRevision = -1;
    }
}
