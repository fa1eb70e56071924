/*
 * Holds the state behind an immediate-mode overlay: scroll positions, cached GUIStyles and
 * textures, refresh deadlines, in-flight flags, pending tasks, and fixed lookup tables such as
 * hotkey guides, sound titles and normalized artwork regions. Public fields hold the scene
 * components the overlay reads from. Static fields keep values that every instance shares. The one
 * drawing routine builds the account footer on each call. It takes the selected tab and asks the
 * exchange sessions object for that tab's account view. It passes that view, the balance-hidden
 * setting and a gated live price to a footer view, then lays out, reformats and colours one cell
 * per value. Two Windows imports read the active window handle and set a window title.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine.UI;

namespace TickTerminalBench
{
    [RequireComponent(typeof(ExchangeLatencyMonitor))]
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Internal delegate field. It stays null until something assigns it, so any caller must
        /// check for null before invoking it.
        /// </summary>
        internal Action ArchiveConfirmedOverride;
/// <summary>
/// Nullable, so it has three states. Null is distinct from an explicit false and needs .Value,
/// GetValueOrDefault or a comparison before it can be used as a plain condition.
/// </summary>
private bool? balanceHidden;
private bool showBingxAccountDetails;
private int bingxHistoryPeriod;
private int bingxAccountSection;
private Vector2 bingxRecoveryScroll;
private bool bingxHistoryConfirmedOnly;
private Vector2 bingxHistoryScroll, bingxFillScroll, bingxHistoryPageScroll;
private Lynx.Trading.ClosedTradeHistory bingxHistoryView;
/// <summary>
/// Typed as object, so this field accepts any source without a compile-time check of its type.
/// </summary>
private object bingxHistorySource;
private string bingxHistoryCacheKey;
private long bingxHotkeyTabId;
private string bingxHotkeyNotice;
private float bingxHotkeyNoticeUntil;
private string marketEntryState;
private string marketEntrySymbol;
/// <summary>
/// Internal rather than private, so any code in the assembly can read or set this in-flight flag.
/// </summary>
internal bool chartEntryInFlight;
private bool bingxSignalsEnabled;
private bool bingxCapacityPending;
private int bingxOpenRevision;
/// <summary>
/// Assignable delegate that takes an instrument key and a CancellationToken and returns a task of
/// signal capacity. Whatever is assigned decides how capacity is fetched. The token lets a caller
/// give up on a probe without waiting for it, and the field is null until assigned.
/// </summary>
internal Func<Lynx.Trading.InstrumentKey, System.Threading.CancellationToken, Task<TickTerminalBench.BingX.BingXSignalCapacity>> CapacityProbe;
private SignalDetector bingxSignalDetector;
private bool bingxHotUniverseOnly;
private bool bingxUniversePending;
private float nextBingXUniverse;
private string bingxUniverseError;
private CacheStreamHistorySource.SignalUniverse bingxUniverse;
/// <summary>
/// Keyed by InstrumentKey with the default comparer, so lookups depend on that type's Equals and
/// GetHashCode. Adding a key twice with the indexer overwrites the entry, while Add throws.
/// </summary>
private Dictionary<Lynx.Trading.InstrumentKey, string> bingxUniverseMap;
private CacheStreamHistorySource.ActiveMarket bingxSlotActivity;
private List<Lynx.Trading.InstrumentKey> bingxSlotPreview;
/// <summary>
/// Five labels in which index 0 and index 4 both read "Normal". A display of index 0 and a display
/// of index 4 therefore look the same.
/// </summary>
private static readonly string[] MotionBandLabels = { "Normal", "Liquidity poor", "Manipulated", "Slow movement", "Normal" };
private float nextBookDynamics;
private string dynamicsContext;
private UnityEngine.Texture2D dynamicsTexture;
/// <summary>
/// Color32 buffer of the kind Texture2D.SetPixels32 accepts. Its length has to match the texture's
/// width times height for a whole-texture upload.
/// </summary>
private Color32[] dynamicsPixels;
private long dynamicsTextureTime;
/// <summary>
/// Static, so a single screen rectangle is shared by every overlay instance and outlives any one
/// frame.
/// </summary>
private static Rect bookDynamicsScreenRect;
/// <summary>
/// Both line colours use alpha 0.96, so lines drawn with them let a little of the background show
/// through.
/// </summary>
private static readonly Color FlowLine = new Color(0.93f, 0.95f, 0.98f, 0.96f);
private static readonly Color BookLine = new Color(0.31f, 0.63f, 1f, 0.96f);
private string canvasMetricContext;
private string canvasVolumeText;
private string canvasRateText;
private string canvasMetricTooltip;
private float nextCanvasMetricUpdate;
private GUIStyle feedMetricStyle;
private string chaseOffsetText, chaseRiseText, chaseTimeoutText;
private bool coinTradesEnabled;
private bool coinTradesPrefsLoaded;
private Vector2 connectionApiScroll;
private static readonly Color connectionsCyan = new Color(0.73f, 0.94f, 1f, 1f);
private static readonly Color connectionsGreen = new Color(0.55f, 0.91f, 0.65f, 1f);
private GUIStyle connectionsMutedStyle, connectionsTextStyle, connectionsCopyStyle, connectionsValueStyle, connectionsTitleStyle;
private int connectionExchangeFilter;
private int connectionStateFilter;
private int connectionEnvironmentFilter;
private bool connectionBulkBusy;
private bool connectionConsoleInitialized;
private Vector2 connectionTableScroll;
private Vector2 connectionsScroll;
private GUIStyle connectionTitle, connectionValue, connectionHeading, connectionCopy;
private bool showConnectionSecret;
private bool showConnectionLicense;
private string lastConnectionStatus, lastConnectionLicense, lastConnectionMode;
private string lastBingxConnectionStatus;
private Texture2D connectionsArtwork;
private bool connectionsArtworkLoaded;
/// <summary>
/// Artwork regions in normalized texture coordinates: x, y, width and height as fractions of the
/// texture. Keys use ordinal comparison, so lookups must match exactly, lower case included;
/// "Bybit" would not find "bybit". The "add" entry is written as ratios rather than decimals but
/// evaluates to fractions like the rest.
/// </summary>
private static readonly Dictionary<string, Rect> ConnectionsArtworkRegions = new Dictionary<string, Rect>(StringComparer.Ordinal)
{
    ["bybit"] = new Rect(0.0351f, 0.0793f, 0.1621f, 0.7519f),
    ["binance"] = new Rect(0.2145f, 0.0948f, 0.1621f, 0.7502f),
    ["bingx"] = new Rect(0.3894f, 0.0904f, 0.1621f, 0.7502f),
    ["okx"] = new Rect(0.5292f, 0.1104f, 0.1621f, 0.7500f),
    ["add"] = new Rect(6702f / 8192f, 3044f / 8192f, 956f / 8192f, 1024f / 4096f),
    ["setup"] = new Rect(0.7959f, 0.0545f, 0.1165f, 0.8687f)
};
        private bool contractConfigurationSubmitting;
        private string contractConfigurationNotice;
private long contractConfigurationTabId;
private bool contractAccountModesOpen;
private string contractProtectionNotice;
/// <summary>
/// Value of the trigger basis chosen for protection orders. As an enum field it starts at that
/// type's zero member until it is set.
/// </summary>
private Lynx.Trading.Contracts.ProtectionTriggerBasis contractProtectionBasis;
private Vector2 contractProtectionScroll;
private long contractProtectionTabId;
private bool contractProtectionSubmitting;
private bool contractStrategySubmitting;
private ScopedEntryIndicators.Result bingxEntryDecision;
private ScopedExitIndicators.Result bingxExitDecision;
        private string decisionHistorySymbol;
        private string decisionHistoryPolicy;
        private string decisionLogPath;
        private string decisionSettingsMessage;
        private float nextDecisionHistory;
        private float nextDecisionLog;
private string lastDecisionState;
private bool showDecisionDebug;
private bool showDecisionSettings;
private Vector2 decisionDebugScroll, decisionSettingsScroll;
private DecisionSettings decisionDraft;
private string decisionFieldError;
        private static Rect decisionDetailsScreenRect;
/// <summary>
/// Static, so one open-or-closed state is shared by every instance of the overlay.
/// </summary>
private static bool decisionModalOpen;
private GUIStyle detectNameStyle;
private static Texture2D dropHighTriangle;
private Lynx.Trading.InstrumentKey dumpDatasetInstrument;
private int dumpDatasetSession;
/// <summary>
/// A Task kept in a field outlives the frame that started it. Reading its Result before it
/// completes would block the calling thread, including a GUI draw.
/// </summary>
private Task<List<ScopedDumpDataset.Row>> dumpDatasetTask;
private string dumpV3Context;
private string dumpDatasetPath;
private string dumpCensor;
private float nextDumpV3, nextDumpRecord;
private long dumpV3TradesObservedAt;
private bool dumpV3TradesComplete;
        private bool exchangeConnectionPicker, showBingxConnection, bingxConnectInFlight;
private TerminalExchangeSessions bingxRoot;
private ExchangeRoadmapVotes roadmapVotes;
private string roadmapNotice;
private int connectionDetailExchange;
private GUIStyle exchangeBadgeStyle;
private Vector2 hotkeysScroll;
private Texture2D hotkeysArtwork;
private bool hotkeysArtworkLoaded;
private GUIStyle hotkeyBadge, hotkeyDescription;
private HotkeyGuideRow selectedHotkey;
private static readonly Color HotkeyCyan = new Color(0.73f, 0.94f, 1f, 1f);
/// <summary>
/// Four read-only guide tables are declared in one statement with the same element type. Rows keep
/// the written order. Some bindings appear in more than one table, such as Shift+Q and Shift+Del,
/// and the same action can have different keys in different tables, such as Copy visible chart as
/// PNG. Editing one table leaves the others unchanged.
/// </summary>
private static readonly HotkeyGuideRow[] TradingHotkeyGuide =
{
    new HotkeyGuideRow("Ctrl+A", "Next account page / Close active tab"),
    new HotkeyGuideRow("Ctrl+C", "Copy balance and unrealized PnL"),
    new HotkeyGuideRow("Ctrl+D", "Delete all simulated tabs"),
    new HotkeyGuideRow("Ctrl+F", "Open search"),
    new HotkeyGuideRow("Ctrl+I", "Show Account & Positions"),
    new HotkeyGuideRow("Ctrl+L", "Open Account Security"),
    new HotkeyGuideRow("Ctrl+M", "Add to Signals"),
    new HotkeyGuideRow("Ctrl+P", "Open Performance window"),
    new HotkeyGuideRow("Ctrl+R", "Show Analytics"),
    new HotkeyGuideRow("Ctrl+S", "Toggle Detect"),
    new HotkeyGuideRow("Ctrl+T", "Open Settings"),
    new HotkeyGuideRow("Ctrl+U", "Expand logo / Open Lynx dashboard"),
    new HotkeyGuideRow("Ctrl+1", "Open Home"),
    new HotkeyGuideRow("Ctrl+2", "Trading Visual / Restore trading layout"),
    new HotkeyGuideRow("Ctrl+3", "Cvetnoe / Account-Positions sidebar then history"),
    new HotkeyGuideRow("Ctrl+7", "Ajour / Chart fullscreen-idle toggle"),
    new HotkeyGuideRow("Ctrl+8", "Isogame / Signal-workspace fullscreen"),
    new HotkeyGuideRow("Ctrl+Z", "Close result summary"),
    new HotkeyGuideRow("Ctrl+Shift+Cvetnoe", "Account-Positions, Orders, then Ledger"),
    new HotkeyGuideRow("Shift+A", "Previous account page"),
    new HotkeyGuideRow("Shift+E", "Reopen last closed tab / Restore last active closed tab / Reopen last archive"),
    new HotkeyGuideRow("Shift+G", "Show OHLCV"),
    new HotkeyGuideRow("Shift+H", "Show Decisions"),
    new HotkeyGuideRow("Shift+K", "Show Rates"),
    new HotkeyGuideRow("Shift+L", "Timers and Ledger coin filter from Symbol History"),
    new HotkeyGuideRow("Shift+O", "Show Orders"),
    new HotkeyGuideRow("Shift+V", "Show Volume Profile"),
    new HotkeyGuideRow("Shift+Q", "Copy visible symbol"),
    new HotkeyGuideRow("Shift+N", "Next account slot"),
    new HotkeyGuideRow("Shift+P", "Previous account slot"),
    new HotkeyGuideRow("Shift+W", "Enter and draw Delete Studio"),
    new HotkeyGuideRow("Shift+T", "Test cache interval and clear source"),
    new HotkeyGuideRow("Shift+R", "Reconnect public feed or AUTOTEST"),
    new HotkeyGuideRow("Shift+S", "Symbol Spike Detector (adjacent Last/24h)"),
    new HotkeyGuideRow("Shift+Z", "Clear temporary detector watches and highlights"),
    new HotkeyGuideRow("Shift+F", "Experimental all-window detector (adjacent Last/24h)"),
    new HotkeyGuideRow("Shift+B", "Toggle Smart Trade / Limit and clear preparation"),
    new HotkeyGuideRow("Shift+X", "Cancel all opened orders with confirmation"),
    new HotkeyGuideRow("Shift+C", "Close all open positions with confirmation"),
    new HotkeyGuideRow("Shift+D", "Copy visible chart as PNG"),
    new HotkeyGuideRow("Shift+Del", "Delete visible chart fragment")
}, ChartHotkeyGuide =
{
    new HotkeyGuideRow("Ctrl+G", "Copy visible chart as PNG"),
    new HotkeyGuideRow("Ctrl+H", "Copy visible symbol"),
    new HotkeyGuideRow("Ctrl+PageUp", "Zoom in"),
    new HotkeyGuideRow("Ctrl+PageDown", "Zoom out"),
    new HotkeyGuideRow("Ctrl+Home", "Center around the last price"),
    new HotkeyGuideRow("Ctrl+End", "Return to the latest chart data"),
    new HotkeyGuideRow("Ctrl+Up", "Switch the upper chart selector down"),
    new HotkeyGuideRow("Ctrl+Down", "Switch the upper chart selector up"),
    new HotkeyGuideRow("Ctrl+Left", "Move through the visible chart"),
    new HotkeyGuideRow("Ctrl+Right", "Move through the visible chart"),
    new HotkeyGuideRow("Shift+Del", "Delete the visible chart fragment"),
    new HotkeyGuideRow("Shift+G", "Show OHLCV"),
    new HotkeyGuideRow("Shift+H", "Show Decisions"),
    new HotkeyGuideRow("Shift+K", "Show Rates"),
    new HotkeyGuideRow("Shift+L", "Timers and Ledger from Symbol History"),
    new HotkeyGuideRow("Shift+O", "Show Orders"),
    new HotkeyGuideRow("Shift+V", "Show Volume Profile"),
    new HotkeyGuideRow("Shift+Q", "Copy visible symbol")
}, SearchHotkeyGuide =
{
    new HotkeyGuideRow("Ctrl+I", "Apply the coin namespace at the cursor"),
    new HotkeyGuideRow("Ctrl+O", "Open Correct order and history for the selected tab"),
    new HotkeyGuideRow("Shift+Q", "Copy symbol under the cursor")
}, DepthHotkeyGuide =
{
    new HotkeyGuideRow("Shift+Q", "Copy symbol under the cursor")
};
/// <summary>
/// Two normalized artwork regions indexed by position, so any code reading them by index relies on
/// this order.
/// </summary>
private static readonly Rect[] HotkeyArtworkRegions =
{
    new Rect(0.0486f, 0.0414f, 0.0825f, 0.1568f),
    new Rect(0.5600f, 0.0735f, 0.3964f, 0.6780f)
};
    private GUIStyle indicatorOnSwitch, indicatorOffSwitch;
private Texture2D indicatorsArtwork;
private bool indicatorsArtworkLoaded;
/// <summary>
/// Same normalized-region layout and ordinal key matching as the other artwork tables. Keys are
/// lower-case, underscore-separated identifiers.
/// </summary>
private static readonly Dictionary<string, Rect> IndicatorsArtworkRegions = new Dictionary<string, Rect>(StringComparer.Ordinal)
{
    ["dark_pool_orbit"] = new Rect(0.0359f, 0.0313f, 0.2273f, 0.4141f),
    ["linear_regression"] = new Rect(0.2646f, 0.0352f, 0.1111f, 0.4062f),
    ["order_flow_levels"] = new Rect(0.3757f, 0.0328f, 0.2368f, 0.4141f),
    ["gap_up_prices"] = new Rect(0.6180f, 0.0313f, 0.1955f, 0.4141f),
    ["limit_orders_gap_alert"] = new Rect(0.0405f, 0.5000f, 0.1494f, 0.4141f),
    ["agent_tilt_detector"] = new Rect(0.1985f, 0.4980f, 0.1539f, 0.4121f),
    ["gradient_volume_profile"] = new Rect(0.3533f, 0.5000f, 0.2551f, 0.4102f),
    ["gearbox"] = new Rect(0.6174f, 0.4980f, 0.0386f, 0.4121f)
};
        private Vector2 indicatorsSettingsScroll;
    private GUIStyle indicatorDescription;
        /// <summary>
        /// Nullable visibility toggles. In each of them null is a state of its own, separate from
        /// hidden.
        /// </summary>
        private bool? bookDynamicsVisible;
        private bool? classicVisible;
        private bool? sellPressureVisible;
        private bool? gapsVisible;
private bool? tiltVisible;
private bool showLegacyStrategyReview;
/// <summary>
/// Nullable value of the trading context, so HasValue separates no selection from a default
/// context.
/// </summary>
private Lynx.Trading.TradingContext? legacyReviewContext;
private Vector2 legacyReviewScroll;
private string legacyReviewNotice;
/// <summary>
/// As a const, its value is copied into every use site when the code is compiled. Changing it takes
/// effect only after dependent code is rebuilt.
/// </summary>
internal const string LicensePlansUrl = "https://plans.example/pricing";
private double upgradeRequestedNotional;
private float upgradeOrderLimit;
private string upgradeLinkError;
private Vector2 upgradeMessageScroll;
private bool loginCodeSent;
private bool loginFocusCode;
private bool loginFieldsInitialized;
private float loginResendAt;
private Texture2D loginLogo;
private GUIStyle loginTitle, loginCopy, loginField, loginPlaceholder, loginButton, loginLink, loginBrand, loginSmall;
private int loginInputTraceCount;
        private GUIStyle manualDumpStyle;
        private bool searchBingX;
private TerminalMarketRouter marketRouter;
private bool searchVenueMenuOpen;
private Rect searchVenueButton;
private Texture2D searchVenueChevron;
private MyLynxProfile myLynx;
private int myLynxFilter;
private Vector2 myLynxScroll;
private float myLynxHistoryY;
private string myLynxCopyNotice;
private GUIStyle lcTitle, lcNumber, lcBody, lcSmall, lcHeading;
private static readonly string[] LcFilters = { "In MyLynx", "Coin of Day" };
private MyLynxBilling myLynxBilling;
private string liveInviteNotice;
private LynxBillingSnapshot lastLiveSnapshot;
private static readonly string[] MemberFilters = { "Account", "This device", "Security", "History" };
private string orderDraftMargin, orderDraftLeverage, orderApplyNotice;
private bool orderApplyFailed;
/// <summary>
/// Compile-time constant of type long; the code here gives it no unit.
/// </summary>
private const long ContractInputLifetime = 3000;
        private PerformanceExtraMetrics performanceExtras;
        private float nextExtraRefresh;
        private Vector2 performanceMetricsScroll;
        private float nextExtraSeries;
        private double extraSeriesDeposit;
private string lastProfitDaysFeedback;
private bool profitDaysStartupChartRestored;
private string profitDaysRulesPreparationSymbol;
private float profitDaysRulesNextPreparation;
private string profitDaysSmartStopSymbol;
private decimal? profitDaysSmartStopPrice;
        /// <summary>
        /// Task of a named tuple, so the result carries either a snapshot or an error string in one
        /// value. regretWorkKey sits beside it as a string key for that work.
        /// </summary>
        private Task<(RegretMetricSnapshot metric, string error)> regretWork;
        private string regretWorkKey;
private string sizingFractionText, sizingCapText, sizingMarginText, sizingLeverageText, sizingCostsText;
private TickTerminalBench.BingX.BingXSizingPreview bingxSizingPreview;
private bool bingxSizingBusy;
private string bingxSizingNotice, bingxSizingPreviewStamp;
/// <summary>
/// Static busy flag, so a preset operation marked busy in one instance blocks the same check in
/// every instance.
/// </summary>
private static bool signalPresetBusy;
private bool signalPresetError;
private bool signalDashboardDrawing;
private Vector2 signalDashboardScroll;
private GUIStyle signalRowStyle, signalActionStyle;
private Texture2D signalArtwork;
private bool signalArtworkLoaded;
/// <summary>
/// Normalized artwork regions for the signal views, matched with ordinal comparison. Some regions
/// overlap, for example ledger_rules and rule_titles start at nearly the same point.
/// </summary>
private static readonly Dictionary<string, Rect> SignalArtworkRegions = new Dictionary<string, Rect>(StringComparer.Ordinal)
{
    ["search_trading"] = new Rect(0.0476f, 0.0566f, 0.4329f, 0.7861f),
    ["settings_trading"] = new Rect(0.5219f, 0.0566f, 0.4400f, 0.7861f),
    ["order_ledger"] = new Rect(0.0476f, 0.2559f, 0.4246f, 0.6250f),
    ["indicator_choice"] = new Rect(0.4659f, 0.2539f, 0.4829f, 0.6270f),
    ["detect_list"] = new Rect(0.0476f, 0.6348f, 0.4275f, 0.5290f),
    ["ledger_rules"] = new Rect(0.5024f, 0.3701f, 0.4938f, 0.4121f),
    ["rule_titles"] = new Rect(0.5000f, 0.3701f, 0.0273f, 0.2002f),
    ["rule_numbers"] = new Rect(0.4966f, 0.8418f, 0.0279f, 0.0942f)
};
private bool smartTradePrefsLoaded, smartTradeLimit;
private float smartTradeClickUntil;
private long smartTradeClickTab;
private DateTime smartTradeClickAt;
private long smartTradePressedTab;
private long smartTradePressedRevision;
private bool smartTradePressedLimit;
private bool smartTradePressedPosition;
private GUIStyle smartTradeCaption, smartTradeSymbol;
/// <summary>
/// Static rectangle and frame number kept together, so a stored rectangle can be tied to the frame
/// in which it was recorded.
/// </summary>
private static Rect smartTradeScreenRect;
private static int smartTradeScreenFrame;
private Vector2 soundsScroll;
        private Vector2 soundsSampleScroll;
        private Texture2D soundsArtwork;
        private bool soundsArtworkLoaded;
        private bool soundsPicker;
        private bool soundsDraftDirty;
        private string soundsDraftSample;
        private TerminalAudioEvent soundsDraft;
        private double soundsGlobalSaveAt;
        private static readonly Color SoundsCyan = new Color(0.735f, 0.943f, 1f, 1f);
        private AudioClip soundWaveClip;
        private GUIStyle soundsSliderTrack, soundsSliderThumb;
        /// <summary>
        /// Twenty-two titles. SoundDescriptions and SoundArtworkRegions also hold twenty-two
        /// entries each, in matching order, so an entry at one index in each describes one sound.
        /// Adding, removing or reordering a sound needs the same change in all three arrays, or an
        /// index taken from one will point at the wrong entry in another.
        /// </summary>
        private static readonly string[] SoundTitles =
        {
            "Startup",
            "Missing countdown",
            "Cancel arm",
            "Row create",
            "Row create triple",
            "Row delete",
            "Row delete triple",
            "Apply rules",
            "Close session",
            "Remove pair",
            "Precision",
            "Successful order",
            "Failed order",
            "Market launch",
            "Launch failure",
            "OHLCV reject",
            "Crossover alert",
            "PNL alert",
            "Range alert",
            "Route fatigue",
            "Exchange attention",
            "Local feed degradation"
        };
        /// <summary>
        /// Same length and order as SoundTitles. For example, index 11 pairs "Successful order"
        /// with "Order confirmed".
        /// </summary>
        private static readonly string[] SoundDescriptions =
        {
            "Startup intro and Home music",
            "Delete A02 orders and stop data",
            "Confirm Cancel All orders",
            "Open Trading Signals",
            "Leverage notice",
            "Confirm signal deletion",
            "Confirm account deletion",
            "Import order rules",
            "End learning session",
            "Select + Delete",
            "Open Delete Studio",
            "Order confirmed",
            "Order rejected",
            "Sigma terminal opens",
            "Sigma failure",
            "Signal distance changed",
            "Crossover event changed",
            "Profit threshold changed",
            "Supporter band changed",
            "Routing changed",
            "Exchange status changed",
            "Terminal data quality changed"
        };
        /// <summary>
        /// Normalized regions in SoundTitles order. Several of the later entries share the same
        /// 0.1113 by 0.2197 size and differ only in position.
        /// </summary>
        private static readonly Rect[] SoundArtworkRegions =
        {
            new Rect(0.0347f, 0.1123f, 0.0640f, 0.1895f),
            new Rect(0.1725f, 0.4902f, 0.0847f, 0.1480f),
            new Rect(0.0773f, 0.2119f, 0.0847f, 0.1514f),
            new Rect(0.3433f, 0.0728f, 0.0830f, 0.2090f),
            new Rect(0.1705f, 0.1689f, 0.1344f, 0.2764f),
            new Rect(0.4815f, 0.0996f, 0.1015f, 0.1958f),
            new Rect(0.3080f, 0.2598f, 0.1464f, 0.1958f),
            new Rect(0.5004f, 0.6494f, 0.1011f, 0.1663f),
            new Rect(0.6021f, 0.1196f, 0.0840f, 0.1865f),
            new Rect(0.6230f, 0.3672f, 0.0776f, 0.1865f),
            new Rect(0.2747f, 0.5547f, 0.0623f, 0.1899f),
            new Rect(0.2551f, 0.7490f, 0.1024f, 0.2231f),
            new Rect(0.4125f, 0.4473f, 0.1173f, 0.2559f),
            new Rect(0.1360f, 0.6914f, 0.1219f, 0.2081f),
            new Rect(0.2746f, 0.3027f, 0.0692f, 0.1899f),
            new Rect(0.8207f, 0.1099f, 0.1112f, 0.2197f),
            new Rect(0.7567f, 0.5783f, 0.1113f, 0.2197f),
            new Rect(0.8188f, 0.7764f, 0.1113f, 0.2197f),
            new Rect(0.4489f, 0.7300f, 0.1113f, 0.2197f),
            new Rect(0.6457f, 0.7090f, 0.1113f, 0.2197f),
            new Rect(0.4879f, 0.8760f, 0.1113f, 0.2197f),
            new Rect(0.5361f, 0.8990f, 0.1113f, 0.2197f)
        };
private List<TradeStateSimulator.TradeRecord> viewedArchiveRecords;
private int historyGroupingIndex;
private int statsHistoryPage;
private int statsHistoryStatus;
private Vector2 statsHistorySelectScroll;
private List<StatsPeriodGroups.Row> historyGroupedRows;
private float historyGroupingRefreshAt;
private string historyGroupingKey;
/// <summary>
/// Read-only list interface, so code holding this reference can't add or remove records through it.
/// </summary>
private IReadOnlyList<TradeStateSimulator.TradeRecord> unifiedStatsHistory;
private Vector2 statsScroll, statsHistoryToolsScroll;
private Texture2D statsArtwork;
private GUIStyle statsTableText, statsHistoryTabText;
private bool statsArtworkLoaded;
private int statsCount;
private int statsWins;
/// <summary>
/// Floats for net, win rate and profit factor, beside integer counters for trades and wins.
/// </summary>
private float statsNet, statsWinRate, statsProfitFactor;
private static readonly Color StatsCyan = new Color(0.735f, 0.943f, 1f, 1f);
private string statsHistoryFilterKey;
/// <summary>
/// Eight normalized artwork regions for the statistics view, read by position.
/// </summary>
private static readonly Rect[] StatsArtworkRegions = {
    new Rect(0.1136f,0.0215f,0.2777f,0.0762f),new Rect(0.1136f,0.0822f,0.0423f,0.0312f),
    new Rect(0.2000f,0.1006f,0.2148f,0.0781f),new Rect(0.0506f,0.1299f,0.1334f,0.1216f),
    new Rect(0.2032f,0.1914f,0.6320f,0.2480f),new Rect(0.0460f,0.4434f,0.0820f,0.2402f),
    new Rect(0.3133f,0.3818f,0.5389f,0.1625f),new Rect(0.0464f,0.7666f,0.1921f,0.0742f)
};
/// <summary>
/// Eight fractions that add up to exactly 1.00 (0.07 + 0.15 + 0.14 + 0.14 + 0.13 + 0.14 + 0.14 +
/// 0.09). Splitting a 600-pixel width by them gives widths from 42 to 90 pixels with nothing left
/// over. Changing one value without adjusting another changes the total. They are the compact
/// detect list's eight columns.
/// </summary>
private static readonly float[] CompactDetectColumns = { 0.07f, 0.15f, 0.14f, 0.14f, 0.13f, 0.14f, 0.14f, 0.09f };
/// <summary>
/// Left edges of the stats table's 17 columns in its 1424-unit layout, plus the right edge, as the
/// coin-series row places its cells.
/// </summary>
private static readonly float[] StatsTradeColumns = { 0, 55, 138, 238, 298, 386, 474, 555, 608, 695, 769, 840, 930, 1068, 1206, 1295, 1362, 1424 };
        private static bool sweepPanelOpen;
        private SweepDetector sweep;
        private SweepSettings sweepSettings;
        private SweepSettings sweepDraft;
        private string sweepContext, sweepLogPath, sweepMessage;
        private float nextSweep;
        private Vector2 sweepScroll;
        private long sweepWritesDropped;
private float nextSymbolHistoryRefresh;
private string summarySymbol;
private bool summaryReal;
private Color summaryPnlColor;
private string summaryTradesText, summaryWinText, summaryPnlText;
        private Vector2 tabAccountScroll, bingxDetailsScroll;
private long accountPanelTabId;
private string tabAccountNotice;
private bool tabEntryCheckBusy;
private string tabEntryCheckText;
private TickTerminalBench.BingX.BingXEntryPreview tabEntryPreview;
private string tabEntrySettings;
private bool tabEntryLimit, tabEntryChase;
private Lynx.Trading.AccountCancelPlan tabAccountCancelPreview;
private int nextAccountPositionDisplayId;
private MyLynxTesting testingProgram;
        private bool testingHistoryAccount;
        private bool testingReadOnlyDismissed;
        private Vector2 testingScroll, testingDialogScroll;
        private string testingViewedId;
        private string testingViewedOffer;
        private string testingViewedStatus;
        /// <summary>
        /// Static modal flags. Like the other static fields, they hold one value for the whole
        /// process rather than one per overlay.
        /// </summary>
        private static bool TestingModal;
private string testingAction;
private string testingObject;
private string testingProgramId;
private string testingDialogTitle;
private string testingDialogText;
private TestingMilestone testingMilestone;
private bool testingConfirmStage;
private string testingContentLanguage;
private string testingFeedbackUrl;
private string testingFeedbackError;
private int testingDialogRevision;
private string testingDialogSnapshot;
private bool testingDialogStateChanged;
private string testingConvertedLicense;
private bool tradeDashboardDrawing;
private Vector2 tradeDashboardScroll;
private string tradeCardKey;
private GUIStyle tradeFieldStyle, tradeActionStyle;
private GUIStyle tradeDescription;
private Texture2D tradeArtwork;
private bool tradeArtworkLoaded;
private static readonly Dictionary<string, Rect> TradeArtworkRegions = new Dictionary<string, Rect>(StringComparer.Ordinal)
{
    ["entry"] = new Rect(0.71355f, 0.04243f, 0.19082f, 0.38796f),
    ["exit"] = new Rect(0.71111f, 0.43276f, 0.19186f, 0.38909f),
    ["conversion"] = new Rect(0.88779f, 0.04243f, 0.08386f, 0.77969f),
    ["settings"] = new Rect(0.04751f, 0.03194f, 0.62189f, 0.56982f),
    ["ranking"] = new Rect(0.04751f, 0.5993f, 0.62268f, 0.3325f),
    ["zero_fee"] = new Rect(0.6968f, 0.5674f, 0.2673f, 0.4225f)
};
private bool terminalContractMenuOpen;
private Rect terminalContractButton;
private GUIStyle terminalContractLabel;
private double nextRememberedTradingCheck;
private TrainingStackClient trainingStack;
private static bool TrainingStackModal;
private Texture2D trainingQR;
private string trainingQRSource;
        private LynxWelcomeState welcomeState;
private string welcomeAccountKey;
private string welcomeScreen;
private string welcomeNotice;
private Vector2 welcomeScroll;
private GUIStyle welcomeTitle, welcomeHeading, welcomeCopy, welcomeSmall, welcomeButton;
private Texture2D welcomeReference, welcomeBackdrop;
/// <summary>
/// Default of the market cache service endpoint: LYNX_MARKET_CACHE_URL, else the local service.
/// </summary>
private static string DefaultMarketCacheServiceUrl => Environment.GetEnvironmentVariable("LYNX_MARKET_CACHE_URL") ?? "http://127.0.0.1:4191";
        /// <summary>
        /// Public fields on a MonoBehaviour are serialized by Unity, so they can be wired in the
        /// Inspector. Any reference left unassigned is null at runtime. DrawAccountPositionTable
        /// dereferences simulator without a null check.
        /// </summary>
        public MarketSimulator simulator;
        public TradingCanvasRoot tradingCanvas;
        public TickChartRenderer chart;
        public TradeStateSimulator trade;
        public DepthRenderer depth;
        public TradeOverlayRenderer tradeOverlay;
        public VolumeRenderer volume;
        public BybitPublicFeed bybitFeed;
        public BybitPrivateClient bybitPrivate;
        public BinanceReferencePriceFeed binanceReferenceFeed;
        public LicenseClient licenseClient;
        public MarketDataCache dataCache;
        public MarketDataWarmupService dataWarmup;
        public RealOrderStateManager realOrderState;
        public BybitPrivateWebSocket privateWebSocket;
        public SignalDetector signalDetector;
        public ChartPipelineHealthMonitor pipelineHealth;
        private TerminalUpdateManager updateManager;
        private GUIStyle label;
        private GUIStyle muted;
        private GUIStyle header;
        private GUIStyle topBarCaption;
        private GUIStyle topBarHeading;
        private GUIStyle topBarValue;
        private GUIStyle buyButton;
        private GUIStyle sellButton;
        private GUIStyle panel;
        private GUIStyle darkPanel;
        private GUIStyle panelStatic;
        private GUIStyle darkPanelStatic;
        private GUIStyle tabActive;
        private GUIStyle tabInactive;
        private GUIStyle tabCoin;
        private GUIStyle tabTradeUniverse;
        private GUIStyle tabWatchUniverse;
        private GUIStyle tabEmpty;
        private GUIStyle searchField;
        private GUIStyle alertField;
        private GUIStyle textAreaField;
        private GUIStyle situationIconStyle;
        private GUIStyle situationTextStyle;

        private string emulationMakerFeeText;
        private string emulationTakerFeeText;
        private bool showTradeHistory;
        private bool showTradeArchiveWindow;
        private bool showPerformanceDashboard;
        private bool showHotKeys;
        private bool showSignals;
        private bool showDetectList;
        private bool showSituationLegend;
        private bool showReboundLegend;
        private bool showExitPressureLegend;
        private bool showExitOptions;
        private bool showApiWindow;
        private bool showMarketDataSettings;
        private bool showSoundSettings;
        private bool showPipelineHealth;
        private bool holdChart;
        private GUIStyle holdChartBannerStyle;
        private bool signalDetectorEnabled;
        private bool hotCacheMode;
        private bool defaultHotCacheMode;
        private bool cacheServiceStarting;
        private bool cacheServiceHealthInFlight;
        private bool cacheServiceReady;
        private bool hotAutoStartAttempted;
        /// <summary>
        /// Health and universe timeouts, both 1800 milliseconds, as integer constants.
        /// </summary>
        private const int CacheServiceHealthTimeoutMs = 1800;
        private const int CacheServiceUniverseTimeoutMs = 1800;
        private float nextCacheServiceHealthTime;
        private float nextCacheHistoryMetricTime;
        private bool cacheHistoryMetricInFlight;
        private int cacheHistoryMinutesTotal;
        private int cacheHistorySymbolsWithData;
        private bool universeLookupInFlight;
        private float nextUniverseRefreshTime;
        private string cacheHealthSource;
        private float nextCacheIndicatorLogTime;
        private HotUniverseWarmupSummary hotUniverseWarmup;
        private TerminalReadinessSnapshot terminalReadiness;
        private long universeSnapshotReceivedAtMs;
        private float nextTerminalReadinessTime;
        private int autoTestOpenCursor;
        private float nextAutoTestOpenAttemptTime;

        /// <summary>
        /// Process handle kept in a field. It holds an operating-system process object beyond the
        /// call that created it.
        /// </summary>
        private System.Diagnostics.Process ownedCacheServiceProcess;
        private Vector2 historyScroll;
        private Vector2 tradeArchiveScroll;
        private Vector2 pipelineHealthScroll;
        private bool historyFromEnabled;
        private bool historyToEnabled;
        private int historyPeriodIndex;
        private bool statisticsModeInitialized;
        private bool statisticsRealMode;
        private string tradingModeNotice;

        private Vector2 signalsListScroll;
        private Vector2 signalEditorScroll;
        private Vector2 tradeSettingsScroll;
        private bool restoreOnSignal;
        private Vector2 detectListScroll;
        private Vector2 coinsListScroll;
        private int selectedSignalIndex;
        private SignalListMode globalSignalListMode;
private int symbolUniverseRevision;
private bool symbolLookupInFlight;
private bool slotLookupInFlight;
private bool slotPickCacheInFlight;
        private Rect openSlotMenuRect;
        private float nextSlotPickCacheRefreshTime;
        /// <summary>
        /// The explicit initializer makes the field start as SlotPickMode.None, whatever the enum's
        /// zero member is.
        /// </summary>
        private SlotPickMode pendingSlotOpenMode = SlotPickMode.None;
        private bool pendingSlotOpenRestartFeed;
        private float nextPendingSlotOpenRequestTime;
        private float nextHoveredSlotPrefetchTime;
        private float nextHotChartPrefetchTime;
        private float nextAutoSymbolLookupTime;
        private float nextVisibleChartBackfillRequestTime;
        private float fps;
        private float frameMs;
        private long lastGc;
        private float nextWindowTitleUpdateTime;

        private int processedSignalHitCount;
        private long observedSignalTrimCount;
        private int processedTradeHistoryCount;
        private bool startupSymbolApplied;
        private const int EnabledSlotPickModeCount = 1;
        /// <summary>
        /// Workspace tab indices 0 to 6 as named constants. They must stay distinct for a tab
        /// number to identify one tab.
        /// </summary>
        private const int WorkspaceHomeTab = 0;
        private const int WorkspaceSignalsTab = 1;
        private const int WorkspaceSettingsTab = 2;
        private const int WorkspaceIndicatorsTab = 3;
        private const int WorkspaceConnectionsTab = 4;
        private const int WorkspaceSoundsTab = 5;
        private const int WorkspaceHotkeysTab = 6;

        private int performanceChartMetricIndex;
        private int performancePeriodIndex;
        private string signalConfigPath;
        private bool authModalVisibleLogged;
        private float nextAuthModalSkipLogTime;
        private bool authEmailStartInFlight;
        private bool authEmailConfirmInFlight;

        private bool bybitEnableLive;
        private bool bybitApiInitialized;
        private bool bybitApiTestInFlight;
        private bool licenseCheckInFlight;
        private bool showSpotTradeMarkers;
        private bool marketDataSettingsInitialized;
private int chartLimitPolicy;
private int workspaceTab;
private AudioSource uiAudioSource;
        private AudioClip startupJingleClip;
        private AudioClip detectChartOpenClip;
        private AudioClip uiToneClip;
        private bool startupJinglePlayed;
        private bool soundSettingsApplied;

        private MarketSimulator.DumpScamMetric cachedScamMetric;
        private float nextScamMetricUpdateTime;

        private MarketSimulator.DumpQualityV2Metric cachedDumpQualityV2Metric;
        private float nextDumpQualityV2UpdateTime;

        private MarketSimulator.ReboundQualityV2Metric cachedReboundQualityV2Metric;
        private float nextReboundQualityV2UpdateTime;

        private MarketSimulator.DumpReboundMetric cachedReboundMetric;
        private float nextReboundMetricUpdateTime;

        private MarketSimulator.ExitPressureMetric cachedExitPressureMetric;
        private float nextExitPressureMetricUpdateTime;

        private TradeStateSimulator.TiltRiskSnapshot cachedTiltRiskMetric;
        private float nextTiltRiskUpdateTime;

        /// <summary>
        /// One static HttpClient shared by every instance and reused for all requests. HttpClient
        /// is built for reuse, and its settings are shared by all callers. Relative paths go to
        /// Bybit's REST origin (LYNX_BYBIT_API_URL, read by 007).
        /// </summary>
        private static readonly System.Net.Http.HttpClient MarketHttp = new System.Net.Http.HttpClient { BaseAddress = Lynx.TradingAdapters.Bybit.BybitNativeHttp.VenueOrigin(false) };
        /// <summary>
        /// Request timeouts in milliseconds: 2500 for slot tickers and 3500 for symbol resolution.
        /// </summary>
        private const int SlotTickerRequestTimeoutMs = 2500;
        private const int SymbolResolveTimeoutMs = 3500;
        /// <summary>
        /// Refresh intervals and wait limits in seconds, as floats. The 0.2-second hover refresh is
        /// the shortest of them.
        /// </summary>
        private const float SlotPrewarmRefreshSeconds = 0.75f;
        private const float SlotPrewarmHotSnapshotRefreshSeconds = 2f;
        private const float SlotHoverPrefetchRefreshSeconds = 0.2f;
        private const float LockedEmptySlotPreviewMaxSeconds = 2f;
        /// <summary>
        /// Priorities for hot prewarm and hover requests. The hover value, 190, is higher than the
        /// prewarm value, 125.
        /// </summary>
        private const int SlotPrewarmHotPriority = 125;
        private const int SlotHoverHotPriority = 190;
        private const float PendingSlotOpenMaxWaitSeconds = 1.25f;


        public A02UnityController A02Presentation;
        private GUIStyle versionLabelStyle;
        private string versionLabelText;
        private Texture2D topBarSearchIcon;
        private GUIStyle topBarActionStyle;
        private Texture2D topBarSignalIcon;
        private Texture2D topBarLauncherIcon;
        private Vector2 sweepSidebarScroll;
        private static Rect indicatorsRailScreenRect;
        private bool showFeedQualityDetails;
        private static Rect feedQualityDetailsScreenRect;
        private Texture2D feedQualityLampTexture;
        private Task<MarketSimulator.DumpScamMetric> pendingScamMetric;
        private string pendingScamSymbol;
        private int pendingScamSession;
        private GUIStyle orderFeedbackStyle;
        private bool qualityPreferenceLoaded, qualityPreference;
/// <summary>
/// Static with a public getter and an internal setter. Any code can read whether archive
/// confirmation blocks input, but only code in this assembly can change it, and the value applies
/// to every instance.
/// </summary>
public static bool ArchiveConfirmBlocksInput { get; internal set; }
/// <summary>
/// Draws the account and position footer across the bottom of the given area on every call, with no
/// caching. It reads the selected tab and any account view for it, then builds an
/// AccountFooterView. It writes one labeled cell per footer value, reformatting numbers and
/// colouring them only when the footer is fresh.
/// </summary>
private void DrawAccountPositionTable(float width, float height)
{
    // The tab context for the selected symbol index may be null. The live-price test below checks
    // for null before reading tab.Instrument.
    var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
    Lynx.Trading.TabAccountView strategy = null;
    // These defaults stand when BingxRoot is null: the footer gets no account view and no
    // freshness. When BingxRoot exists, TryReadTabAccount's out values always replace both,
    // because out parameters must be assigned and its bool result is not checked.
    var strategyFresh = false;
    if (BingxRoot != null)
        BingxRoot.TryReadTabAccount(tab, out strategy, out strategyFresh);
    // A live price is passed only when four tests all hold: a tab exists, its instrument equals
    // the simulator's current one, the last tradable price is above zero, and its age is at most 3
    // seconds. For example, 0.5123 at 2.4 s is cast to decimal and passed, while 0.5123 at 3.2 s,
    // or 0 at any age, passes null. The last flag is true if contract execution is enabled or the
    // view's venue exchange is exactly "BINGX". With no view, ?. yields null and that comparison
    // is false.
    var footer = new Lynx.Trading.AccountFooterView(
        strategy, strategyFresh, BalanceHidden,
            tab != null && tab.Instrument.Equals(simulator.CurrentInstrument) && simulator.LastTradablePrice > 0f && simulator.LastTradablePriceAgeSeconds <= 3f ? (decimal)simulator.LastTradablePrice : (decimal?)null,
        TerminalExchangeSessions.ContractExecutionEnabled || strategy?.Instrument.Venue.Exchange == "BINGX");
    // The 58-pixel box starts 70 pixels above the bottom and ends 12 above it, inset 10 on each
    // side. For width 1000 and height 800, the box spans x 10 to 990 and y 730 to 788.
    const float inset = 10f;
    float y = height - 70f, boxWidth = width - inset * 2f;
    GUI.Box(new Rect(inset, y, boxWidth, 58f), GUIContent.none, darkPanelStatic);
    // Cells begin 14 pixels inside the box. Their width is the box width, less both 14-pixel
    // margins, divided by the label count: with a 980-wide box and 11 labels, each cell is (980 -
    // 28) / 11 ≈ 86.5 pixels. The loop runs over Values but reads Labels[c], so Values must never
    // hold more entries than Labels.
    float x = inset + 14f, cellWidth = (boxWidth - 28f) / Lynx.Trading.AccountFooterView.Labels.Length;
    for (var c = 0; c < footer.Values.Length; c++)
    {
        var text = footer.Values[c];
        // When the footer is not fresh, every cell is amber and its text is shown exactly as
        // supplied. Reformatting and meaning-based colours below apply only when footer.Fresh is
        // true.
        var color = footer.Fresh ? TerminalTheme.Text : TerminalTheme.Amber;
        // A trailing percent sign is trimmed before parsing, so "1.5%" parses as 1.5.
        // NumberStyles.Float with the invariant culture accepts a sign, a decimal point and an
        // exponent but no thousands separator, so "1,234.5" fails and keeps its original text.
        // Side words such as "LONG" also fall through unchanged.
        if (footer.Fresh && decimal.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            // Columns 0, 1 and 3 go through FormatCompact, and 4 to 6 through FormatTradePrice,
            // both after a cast from decimal to float that keeps only about seven significant
            // digits. Columns 7 and 9 get a forced sign and two decimals. Column 8 gets three
            // decimals and the percent sign back: 3.2 there becomes "+3.200%". Zero in column 7
            // shows "+0.00", because zero uses the first section of a two-section format.
            if (c == 0 || c == 1 || c == 3) text = FormatCompact((float)value);
            else if (c >= 4 && c <= 6) text = FormatTradePrice((float)value);
            else if (c == 7 || c == 9) text = value.ToString("+0.00;-0.00",
            CultureInfo.InvariantCulture);
            else if (c == 8) text = value.ToString("+0.000;-0.000", CultureInfo.InvariantCulture) + "%";
            // Columns 7 to 9 are coloured by sign, with zero counted as green. The switch below
            // has no case for them, so this colour is final.
            if (c >= 7 && c <= 9) color = value >= 0m ? TerminalTheme.Green : TerminalTheme.Red;
        }
        // This pass runs after the numeric pass, so its fixed colours are final for columns 2, 5,
        // 6 and 10. Column 2 compares the side text exactly and with case: LONG is green, SHORT
        // red, MULTI amber, and anything else, including an empty string, muted.
        if (footer.Fresh) switch (c)
        {
            case 2: color = text == "LONG" ? TerminalTheme.Green : text == "SHORT" ? TerminalTheme.Red : text == "MULTI" ? TerminalTheme.Amber : TerminalTheme.Muted; break;
            case 5: color = TerminalTheme.Green; break;
            case 6: color = TerminalTheme.Red; break;
            case 10: color = TerminalTheme.Amber; break;
        }
        // Each cell is drawn 15 pixels below the box top with the label at the same index. x then
        // advances by exactly one cell width, so cells sit edge to edge.
        DrawLabeledTableCell(x, y + 15f, cellWidth, Lynx.Trading.AccountFooterView.Labels[c], text, color);
        x += cellWidth;
    }
}
        /// <summary>
        /// Imports the Windows GetActiveWindow function, which returns the handle of the active
        /// window attached to the calling thread's message queue, or zero if there is none. This
        /// binding works only where that system library exists.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();
        /// <summary>
        /// CharSet.Unicode marshals the title as UTF-16 and binds to the wide-character
        /// SetWindowText entry point. The bool result reports success, and a zero handle makes the
        /// call fail rather than rename another window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SetWindowText(IntPtr hWnd, string lpString);
    }
}
