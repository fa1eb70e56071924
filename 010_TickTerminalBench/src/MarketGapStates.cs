/*
 * The states the chart-data repair path reports in: a gap's lifecycle, the post-apply visibility
 * verdict, the health severity of the gap picture, the live-trade backpressure action, and the
 * canonical trade store's sources, provenance bits and ingest outcomes.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>Where one gap's repair stands; Filled, ProvenEmpty, Stale and Failed are terminal.</summary>
    public enum MarketGapLifecycleState
    {
        Detected,
        Requested,
        LocalVerified,
        RemoteVerified,
        Unverified,
        Filled,
        ProvenEmpty,
        Stale,
        Failed
    }

    /// <summary>What a repair's applied trades showed on the chart.</summary>
    public enum MarketGapPostApplyState
    {
        NotApplicable,
        NoAppliedTrades,
        AppliedAndVisible,
        AppliedButNotVisible,
        InsufficientTemporalEvidence,
        StaleRequest
    }

    public enum MarketGapLifecycleHealthSeverity
    {
        Ok,
        Pressure,
        Blocker
    }

    /// <summary>What the chart consumer does with one live trade event.</summary>
    public enum ChartConsumerBackpressureAction
    {
        Accept,
        Hold,
        DropNoConsumer,
        DropStaleSession,
        DropOverload
    }

    /// <summary>The source family of a trade, as CanonicalTradeSourceClassifier names it from an apply source.</summary>
    public enum CanonicalTradeSource
    {
        Unknown,
        Live,
        LocalRepair,
        RemoteRepair,
        ProgressiveHistory,
        InactiveHotSync,
        HotPrefetch,
        Snapshot,
        LocalRestore
    }

    /// <summary>One bit per CanonicalTradeSource, at the position of its value.</summary>
    [Flags]
    public enum CanonicalTradeProvenance : ulong
    {
        Unknown = 1UL << CanonicalTradeSource.Unknown,
        Live = 1UL << CanonicalTradeSource.Live,
        LocalRepair = 1UL << CanonicalTradeSource.LocalRepair,
        RemoteRepair = 1UL << CanonicalTradeSource.RemoteRepair,
        ProgressiveHistory = 1UL << CanonicalTradeSource.ProgressiveHistory,
        InactiveHotSync = 1UL << CanonicalTradeSource.InactiveHotSync,
        HotPrefetch = 1UL << CanonicalTradeSource.HotPrefetch,
        Snapshot = 1UL << CanonicalTradeSource.Snapshot,
        LocalRestore = 1UL << CanonicalTradeSource.LocalRestore
    }

    public enum CanonicalTradeIngestOutcome
    {
        AcceptedNew,
        MergedDuplicate,
        RejectedInvalid
    }
}
