/*
 * Small state and kind enums the terminal's parts share: chart layers and sessions, the chart
 * filter watcher, detect-setup transactions, signal lists and detect kinds, legacy strategy files,
 * exchange roadmap stages, terminal readiness, smart trade buttons, chases and their order policy,
 * and cache-service requests and lanes.
 * Where a value is saved (signal presets, strategy files) its number is its position here.
 */
namespace TickTerminalBench
{
    public enum ChartRenderLayerKind { ColdStatic, WarmAggregate, HotExact }

    public enum ChartSessionState { Opening, Live, Repairing, Degraded, Closed }

    public enum ChartFilterWatcherAction { Accept, CorrectVisualIndex, RejectStaleSession, RejectInvalid }

    public enum DetectSetupTransactionState { Created, ApplyingSources, RenderVerifying, Ready, DegradedReady, Failed, Cancelled }

    /// <summary>Which half of a detect setup delivered trades: the setup payload or the cache window.</summary>
    public enum DetectSetupTransactionSource { Payload, Cache }

    /// <summary>Blacklist hides listed symbols, BlacklistKeepAll lists them but keeps all, WhiteList shows only them.</summary>
    public enum SignalListMode { Blacklist, BlacklistKeepAll, WhiteList }

    public enum SignalDetectKind { PriceDrop, DumpEvent }

    public enum LegacyStrategyFileKind { Bybit, BingXChase }

    /// <summary>Roadmap stages, named as the exchange-roadmap resource writes them.</summary>
    public enum ExchangeDevelopmentStatus { Planned, UpNext, InDevelopment, Beta, Available }

    public enum TerminalReadinessState { Cold, Warming, Degraded, Ready }

    public enum SmartTradeAction { OpenMarket, OpenLimit, CloseMarket, CloseLimit }

    public enum ChasePhase { Submitting, Active, Stopping, Completed, Rejected, Unknown }

    public enum CacheServiceRequestKind { FocusTail, FocusWindow, ActiveReconciliation, SetupReconciliation }

    public enum CacheServiceHttpLane { Priority, Background }

    /// <summary>How a chase's limit orders rest: maker-only (the default) or a plain GTC limit.</summary>
    public enum CommonChaseOrderPolicy { MakerOnly, GtcLimitReal }
}
