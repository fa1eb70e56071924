/*
 * Models one gap's repair as immutable snapshots: a gap is detected, a repair is requested, the
 * result is verified and the gap ends filled, proven empty, stale or failed. A health classifier
 * turns the latest snapshot and the count of visible gaps into an Ok, Pressure or Blocker status.
 * A bounded registry, keyed by overlapping requests, suppresses a new request while a matching one
 * is active or cooling down. After trades are applied, the post-apply verifier compares rendered
 * trade counts and adaptive interval statistics against a 95% visibility rule. A lock-guarded
 * tracker counts processed trades per batch so that exactly one call reports a batch ready for
 * final verification.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>
    /// Outcome of a coverage check, consumed by MarketGapLifecycle.Verified and
    /// MarketGapLifecycleRegistry.MarkVerified; the default value is neither verified nor blocking
    /// and has no cooldown.
    /// </summary>
    public readonly struct MarketGapCoverageVerdict
    {
        public readonly string Coverage;
        public readonly string Conclusion;
        public readonly string Summary;
        public readonly bool IsVerified;
        public readonly bool IsBlocking;
        /// <summary>
        /// Seconds the registry suppresses matching requests after this verdict; zero or negative
        /// adds no cooldown.
        /// </summary>
        public readonly float CooldownSeconds;

        public MarketGapCoverageVerdict(
            string coverage,
            string conclusion,
            string summary,
            bool isVerified,
            bool isBlocking,
            float cooldownSeconds)
        {
            // Null strings become empty so callers can concatenate or compare without null checks.
            Coverage = coverage ?? string.Empty;
            Conclusion = conclusion ?? string.Empty;
            Summary = summary ?? string.Empty;
            IsVerified = isVerified;
            IsBlocking = isBlocking;
            CooldownSeconds = cooldownSeconds;
        }
    }

    /// <summary>
    /// Immutable snapshot of one gap's repair; each transition method returns a new copy with the
    /// state changed and the other fields carried over.
    /// </summary>
    public readonly struct MarketGapLifecycle
    {
        public readonly string Symbol;
        public readonly string GapId;
        public readonly string RequestId;
        public readonly string Kind;
        public readonly string Reason;
        public readonly string Source;
        public readonly string CacheTier;
        public readonly long GapStartMs;
        public readonly long GapEndMs;
        public readonly long RequestStartMs;
        public readonly long RequestEndMs;
        public readonly int ReturnedTrades;
        public readonly int AppliedTrades;
        public readonly int DuplicateEvents;
        /// <summary>
        /// Count of render repairs reported by the caller; Verified treats a positive value like
        /// applied trades when deciding Filled.
        /// </summary>
        public readonly int RenderHealed;
        public readonly MarketGapCoverageVerdict Verdict;
        public readonly MarketGapLifecycleState State;
        public readonly string Detail;

        /// <summary>
        /// Filled, ProvenEmpty, Stale and Failed end the lifecycle; Detected, Requested,
        /// LocalVerified, RemoteVerified and Unverified do not.
        /// </summary>
        public bool IsTerminal =>
            State == MarketGapLifecycleState.Filled ||
            State == MarketGapLifecycleState.ProvenEmpty ||
            State == MarketGapLifecycleState.Stale ||
            State == MarketGapLifecycleState.Failed;

        /// <summary>
        /// Unverified and Failed always block; any other state blocks only when the verdict blocks,
        /// except Filled and ProvenEmpty, which never block.
        /// </summary>
        public bool IsBlocking =>
            State == MarketGapLifecycleState.Unverified ||
            State == MarketGapLifecycleState.Failed ||
            (State != MarketGapLifecycleState.Filled &&
             State != MarketGapLifecycleState.ProvenEmpty &&
             Verdict.IsBlocking);

        private MarketGapLifecycle(
            string symbol,
            string gapId,
            string requestId,
            string kind,
            string reason,
            string source,
            string cacheTier,
            long gapStartMs,
            long gapEndMs,
            long requestStartMs,
            long requestEndMs,
            int returnedTrades,
            int appliedTrades,
            int duplicateEvents,
            int renderHealed,
            MarketGapCoverageVerdict verdict,
            MarketGapLifecycleState state,
            string detail)
        {
            // Symbols are trimmed and upper-cased here, so " btc " and "BTC" produce equal
            // snapshots.
            Symbol = NormalizeSymbol(symbol);
            GapId = gapId ?? string.Empty;
            RequestId = requestId ?? string.Empty;
            Kind = kind ?? string.Empty;
            Reason = reason ?? string.Empty;
            Source = source ?? string.Empty;
            CacheTier = cacheTier ?? string.Empty;
            // Negative times and counts clamp to zero, so every stored timestamp and count is zero
            // or more.
            GapStartMs = Math.Max(0L, gapStartMs);
            GapEndMs = Math.Max(0L, gapEndMs);
            RequestStartMs = Math.Max(0L, requestStartMs);
            RequestEndMs = Math.Max(0L, requestEndMs);
            ReturnedTrades = Math.Max(0, returnedTrades);
            AppliedTrades = Math.Max(0, appliedTrades);
            DuplicateEvents = Math.Max(0, duplicateEvents);
            RenderHealed = Math.Max(0, renderHealed);
            Verdict = verdict;
            State = state;
            Detail = detail ?? string.Empty;
        }

        /// <summary>
        /// Starts a lifecycle with no request, source, cache tier, counts or verdict; the default
        /// verdict is neither verified nor blocking.
        /// </summary>
        public static MarketGapLifecycle Detected(
            string symbol,
            string gapId,
            string kind,
            string reason,
            long gapStartMs,
            long gapEndMs)
        {
            return new MarketGapLifecycle(
                symbol,
                gapId,
                requestId: string.Empty,
                kind,
                reason,
                source: string.Empty,
                cacheTier: string.Empty,
                gapStartMs,
                gapEndMs,
                requestStartMs: 0L,
                requestEndMs: 0L,
                returnedTrades: 0,
                appliedTrades: 0,
                duplicateEvents: 0,
                renderHealed: 0,
                verdict: default(MarketGapCoverageVerdict),
                state: MarketGapLifecycleState.Detected,
                detail: string.Empty);
        }

        /// <summary>
        /// Records the request window and source; the cache tier, counts and verdict from any
        /// earlier step are kept unchanged.
        /// </summary>
        public MarketGapLifecycle Requested(
            string requestId,
            string source,
            long requestStartMs,
            long requestEndMs)
        {
            return new MarketGapLifecycle(
                Symbol,
                GapId,
                requestId,
                Kind,
                Reason,
                source,
                CacheTier,
                GapStartMs,
                GapEndMs,
                requestStartMs,
                requestEndMs,
                ReturnedTrades,
                AppliedTrades,
                DuplicateEvents,
                RenderHealed,
                Verdict,
                MarketGapLifecycleState.Requested,
                Detail);
        }

        /// <summary>
        /// Derives the state from the applied counts, the verdict and the cache tier, and stores
        /// the verdict summary as the detail.
        /// </summary>
        public MarketGapLifecycle Verified(
            string cacheTier,
            int returnedTrades,
            int appliedTrades,
            int duplicateEvents,
            int renderHealed,
            MarketGapCoverageVerdict verdict)
        {
            MarketGapLifecycleState state;
            // Checks run in priority order. For example, appliedTrades 0 and renderHealed 0 with a
            // verified, non-blocking verdict give ProvenEmpty; an unverified, non-blocking verdict
            // with tier " Local " gives LocalVerified.
            if ((appliedTrades > 0 || renderHealed > 0) && verdict.IsVerified && !verdict.IsBlocking)
                state = MarketGapLifecycleState.Filled;
            else if (verdict.IsVerified && !verdict.IsBlocking)
                state = MarketGapLifecycleState.ProvenEmpty;
            else if (string.Equals((cacheTier ?? string.Empty).Trim(), "local", StringComparison.OrdinalIgnoreCase))
                state = MarketGapLifecycleState.LocalVerified;
            else if (string.Equals((cacheTier ?? string.Empty).Trim(), "remote", StringComparison.OrdinalIgnoreCase))
                state = MarketGapLifecycleState.RemoteVerified;
            else
                state = MarketGapLifecycleState.Unverified;

            // Filled is reached only when the verdict does not block, so any blocking verdict ends
            // here as Unverified, even when the tier is local or remote.
            if (verdict.IsBlocking && state != MarketGapLifecycleState.Filled)
                state = MarketGapLifecycleState.Unverified;

            return new MarketGapLifecycle(
                Symbol,
                GapId,
                RequestId,
                Kind,
                Reason,
                Source,
                (cacheTier ?? string.Empty).Trim().ToLowerInvariant(),
                GapStartMs,
                GapEndMs,
                RequestStartMs,
                RequestEndMs,
                returnedTrades,
                appliedTrades,
                duplicateEvents,
                renderHealed,
                verdict,
                state,
                verdict.Summary);
        }

        public MarketGapLifecycle Stale(string detail)
        {
            return WithTerminalState(MarketGapLifecycleState.Stale, detail);
        }

        public MarketGapLifecycle Failed(string detail)
        {
            return WithTerminalState(MarketGapLifecycleState.Failed, detail);
        }

        /// <summary>
        /// Shared by Stale and Failed; it replaces only the state and detail and keeps the previous
        /// verdict and counts.
        /// </summary>
        private MarketGapLifecycle WithTerminalState(MarketGapLifecycleState state, string detail)
        {
            return new MarketGapLifecycle(
                Symbol,
                GapId,
                RequestId,
                Kind,
                Reason,
                Source,
                CacheTier,
                GapStartMs,
                GapEndMs,
                RequestStartMs,
                RequestEndMs,
                ReturnedTrades,
                AppliedTrades,
                DuplicateEvents,
                RenderHealed,
                Verdict,
                state,
                detail);
        }

        private static string NormalizeSymbol(string symbol)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }
    }

    /// <summary>
    /// Result of classifying chart health: a severity, a short value string for display and a
    /// human-readable reason.
    /// </summary>
    public readonly struct MarketGapLifecycleHealthStatus
    {
        public readonly MarketGapLifecycleHealthSeverity Severity;
        public readonly string Value;
        public readonly string Reason;

        public MarketGapLifecycleHealthStatus(
            MarketGapLifecycleHealthSeverity severity,
            string value,
            string reason)
        {
            Severity = severity;
            Value = value ?? string.Empty;
            Reason = reason ?? string.Empty;
        }
    }

    /// <summary>
    /// Maps a lifecycle snapshot and the chart's visible-gap count to a health severity.
    /// </summary>
    public static class MarketGapLifecycleHealthClassifier
    {
        public static MarketGapLifecycleHealthStatus Classify(
            MarketGapLifecycle lifecycle,
            bool activeChart,
            int visibleGapCount,
            float ageSeconds,
            float recentSeconds = 8f)
        {
            // An inactive chart, or one with zero or fewer visible gaps, is Ok whatever the
            // lifecycle state.
            if (!activeChart || visibleGapCount <= 0)
            {
                return new MarketGapLifecycleHealthStatus(
                    MarketGapLifecycleHealthSeverity.Ok,
                    FormatValue(visibleGapCount, lifecycle),
                    "visible chart has no detected gaps");
            }

            // Visible gaps with no symbol on the snapshot, as in a default lifecycle, or with a
            // snapshot older than recentSeconds (8 by default) are Blockers. For example,
            // ageSeconds 9 with 2 gaps gives "gaps=2".
            if (string.IsNullOrWhiteSpace(lifecycle.Symbol) || ageSeconds > recentSeconds)
            {
                return new MarketGapLifecycleHealthStatus(
                    MarketGapLifecycleHealthSeverity.Blocker,
                    "gaps=" + visibleGapCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "visible gaps have no recent lifecycle state");
            }

            string value = FormatValue(visibleGapCount, lifecycle);
            // Repair still under way is Pressure; filled or proven-empty gaps are Ok; stale,
            // failed, unverified and unlisted states are Blockers.
            switch (lifecycle.State)
            {
                case MarketGapLifecycleState.Filled:
                    return new MarketGapLifecycleHealthStatus(
                        MarketGapLifecycleHealthSeverity.Ok,
                        value,
                        "gap was filled by " + SafeTier(lifecycle.CacheTier));
                case MarketGapLifecycleState.ProvenEmpty:
                    return new MarketGapLifecycleHealthStatus(
                        MarketGapLifecycleHealthSeverity.Ok,
                        value,
                        "cache verified that the gap has no trades");
                case MarketGapLifecycleState.Detected:
                case MarketGapLifecycleState.Requested:
                case MarketGapLifecycleState.LocalVerified:
                case MarketGapLifecycleState.RemoteVerified:
                    return new MarketGapLifecycleHealthStatus(
                        MarketGapLifecycleHealthSeverity.Pressure,
                        value,
                        "gap repair is still in progress");
                case MarketGapLifecycleState.Stale:
                    return new MarketGapLifecycleHealthStatus(
                        MarketGapLifecycleHealthSeverity.Blocker,
                        value,
                        "gap repair became stale while visible gap remains");
                case MarketGapLifecycleState.Failed:
                    return new MarketGapLifecycleHealthStatus(
                        MarketGapLifecycleHealthSeverity.Blocker,
                        value,
                        "gap repair failed: " + lifecycle.Detail);
                case MarketGapLifecycleState.Unverified:
                    return new MarketGapLifecycleHealthStatus(
                        MarketGapLifecycleHealthSeverity.Blocker,
                        value,
                        "cache coverage is incomplete or unverified");
                default:
                    return new MarketGapLifecycleHealthStatus(
                        MarketGapLifecycleHealthSeverity.Blocker,
                        value,
                        "unknown gap lifecycle state");
            }
        }

        /// <summary>
        /// Builds a string such as "gaps=3 state=Requested", or "state=none" when the snapshot has
        /// no symbol; the count uses invariant culture so the text does not vary by locale.
        /// </summary>
        private static string FormatValue(int visibleGapCount, MarketGapLifecycle lifecycle)
        {
            string stateName = string.IsNullOrWhiteSpace(lifecycle.Symbol)
                ? "none"
                : lifecycle.State.ToString();
            return "gaps=" +
                   visibleGapCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                   " state=" + stateName;
        }

        /// <summary>
        /// A blank tier reads as "repair path" in the Ok reason.
        /// </summary>
        private static string SafeTier(string cacheTier)
        {
            return string.IsNullOrWhiteSpace(cacheTier) ? "repair path" : cacheTier;
        }
    }

    /// <summary>
    /// Registry answer to CanRequest: whether to hold back the request and a short reason code,
    /// which is empty when the request may proceed.
    /// </summary>
    public readonly struct MarketGapLifecycleRegistryDecision
    {
        public readonly bool ShouldSuppress;
        public readonly string Reason;

        public MarketGapLifecycleRegistryDecision(bool shouldSuppress, string reason)
        {
            ShouldSuppress = shouldSuppress;
            Reason = reason ?? string.Empty;
        }
    }

    /// <summary>
    /// Remembers recent repair requests in a list capped at capacity. It suppresses requests that
    /// match an entry still in flight or still cooling down. The class has no locking of its own.
    /// </summary>
    public sealed class MarketGapLifecycleRegistry
    {
        /// <summary>
        /// A requested entry counts as in flight for 8 seconds after its last update, and settled
        /// entries are trimmed once they are older than this.
        /// </summary>
        private const float ActiveRequestTtlSeconds = 8f;
        private readonly int capacity;
        private readonly System.Collections.Generic.List<Entry> entries;

        public MarketGapLifecycleRegistry(int capacity = 256)
        {
            // Capacity is at least 16; for example, 4 becomes 16, and the list is presized to it.
            this.capacity = Math.Max(16, capacity);
            entries = new System.Collections.Generic.List<Entry>(this.capacity);
        }

        /// <summary>
        /// Trims expired entries first, then returns at the first matching entry that is in flight
        /// or still in cooldown.
        /// </summary>
        public MarketGapLifecycleRegistryDecision CanRequest(TickRepairRequest request, float nowSeconds)
        {
            TrimExpired(nowSeconds);
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (!Matches(entry.Request, request))
                    continue;

                // A requested entry updated 5 seconds ago is still active, so an overlapping
                // request gets "active_lifecycle_overlap"; after 8 seconds only the cooldown can
                // suppress it.
                if (entry.Requested && nowSeconds - entry.LastUpdatedSeconds <= ActiveRequestTtlSeconds)
                    return new MarketGapLifecycleRegistryDecision(true, "active_lifecycle_overlap");

                if (entry.CooldownUntilSeconds > nowSeconds)
                    return new MarketGapLifecycleRegistryDecision(true, "terminal_lifecycle_cooldown");
            }

            return new MarketGapLifecycleRegistryDecision(false, string.Empty);
        }

        /// <summary>
        /// Marks a matching entry as in flight, or adds one; the zero cooldown passed here never
        /// shortens an existing cooldown, because Upsert keeps the larger value.
        /// </summary>
        public void MarkRequested(TickRepairRequest request, float nowSeconds)
        {
            Upsert(request, MarketGapLifecycleState.Requested, requested: true, cooldownUntilSeconds: 0f, nowSeconds);
        }

        public void MarkVerified(TickRepairRequest request, MarketGapCoverageVerdict verdict, float nowSeconds)
        {
            // A verdict cooldown of 30 at nowSeconds 100 sets the deadline to 130; a cooldown of
            // zero or less passes 0, which leaves any existing deadline unchanged.
            float cooldownUntil = verdict.CooldownSeconds > 0f
                ? nowSeconds + verdict.CooldownSeconds
                : 0f;
            // The registry records only ProvenEmpty or Unverified after verification; the
            // in-flight flag is cleared.
            MarketGapLifecycleState terminalState = (verdict.IsVerified && !verdict.IsBlocking)
                ? MarketGapLifecycleState.ProvenEmpty
                : MarketGapLifecycleState.Unverified;
            Upsert(request, terminalState, requested: false, cooldownUntil, nowSeconds);
        }

        /// <summary>
        /// Stale and failed requests get a 2-second cooldown. The entry is found by request id
        /// only, and nothing is added when no entry has that id.
        /// </summary>
        public void MarkStale(TickRepairRequest request, float nowSeconds)
        {
            UpsertExact(request, MarketGapLifecycleState.Stale, nowSeconds + 2f, nowSeconds);
        }

        public void MarkFailed(TickRepairRequest request, float nowSeconds)
        {
            UpsertExact(request, MarketGapLifecycleState.Failed, nowSeconds + 2f, nowSeconds);
        }

        public void Clear()
        {
            entries.Clear();
        }

        /// <summary>
        /// Updates the first entry whose request matches by symbol, session, kind, reason and
        /// overlap, or else appends a new one, evicting the least recently updated entry when full.
        /// </summary>
        private void Upsert(
            TickRepairRequest request,
            MarketGapLifecycleState state,
            bool requested,
            float cooldownUntilSeconds,
            float nowSeconds)
        {
            TrimExpired(nowSeconds);
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (!Matches(entry.Request, request))
                    continue;
                // The stored request is replaced by the newer one, and the cooldown deadline takes
                // the later of the old and new values.
                entries[i] = new Entry(
                    request,
                    state,
                    requested,
                    Math.Max(entry.CooldownUntilSeconds, cooldownUntilSeconds),
                    nowSeconds);
                return;
            }

            // Eviction picks the smallest LastUpdatedSeconds; on a tie the earliest entry in the
            // list is removed.
            if (entries.Count >= capacity)
            {
                int oldest = 0;
                float oldestTime = entries[0].LastUpdatedSeconds;
                for (int i = 1; i < entries.Count; i++)
                {
                    if (entries[i].LastUpdatedSeconds < oldestTime)
                    {
                        oldestTime = entries[i].LastUpdatedSeconds;
                        oldest = i;
                    }
                }
                entries.RemoveAt(oldest);
            }

            entries.Add(new Entry(request, state, requested, cooldownUntilSeconds, nowSeconds));
        }

        /// <summary>
        /// Like Upsert, but it matches on a non-blank, exactly equal RequestId and never inserts.
        /// </summary>
        private void UpsertExact(
            TickRepairRequest request,
            MarketGapLifecycleState state,
            float cooldownUntilSeconds,
            float nowSeconds)
        {
            TrimExpired(nowSeconds);
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                if (!SameIdentity(entry.Request, request))
                    continue;
                entries[i] = new Entry(
                    request,
                    state,
                    requested: false,
                    Math.Max(entry.CooldownUntilSeconds, cooldownUntilSeconds),
                    nowSeconds);
                return;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry.
        /// </summary>
        private void TrimExpired(float nowSeconds)
        {
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                Entry entry = entries[i];
                bool activeAlive = entry.Requested &&
                    nowSeconds - entry.LastUpdatedSeconds <= ActiveRequestTtlSeconds;
                bool cooldownActive = entry.CooldownUntilSeconds > nowSeconds;
                // An entry is kept while it is in flight, while its cooldown runs, or for 8
                // seconds after its last update. For example, a Stale mark at t=10 with a deadline
                // of 12 is removed at the first trim after t=18.
                if (!activeAlive && !cooldownActive && nowSeconds - entry.LastUpdatedSeconds > ActiveRequestTtlSeconds)
                    entries.RemoveAt(i);
            }
        }

        /// <summary>
        /// Symbol and session must match exactly, while kind and reason ignore case and surrounding
        /// spaces; the request's own MeaningfullyOverlaps check then decides.
        /// </summary>
        private static bool Matches(TickRepairRequest left, TickRepairRequest right)
        {
            if (!string.Equals(left.Symbol, right.Symbol, StringComparison.Ordinal) ||
                left.ChartSessionId != right.ChartSessionId ||
                !SameNormalized(left.Kind, right.Kind) ||
                !SameNormalized(left.Reason, right.Reason))
                return false;
            return left.MeaningfullyOverlaps(right);
        }

        private static bool SameIdentity(TickRepairRequest left, TickRepairRequest right)
        {
            // Blank ids never match, so requests without an id cannot be marked stale or failed.
            return !string.IsNullOrWhiteSpace(left.RequestId) &&
                   !string.IsNullOrWhiteSpace(right.RequestId) &&
                   string.Equals(left.RequestId, right.RequestId, StringComparison.Ordinal);
        }

        private static bool SameNormalized(string left, string right)
        {
            return string.Equals(
                (left ?? string.Empty).Trim().ToUpperInvariant(),
                (right ?? string.Empty).Trim().ToUpperInvariant(),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// One registry slot: the latest request, its state, whether it is in flight, the cooldown
        /// deadline and the time of the last write, all in the caller's seconds.
        /// </summary>
        private readonly struct Entry
        {
            public readonly TickRepairRequest Request;
            public readonly MarketGapLifecycleState State;
            public readonly bool Requested;
            public readonly float CooldownUntilSeconds;
            public readonly float LastUpdatedSeconds;

            public Entry(
                TickRepairRequest request,
                MarketGapLifecycleState state,
                bool requested,
                float cooldownUntilSeconds,
                float lastUpdatedSeconds)
            {
                Request = request;
                State = state;
                Requested = requested;
                CooldownUntilSeconds = cooldownUntilSeconds;
                LastUpdatedSeconds = lastUpdatedSeconds;
            }
        }
    }

    /// <summary>
    /// Result of checking that applied repair trades are visible, including the window checked and
    /// optional interval statistics.
    /// </summary>
    public readonly struct MarketGapPostApplyVerification
    {
        public readonly string Symbol;
        public readonly string GapId;
        public readonly string RequestId;
        public readonly long WindowStartMs;
        public readonly long WindowEndMs;
        public readonly int AppliedTrades;
        public readonly int RenderTradesInWindow;
        public readonly MarketGapIntervalStatistics IntervalStatistics;
        public readonly MarketGapPostApplyState State;
        public readonly string Detail;

        /// <summary>
        /// Not-visible, insufficient-evidence and stale results block; NotApplicable,
        /// NoAppliedTrades and AppliedAndVisible do not.
        /// </summary>
        public bool IsBlocking =>
            State == MarketGapPostApplyState.AppliedButNotVisible ||
            State == MarketGapPostApplyState.InsufficientTemporalEvidence ||
            State == MarketGapPostApplyState.StaleRequest;

        /// <summary>
        /// Convenience overload with unmeasured (default) interval statistics, so no statistics
        /// text is appended to the detail.
        /// </summary>
        public MarketGapPostApplyVerification(
            string symbol,
            string gapId,
            string requestId,
            long windowStartMs,
            long windowEndMs,
            int appliedTrades,
            int renderTradesInWindow,
            MarketGapPostApplyState state,
            string detail)
            : this(
                symbol,
                gapId,
                requestId,
                windowStartMs,
                windowEndMs,
                appliedTrades,
                renderTradesInWindow,
                default(MarketGapIntervalStatistics),
                state,
                detail)
        {
        }

        public MarketGapPostApplyVerification(
            string symbol,
            string gapId,
            string requestId,
            long windowStartMs,
            long windowEndMs,
            int appliedTrades,
            int renderTradesInWindow,
            MarketGapIntervalStatistics intervalStatistics,
            MarketGapPostApplyState state,
            string detail)
        {
            Symbol = (symbol ?? string.Empty).Trim().ToUpperInvariant();
            GapId = gapId ?? string.Empty;
            RequestId = requestId ?? string.Empty;
            WindowStartMs = Math.Max(0L, windowStartMs);
            WindowEndMs = Math.Max(0L, windowEndMs);
            AppliedTrades = Math.Max(0, appliedTrades);
            RenderTradesInWindow = Math.Max(0, renderTradesInWindow);
            IntervalStatistics = intervalStatistics;
            State = state;
            // When statistics were measured, their telemetry text is appended after a single
            // space; for example, detail "ok" becomes "ok " followed by that text.
            Detail = intervalStatistics.IsMeasured
                ? (detail ?? string.Empty) + " " + intervalStatistics.ToTelemetryDetail()
                : detail ?? string.Empty;
        }
    }

    /// <summary>
    /// Summary of the gaps between successive distinct trade timestamps, plus an adaptive threshold
    /// above which the largest gap counts as a statistical gap. The default value has IsMeasured
    /// false.
    /// </summary>
    public readonly struct MarketGapIntervalStatistics
    {
        public readonly bool IsMeasured;
        public readonly int TradeCount;
        public readonly int UniqueTimeCount;
        public readonly int IntervalCount;
        public readonly long MeanDtMs;
        public readonly long MedianDtMs;
        public readonly long P95DtMs;
        public readonly long StdDtMs;
        public readonly long MadDtMs;
        public readonly long MaxDtMs;
        public readonly long AdaptiveThresholdMs;
        public readonly bool HasStatisticalGap;

        /// <summary>
        /// Six positive intervals, so seven distinct timestamps, are the minimum for the gap test
        /// to be trusted.
        /// </summary>
        public bool HasEnoughSamples => IntervalCount >= 6;
        /// <summary>
        /// True only for measured data with fewer than six intervals; unmeasured (default)
        /// statistics are never flagged.
        /// </summary>
        public bool HasInsufficientTemporalEvidence => IsMeasured && !HasEnoughSamples;

        /// <summary>The figures as space-separated key=value pairs, the form telemetry details use.</summary>
        public string ToTelemetryDetail() =>
            "trades=" + TradeCount + " unique_times=" + UniqueTimeCount + " intervals=" + IntervalCount +
            " mean_dt_ms=" + MeanDtMs + " median_dt_ms=" + MedianDtMs + " p95_dt_ms=" + P95DtMs + " std_dt_ms=" + StdDtMs +
            " mad_dt_ms=" + MadDtMs + " max_dt_ms=" + MaxDtMs + " threshold_ms=" + AdaptiveThresholdMs +
            " statistical_gap=" + (HasStatisticalGap ? "true" : "false");

        private MarketGapIntervalStatistics(
            bool isMeasured,
            int tradeCount,
            int uniqueTimeCount,
            int intervalCount,
            long meanDtMs,
            long medianDtMs,
            long p95DtMs,
            long stdDtMs,
            long madDtMs,
            long maxDtMs,
            long adaptiveThresholdMs,
            bool hasStatisticalGap)
        {
            IsMeasured = isMeasured;
            TradeCount = Math.Max(0, tradeCount);
            UniqueTimeCount = Math.Max(0, uniqueTimeCount);
            IntervalCount = Math.Max(0, intervalCount);
            MeanDtMs = Math.Max(0L, meanDtMs);
            MedianDtMs = Math.Max(0L, medianDtMs);
            P95DtMs = Math.Max(0L, p95DtMs);
            StdDtMs = Math.Max(0L, stdDtMs);
            MadDtMs = Math.Max(0L, madDtMs);
            MaxDtMs = Math.Max(0L, maxDtMs);
            AdaptiveThresholdMs = Math.Max(0L, adaptiveThresholdMs);
            HasStatisticalGap = hasStatisticalGap;
        }

        /// <summary>
        /// Collects timestamps of snapshot entries inside the inclusive window [windowStartMs,
        /// windowEndMs] and measures them. A non-positive start, an end at or before the start, or
        /// an empty snapshot returns unmeasured statistics.
        /// </summary>
        public static MarketGapIntervalStatistics FromSnapshot(
            MarketTickRenderSnapshot snapshot,
            long windowStartMs,
            long windowEndMs,
            long minFloorMs = 500L)
        {
            if (windowStartMs <= 0L || windowEndMs <= windowStartMs || snapshot.Count <= 0)
                return default;

            var times = new System.Collections.Generic.List<long>(snapshot.Count);
            for (int i = 0; i < snapshot.Count; i++)
            {
                long time = snapshot[i].TimeMs;
                if (time < windowStartMs || time > windowEndMs)
                    continue;
                times.Add(time);
            }
            return FromTimes(times, minFloorMs);
        }

        /// <summary>
        /// Ignores non-positive timestamps, sorts the rest and measures the positive differences
        /// between neighbours. An empty or all-non-positive input returns unmeasured statistics.
        /// </summary>
        public static MarketGapIntervalStatistics FromTimes(
            System.Collections.Generic.IReadOnlyList<long> sourceTimes,
            long minFloorMs = 500L)
        {
            if (sourceTimes == null || sourceTimes.Count <= 0)
                return default;

            var times = new System.Collections.Generic.List<long>(sourceTimes.Count);
            for (int i = 0; i < sourceTimes.Count; i++)
            {
                if (sourceTimes[i] <= 0L)
                    continue;
                times.Add(sourceTimes[i]);
            }
            if (times.Count <= 0)
                return default;

            times.Sort();
            var intervals = new System.Collections.Generic.List<long>(Math.Max(0, times.Count - 1));
            long previous = times[0];
            for (int i = 1; i < times.Count; i++)
            {
                long time = times[i];
                long dt = time - previous;
                if (dt > 0L)
                    intervals.Add(dt);
                previous = time;
            }

            // All timestamps are equal: the result is measured, with one distinct time, no
            // intervals, the floor as the threshold and never a gap.
            if (intervals.Count <= 0)
            {
                return new MarketGapIntervalStatistics(
                    isMeasured: true,
                    tradeCount: times.Count,
                    uniqueTimeCount: 1,
                    intervalCount: 0,
                    meanDtMs: 0L,
                    medianDtMs: 0L,
                    p95DtMs: 0L,
                    stdDtMs: 0L,
                    madDtMs: 0L,
                    maxDtMs: 0L,
                    adaptiveThresholdMs: Math.Max(0L, minFloorMs),
                    hasStatisticalGap: false);
            }

            intervals.Sort();
            double sum = 0d;
            for (int i = 0; i < intervals.Count; i++)
                sum += intervals[i];
            double mean = sum / intervals.Count;

            double variance = 0d;
            for (int i = 0; i < intervals.Count; i++)
            {
                double delta = intervals[i] - mean;
                variance += delta * delta;
            }
            // Population standard deviation, which divides by the interval count rather than the
            // count minus one.
            double std = Math.Sqrt(variance / intervals.Count);
            long median = PercentileSorted(intervals, 0.50);
            long p95 = PercentileSorted(intervals, 0.95);

            var absoluteDeviations = new System.Collections.Generic.List<long>(intervals.Count);
            for (int i = 0; i < intervals.Count; i++)
                absoluteDeviations.Add(Math.Abs(intervals[i] - median));
            absoluteDeviations.Sort();
            // Median absolute deviation of the intervals from their median; 1.4826 below scales it
            // to a standard-deviation estimate for normally distributed data.
            long mad = PercentileSorted(absoluteDeviations, 0.50);

            long madThreshold = median + (long)Math.Ceiling(3.0 * mad * 1.4826);
            long stdThreshold = (long)Math.Ceiling(mean + 2.0 * std);
            // The threshold is the largest of median + 3 scaled MAD, mean + 2 std, p95 and the
            // floor. For example, intervals [100,100,100,100,100,2000] give median 100, MAD 0,
            // mean about 416.7, std about 708.1 and p95 100, so the threshold is 1833, and max
            // 2000 exceeds it, flagging a gap.
            long threshold = Math.Max(
                Math.Max(madThreshold, stdThreshold),
                Math.Max(p95, Math.Max(0L, minFloorMs)));
            long max = intervals[intervals.Count - 1];
            // With fewer than six intervals a gap is never flagged, however large max is.
            bool hasStatisticalGap = intervals.Count >= 6 && max > threshold;

            return new MarketGapIntervalStatistics(
                isMeasured: true,
                tradeCount: times.Count,
                uniqueTimeCount: intervals.Count + 1,
                intervalCount: intervals.Count,
                meanDtMs: (long)Math.Round(mean),
                medianDtMs: median,
                p95DtMs: p95,
                stdDtMs: (long)Math.Round(std),
                madDtMs: mad,
                maxDtMs: max,
                adaptiveThresholdMs: threshold,
                hasStatisticalGap: hasStatisticalGap);
        }

        /// <summary>
        /// Nearest-rank lookup using the floor of (count - 1) * p without interpolation; for 10
        /// items, p 0.5 picks index 4 (the lower median) and p 0.95 picks index 8.
        /// </summary>
        private static long PercentileSorted(System.Collections.Generic.IReadOnlyList<long> sorted, double percentile)
        {
            if (sorted == null || sorted.Count <= 0)
                return 0L;

            double p = Math.Max(0.0, Math.Min(1.0, percentile));
            int index = (int)Math.Floor((sorted.Count - 1) * p);
            index = Math.Max(0, Math.Min(sorted.Count - 1, index));
            return sorted[index];
        }
    }

    /// <summary>
    /// Decides whether a repair's applied trades can be seen in the render store, both per apply
    /// and for a whole batch.
    /// </summary>
    public static class MarketGapPostApplyVerifier
    {
        /// <summary>
        /// Overload without statistics, so the adaptive gap test in the main overload is skipped.
        /// </summary>
        public static MarketGapPostApplyVerification Verify(
            TickRepairRequest request,
            int appliedTrades,
            int renderTradesInWindow,
            bool requestStillValid)
        {
            return Verify(
                request,
                appliedTrades,
                renderTradesInWindow,
                default(MarketGapIntervalStatistics),
                requestStillValid);
        }

        public static MarketGapPostApplyVerification Verify(
            TickRepairRequest request,
            int appliedTrades,
            int renderTradesInWindow,
            MarketGapIntervalStatistics intervalStatistics,
            bool requestStillValid)
        {
            // A stale request is reported first, even when its window is also invalid or nothing
            // was applied.
            if (!requestStillValid)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.StaleRequest,
                    "request became stale before visual verification");
            }

            // Validity uses StartMs/EndMs, while the reported window comes from
            // RecheckStartMs/RecheckEndMs in Build.
            if (request.StartMs <= 0L || request.EndMs <= request.StartMs)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.NotApplicable,
                    "invalid repair window");
            }

            if (appliedTrades <= 0)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.NoAppliedTrades,
                    "no repair trades were applied");
            }

            // A gap still flagged by enough measured samples overrides the count check, so the
            // result is not visible even when every applied trade is rendered.
            if (intervalStatistics.IsMeasured &&
                intervalStatistics.HasEnoughSamples &&
                intervalStatistics.HasStatisticalGap)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.AppliedButNotVisible,
                    "repair window still contains adaptive statistical gap");
            }

            // At least 95% of the applied trades must be rendered, and never fewer than one; for
            // example, 40 applied trades need 38 and 1 applied trade needs 1.
            int expected = Math.Max(1, (int)Math.Ceiling(appliedTrades * 0.95f));
            if (renderTradesInWindow >= expected)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.AppliedAndVisible,
                    "applied repair trades are visible in render store");
            }

            return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                MarketGapPostApplyState.AppliedButNotVisible,
                "repair trades are not sufficiently visible in target render window");
        }

        /// <summary>
        /// Batch-level overload without statistics; it checks only the 95% count rule after the
        /// stale and zero-expectation checks.
        /// </summary>
        public static MarketGapPostApplyVerification VerifyFinalCoverage(
            TickRepairRequest request,
            int expectedVisibleTrades,
            int appliedTrades,
            int renderTradesInWindow,
            bool requestStillValid)
        {
            return VerifyFinalCoverage(
                request,
                expectedVisibleTrades,
                appliedTrades,
                renderTradesInWindow,
                default(MarketGapIntervalStatistics),
                requestStillValid);
        }

        /// <summary>
        /// Checks a whole setup batch against the number of trades expected to be visible, not just
        /// those applied in one step.
        /// </summary>
        public static MarketGapPostApplyVerification VerifyFinalCoverage(
            TickRepairRequest request,
            int expectedVisibleTrades,
            int appliedTrades,
            int renderTradesInWindow,
            MarketGapIntervalStatistics intervalStatistics,
            bool requestStillValid)
        {
            if (!requestStillValid)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.StaleRequest,
                    "request became stale before final setup verification");
            }

            // A negative expected count clamps to zero and is reported as NoAppliedTrades, which
            // does not block.
            int expected = Math.Max(0, expectedVisibleTrades);
            if (expected <= 0)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.NoAppliedTrades,
                    "setup batch has no expected visible trades");
            }

            // Same 95% rule as Verify but against the expected count; for example, 10 expected
            // trades need ceil(9.5) = 10 rendered.
            int expectedVisible = Math.Max(1, (int)Math.Ceiling(expected * 0.95f));
            if (intervalStatistics.IsMeasured &&
                intervalStatistics.HasEnoughSamples &&
                intervalStatistics.HasStatisticalGap)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.AppliedButNotVisible,
                    "final setup window still contains adaptive statistical gap");
            }

            // Reached only when the statistics are measured with fewer than six intervals; unlike
            // Verify, a thin sample blocks here before the count is checked.
            if (intervalStatistics.HasInsufficientTemporalEvidence)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.InsufficientTemporalEvidence,
                    "final setup window has insufficient temporal evidence");
            }

            if (renderTradesInWindow >= expectedVisible)
            {
                return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                    MarketGapPostApplyState.AppliedAndVisible,
                    "final setup window coverage is visible in render store");
            }

            return Build(request, appliedTrades, renderTradesInWindow, intervalStatistics,
                MarketGapPostApplyState.AppliedButNotVisible,
                "final setup window coverage is below contract threshold");
        }

        private static MarketGapPostApplyVerification Build(
            TickRepairRequest request,
            int appliedTrades,
            int renderTradesInWindow,
            MarketGapPostApplyState state,
            string detail)
        {
            return Build(
                request,
                appliedTrades,
                renderTradesInWindow,
                default(MarketGapIntervalStatistics),
                state,
                detail);
        }

        /// <summary>
        /// Copies the request's symbol, gap id, request id and recheck window into the
        /// verification, alongside the counts, statistics, state and detail.
        /// </summary>
        private static MarketGapPostApplyVerification Build(
            TickRepairRequest request,
            int appliedTrades,
            int renderTradesInWindow,
            MarketGapIntervalStatistics intervalStatistics,
            MarketGapPostApplyState state,
            string detail)
        {
            return new MarketGapPostApplyVerification(
                request.Symbol,
                request.GapId,
                request.RequestId,
                request.RecheckStartMs,
                request.RecheckEndMs,
                appliedTrades,
                renderTradesInWindow,
                intervalStatistics,
                state,
                detail);
        }
    }

    /// <summary>
    /// Snapshot returned by RecordProcessed; the default value means the batch is unknown or
    /// already finished and should not be verified.
    /// </summary>
    public readonly struct RepairApplyBatchProgress
    {
        /// <summary>
        /// True only on the call that completes the batch.
        /// </summary>
        public readonly bool ShouldVerify;
        public readonly int ExpectedVisibleTrades;
        public readonly int ProcessedTrades;
        public readonly int AppliedTrades;

        public RepairApplyBatchProgress(
            bool shouldVerify,
            int expectedVisibleTrades,
            int processedTrades,
            int appliedTrades)
        {
            ShouldVerify = shouldVerify;
            ExpectedVisibleTrades = Math.Max(0, expectedVisibleTrades);
            ProcessedTrades = Math.Max(0, processedTrades);
            AppliedTrades = Math.Max(0, appliedTrades);
        }
    }

    public sealed partial class RepairApplyBatchTracker
    {
        /// <summary>
        /// Mutable per-batch counters, read and changed only while gate is held.
        /// </summary>
        private sealed class BatchState
        {
            public int QueuedTrades;
            public int ExpectedVisibleTrades;
            public int ProcessedTrades;
            public int AppliedTrades;
        }

        /// <summary>
        /// Guards batches so Register, RecordProcessed, Clear and PendingBatchCount can run from
        /// different threads.
        /// </summary>
        private readonly object gate = new object();
        private readonly System.Collections.Generic.Dictionary<string, BatchState> batches =
            new System.Collections.Generic.Dictionary<string, BatchState>(StringComparer.Ordinal);

        public int PendingBatchCount
        {
            get
            {
                lock (gate)
                    return batches.Count;
            }
        }

        /// <summary>
        /// Starts or replaces the batch for the request's key, which resets its counts. An empty
        /// key or a non-positive queued count registers nothing.
        /// </summary>
        public void Register(TickRepairRequest request, int queuedTrades, int expectedVisibleTrades)
        {
            string key = KeyFor(request);
            if (string.IsNullOrEmpty(key) || queuedTrades <= 0)
                return;

            lock (gate)
            {
                batches[key] = new BatchState
                {
                    QueuedTrades = Math.Max(1, queuedTrades),
                    ExpectedVisibleTrades = Math.Max(0, expectedVisibleTrades)
                };
            }
        }

        /// <summary>
        /// Counts one processed trade, and one applied trade when wasApplied is true, for the
        /// request's batch. Unknown or finished batches return the default progress.
        /// </summary>
        public RepairApplyBatchProgress RecordProcessed(TickRepairRequest request, bool wasApplied)
        {
            string key = KeyFor(request);
            if (string.IsNullOrEmpty(key))
                return default;

            lock (gate)
            {
                if (!batches.TryGetValue(key, out BatchState batch))
                    return default;

                batch.ProcessedTrades++;
                if (wasApplied)
                    batch.AppliedTrades++;

                // For example, with 3 queued trades the third call sees ProcessedTrades 3, returns
                // ShouldVerify true and removes the batch, so later calls for that key return the
                // default until it is registered again.
                bool complete = batch.ProcessedTrades >= batch.QueuedTrades;
                var progress = new RepairApplyBatchProgress(
                    complete,
                    batch.ExpectedVisibleTrades,
                    batch.ProcessedTrades,
                    batch.AppliedTrades);
                if (complete)
                    batches.Remove(key);
                return progress;
            }
        }

        /// <summary>
        /// Drops every pending batch; later RecordProcessed calls for them return the default
        /// progress.
        /// </summary>
        public void Clear()
        {
            lock (gate)
                batches.Clear();
        }
    }
}
