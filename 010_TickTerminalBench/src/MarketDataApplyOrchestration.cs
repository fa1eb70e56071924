/*
 * Covers the repair side of live chart data. ChartConsumerBackpressure decides whether a live
 * trade event is held, dropped or accepted. TickRepairRequest carries a repair window with derived
 * identity keys and an overlap test, and TickRepairRequestQueue keeps a bounded set of them,
 * rejecting duplicates and overlaps, evicting weaker entries and honouring cooldowns. After a
 * repair, MarketGapCoverageClassifier, or DetectSetupRepairClassifier for detect-setup requests,
 * turns the fetch outcome into a verdict whose cooldown RememberVerdict stores, blocking
 * re-enqueue for a while. DetectSetupRepairPlanner builds the padded time window around a detected
 * setup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TickTerminalBench
{
    /// <summary>
    /// Hold is neither accept nor drop, so callers checking both properties leave a held event for
    /// later.
    /// </summary>
    public readonly struct ChartConsumerBackpressureDecision
    {
        public readonly ChartConsumerBackpressureAction Action;
        public readonly string Reason;

        public bool ShouldAccept => Action == ChartConsumerBackpressureAction.Accept;

        public bool ShouldDrop =>
            Action == ChartConsumerBackpressureAction.DropNoConsumer ||
            Action == ChartConsumerBackpressureAction.DropStaleSession ||
            Action == ChartConsumerBackpressureAction.DropOverload;

        public ChartConsumerBackpressureDecision(ChartConsumerBackpressureAction action, string reason)
        {
            Action = action;
            Reason = reason ?? string.Empty;
        }
    }

    public static class ChartConsumerBackpressure
    {
        /// <summary>
        /// Checks run in a fixed order: pause wins over everything, then missing consumer, then
        /// stale generation, then overload. A non-positive queueHighWatermark disables the overload
        /// check; with a watermark of 500, a pending count of 500 already drops.
        /// </summary>
        public static ChartConsumerBackpressureDecision Decide(
            string symbol,
            int eventGeneration,
            int activeGeneration,
            bool externalFeedEnabled,
            bool paused,
            bool hasSymbolConsumer,
            bool tradeSubscriptionExists,
            int pendingQueue,
            int queueHighWatermark)
        {
            if (paused)
            {
                return new ChartConsumerBackpressureDecision(
                    ChartConsumerBackpressureAction.Hold,
                    "simulator is paused");
            }

            if (!externalFeedEnabled ||
                string.IsNullOrWhiteSpace(symbol) ||
                !hasSymbolConsumer ||
                !tradeSubscriptionExists)
            {
                return new ChartConsumerBackpressureDecision(
                    ChartConsumerBackpressureAction.DropNoConsumer,
                    "no chart consumer owns this symbol");
            }

            if (eventGeneration != activeGeneration)
            {
                return new ChartConsumerBackpressureDecision(
                    ChartConsumerBackpressureAction.DropStaleSession,
                    "event belongs to stale feed generation");
            }

            if (queueHighWatermark > 0 && pendingQueue >= queueHighWatermark)
            {
                return new ChartConsumerBackpressureDecision(
                    ChartConsumerBackpressureAction.DropOverload,
                    "live queue is above high-watermark");
            }

            return new ChartConsumerBackpressureDecision(
                ChartConsumerBackpressureAction.Accept,
                "consumer can accept live trade");
        }
    }

    public readonly struct TickRepairRequest
    {
        public readonly string Symbol;
        public readonly int Generation;
        public readonly int ChartSessionId;
        public readonly long StartMs;
        public readonly long EndMs;
        public readonly int Priority;
        public readonly string Source;
        public readonly bool RequiresActiveFeedSession;
        public readonly string Kind;
        public readonly string Reason;
        public readonly string GapId;
        public readonly string RequestId;
        public readonly long RecheckStartMs;
        public readonly long RecheckEndMs;
        public readonly string Key;
        public readonly string CooldownKey;

        public TickRepairRequest(
            string symbol,
            int generation,
            int chartSessionId,
            long startMs,
            long endMs,
            int priority,
            string source,
            bool requiresActiveFeedSession,
            string kind = "",
            string reason = "",
            string gapId = "",
            string requestId = "",
            long recheckStartMs = 0L,
            long recheckEndMs = 0L)
        {
            Symbol = symbol ?? string.Empty;
            Generation = generation;
            ChartSessionId = chartSessionId;
            StartMs = startMs;
            EndMs = endMs;
            Priority = priority;
            Source = source ?? string.Empty;
            RequiresActiveFeedSession = requiresActiveFeedSession;
            Kind = kind ?? string.Empty;
            Reason = reason ?? string.Empty;
            GapId = gapId ?? string.Empty;
            // A default RequestId uses the raw symbol, trimmed and upper-cased by BuildRequestId,
            // with the null-safe Source.
            RequestId = string.IsNullOrWhiteSpace(requestId)
                ? BuildRequestId(symbol, startMs, endMs, Source)
                : requestId;
            // Recheck bounds fall back to the main window: for start 5000, end 9000 and both
            // recheck values 0, the result is 5000 to 9000, because 0 is less than 5000.
            RecheckStartMs = recheckStartMs > 0L ? recheckStartMs : startMs;
            RecheckEndMs = recheckEndMs >= RecheckStartMs ? recheckEndMs : endMs;
            // Key uses whole seconds, so windows differing only below a second share a key, e.g.
            // starts 12345 and 12999 both become 12; unlike BuildRequestId, the source is not
            // trimmed here.
            Key = BuildKey(Symbol, StartMs, EndMs, Source);
            // CooldownKey ignores Source, so a verdict cools down nearby requests with the same
            // session, kind and reason whatever their source.
            CooldownKey = BuildCooldownKey(Symbol, ChartSessionId, StartMs, EndMs, Kind, Reason);
        }

        public static string BuildRequestId(string symbol, long startMs, long endMs, string source)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant() + "|" +
                (source ?? string.Empty).Trim() + "|" +
                startMs.ToString(CultureInfo.InvariantCulture) + "|" +
                endMs.ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildKey(string symbol, long startMs, long endMs, string source)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant() + "|" +
                (startMs / 1000L).ToString(CultureInfo.InvariantCulture) + "|" +
                (endMs / 1000L).ToString(CultureInfo.InvariantCulture) + "|" +
                (source ?? string.Empty);
        }

        private static string BuildCooldownKey(
            string symbol,
            int chartSessionId,
            long startMs,
            long endMs,
            string kind,
            string reason)
        {
            // Integer division gives 10-second buckets, e.g. 123456 and 129999 both fall in bucket
            // 12.
            long startBucket = startMs / 10000L;
            long endBucket = endMs / 10000L;
            return (symbol ?? string.Empty).Trim().ToUpperInvariant() + "|" +
                chartSessionId.ToString(CultureInfo.InvariantCulture) + "|" +
                startBucket.ToString(CultureInfo.InvariantCulture) + "|" +
                endBucket.ToString(CultureInfo.InvariantCulture) + "|" +
                (kind ?? string.Empty).Trim().ToUpperInvariant().Replace(' ', '_') + "|" +
                (reason ?? string.Empty).Trim().ToUpperInvariant().Replace(' ', '_');
        }

        /// <summary>
        /// Requires the same Symbol, compared case-sensitively, and the same ChartSessionId. The
        /// overlap must reach half the narrower span and at least 250 ms: A 0–10000 and B 8000–9000
        /// overlap by 1000 against a 500 ms threshold, so they match. Touching or disjoint windows
        /// never match.
        /// </summary>
        public bool MeaningfullyOverlaps(TickRepairRequest other)
        {
            if (!string.Equals(Symbol, other.Symbol, StringComparison.Ordinal) ||
                ChartSessionId != other.ChartSessionId)
            {
                return false;
            }

            long overlapStart = Math.Max(StartMs, other.StartMs);
            long overlapEnd = Math.Min(EndMs, other.EndMs);
            long overlap = overlapEnd - overlapStart;
            if (overlap <= 0L)
            {
                return false;
            }

            long ownSpan = Math.Max(1L, EndMs - StartMs);
            long otherSpan = Math.Max(1L, other.EndMs - other.StartMs);
            long narrowerSpan = Math.Min(ownSpan, otherSpan);
            long meaningfulMs = Math.Max(250L, narrowerSpan / 2L);
            return overlap >= meaningfulMs;
        }
    }

    /// <summary>
    /// Unsorted list scanned linearly; queuedKeys mirrors the Keys in the list, and cooldownUntil
    /// maps both RequestIds and CooldownKeys to expiry times in seconds.
    /// </summary>
    public sealed class TickRepairRequestQueue
    {
        private readonly int capacity;
        private readonly List<TickRepairRequest> requests;
        private readonly HashSet<string> queuedKeys;
        private readonly Dictionary<string, float> cooldownUntil;

        public int Count => requests.Count;

        public TickRepairRequestQueue(int capacity)
        {
            this.capacity = Math.Max(1, capacity);
            requests = new List<TickRepairRequest>(this.capacity);
            queuedKeys = new HashSet<string>(StringComparer.Ordinal);
            cooldownUntil = new Dictionary<string, float>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Duplicate checks run before the cooldown check, so a duplicate of a queued request
        /// reports Duplicate even while it is cooling down.
        /// </summary>
        public TickRepairQueueEnqueueResult Enqueue(TickRepairRequest request, float nowSeconds)
        {
            if (queuedKeys.Contains(request.Key))
            {
                return TickRepairQueueEnqueueResult.Duplicate;
            }

            for (int i = 0; i < requests.Count; i++)
            {
                TickRepairRequest existing = requests[i];
                // On equal priority the queued request wins and the newcomer is rejected.
                if (existing.MeaningfullyOverlaps(request) &&
                    existing.Priority >= request.Priority)
                {
                    return TickRepairQueueEnqueueResult.Duplicate;
                }
            }

            if (IsCoolingDown(request, nowSeconds))
            {
                return TickRepairQueueEnqueueResult.CoolingDown;
            }

            // Iterates backwards so RemoveAt does not skip the next element; lower-priority
            // overlaps are replaced by the newcomer.
            for (int i = requests.Count - 1; i >= 0; i--)
            {
                TickRepairRequest existing = requests[i];
                if (existing.MeaningfullyOverlaps(request) &&
                    existing.Priority < request.Priority)
                {
                    queuedKeys.Remove(existing.Key);
                    requests.RemoveAt(i);
                }
            }

            // When full, the weakest entry (the first one on ties) is evicted only if it is
            // strictly weaker. With capacity 2 and priorities 5 and 3, a newcomer with 4 evicts
            // the 3, while a newcomer with 3 gets QueueFull.
            if (requests.Count >= capacity)
            {
                int weakestIndex = FindWeakestIndex();
                int weakestPriority = weakestIndex >= 0 ? requests[weakestIndex].Priority : int.MaxValue;
                if (weakestPriority >= request.Priority)
                {
                    return TickRepairQueueEnqueueResult.QueueFull;
                }

                queuedKeys.Remove(requests[weakestIndex].Key);
                requests.RemoveAt(weakestIndex);
            }

            requests.Add(request);
            queuedKeys.Add(request.Key);
            return TickRepairQueueEnqueueResult.Enqueued;
        }

        public bool TryDequeueBest(Func<TickRepairRequest, bool> isValid, out TickRepairRequest request)
        {
            return TryDequeueBest(isValid, null, out request);
        }

        /// <summary>
        /// In one pass, entries failing isValid are purged even if they are not chosen, while
        /// entries failing only the predicate stay queued. The highest priority wins, and ties go
        /// to the earliest entry because the comparison is strict.
        /// </summary>
        public bool TryDequeueBest(
            Func<TickRepairRequest, bool> isValid,
            Func<TickRepairRequest, bool> predicate,
            out TickRepairRequest request)
        {
            request = default;
            int bestIndex = -1;
            int bestPriority = int.MinValue;

            for (int i = 0; i < requests.Count; i++)
            {
                TickRepairRequest candidate = requests[i];
                if (isValid != null && !isValid(candidate))
                {
                    queuedKeys.Remove(candidate.Key);
                    requests.RemoveAt(i);
                    // Steps back so the element shifted into this index is checked too.
                    i--;
                    continue;
                }

                if (predicate != null && !predicate(candidate))
                {
                    continue;
                }

                if (candidate.Priority > bestPriority)
                {
                    bestPriority = candidate.Priority;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
            {
                return false;
            }

            request = requests[bestIndex];
            queuedKeys.Remove(request.Key);
            requests.RemoveAt(bestIndex);
            return true;
        }

        /// <summary>
        /// Read-only counterpart: invalid entries are skipped but not purged.
        /// </summary>
        public bool HasMatching(
            Func<TickRepairRequest, bool> isValid,
            Func<TickRepairRequest, bool> predicate)
        {
            for (int i = 0; i < requests.Count; i++)
            {
                TickRepairRequest candidate = requests[i];
                if (isValid != null && !isValid(candidate))
                {
                    continue;
                }

                if (predicate != null && !predicate(candidate))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Either the exact RequestId or the coarser CooldownKey blocks the request.
        /// </summary>
        public bool IsCoolingDown(TickRepairRequest request, float nowSeconds)
        {
            if (IsCoolingDownKey(request.RequestId, nowSeconds))
            {
                return true;
            }

            return IsCoolingDownKey(request.CooldownKey, nowSeconds);
        }

        /// <summary>
        /// Expiry is lazy: an entry counts while nowSeconds is below it and is deleted on the first
        /// lookup at or after that time.
        /// </summary>
        private bool IsCoolingDownKey(string key, float nowSeconds)
        {
            if (string.IsNullOrWhiteSpace(key) ||
                !cooldownUntil.TryGetValue(key, out float until))
            {
                return false;
            }

            if (nowSeconds < until)
            {
                return true;
            }

            cooldownUntil.Remove(key);
            return false;
        }

        /// <summary>
        /// A non-positive cooldown records nothing; otherwise both keys get now plus cooldown, e.g.
        /// 100 plus 30 gives 130, overwriting any earlier expiry even if it was later.
        /// </summary>
        public void RememberVerdict(
            TickRepairRequest request,
            MarketGapCoverageVerdict verdict,
            float nowSeconds)
        {
            if (verdict.CooldownSeconds <= 0f)
            {
                return;
            }

            float cooldownUntilValue = nowSeconds + verdict.CooldownSeconds;
            if (!string.IsNullOrWhiteSpace(request.RequestId))
            {
                cooldownUntil[request.RequestId] = cooldownUntilValue;
            }

            if (!string.IsNullOrWhiteSpace(request.CooldownKey))
            {
                cooldownUntil[request.CooldownKey] = cooldownUntilValue;
            }

            TrimExpiredCooldowns(nowSeconds);
        }

        private int FindWeakestIndex()
        {
            if (requests.Count <= 0)
            {
                return -1;
            }

            int weakestIndex = 0;
            int weakestPriority = requests[0].Priority;
            for (int i = 1; i < requests.Count; i++)
            {
                if (requests[i].Priority < weakestPriority)
                {
                    weakestPriority = requests[i].Priority;
                    weakestIndex = i;
                }
            }

            return weakestIndex;
        }

        /// <summary>
        /// Sweeps only when the map holds more than four times capacity, e.g. past 32 entries for
        /// capacity 8; unexpired entries survive, so the map can stay above that size.
        /// </summary>
        private void TrimExpiredCooldowns(float nowSeconds)
        {
            if (cooldownUntil.Count <= capacity * 4)
            {
                return;
            }

            var expired = new List<string>();
            foreach (var item in cooldownUntil)
            {
                if (nowSeconds >= item.Value)
                {
                    expired.Add(item.Key);
                }
            }

            for (int i = 0; i < expired.Count; i++)
            {
                cooldownUntil.Remove(expired[i]);
            }
        }
    }

    public static class MarketGapCoverageClassifier
    {
        public const string CoverageCovered = "covered";
        public const string CoveragePartial = "partial";
        public const string CoverageUnknown = "unknown";

        /// <summary>
        /// Applied trades take precedence over the reason text; the reason is compared trimmed and
        /// upper-cased, so " ok " matches "OK".
        /// </summary>
        public static MarketGapCoverageVerdict Classify(
            string coverageReason,
            int returnedTrades,
            int appliedTrades,
            int duplicateEvents)
        {
            string reason = (coverageReason ?? string.Empty).Trim().ToUpperInvariant();
            if (appliedTrades > 0)
            {
                // Duplicates count as handled: returned 100, applied 60, duplicates 20 gives
                // "REPAIR PARTIAL 80/100", while applied 60 with duplicates 40 is covered. With
                // returnedTrades 0, any applied trades count as covered.
                int handledTrades = Math.Max(0, appliedTrades) + Math.Max(0, duplicateEvents);
                if (returnedTrades > 0 && handledTrades < returnedTrades)
                {
                    return new MarketGapCoverageVerdict(
                        CoveragePartial,
                        "partial-queued",
                        "REPAIR PARTIAL " + handledTrades.ToString(CultureInfo.InvariantCulture) +
                            "/" + returnedTrades.ToString(CultureInfo.InvariantCulture),
                        false,
                        true,
                        0.5f);
                }

                return new MarketGapCoverageVerdict(
                    CoverageCovered,
                    "data-applied",
                    "REPAIRED " + appliedTrades.ToString(CultureInfo.InvariantCulture) + " TICKS",
                    true,
                    false,
                    0f);
            }

            if (reason == "OK")
            {
                if (returnedTrades <= 0)
                {
                    return new MarketGapCoverageVerdict(
                        CoverageCovered,
                        "confirmed-no-trades",
                        "NO TRADES",
                        true,
                        false,
                        30f);
                }

                // Every returned trade was already present, so the gap is confirmed without new
                // data.
                if (duplicateEvents >= returnedTrades)
                {
                    return new MarketGapCoverageVerdict(
                        CoverageCovered,
                        "verified-no-new-trades",
                        "NO NEW TRADES",
                        true,
                        false,
                        30f);
                }

                // OK with some returned trades that were neither applied nor duplicates.
                return new MarketGapCoverageVerdict(
                    CoverageCovered,
                    "covered-no-apply",
                    "COVERED NO APPLY",
                    true,
                    true,
                    8f);
            }

            if (reason == "INTERNAL_TRADE_GAP")
            {
                return new MarketGapCoverageVerdict(
                    CoveragePartial,
                    "cache-gap-confirmed",
                    "CACHE GAP",
                    false,
                    true,
                    10f);
            }

            if (reason == "REQUEST_BEFORE_CACHED_START" ||
                reason == "REQUEST_AFTER_CACHED_END" ||
                reason == "REQUEST_OUTSIDE_CACHED_WINDOW")
            {
                return new MarketGapCoverageVerdict(
                    CoverageUnknown,
                    "outside-cache-window",
                    "OUTSIDE CACHE",
                    false,
                    true,
                    12f);
            }

            if (reason == "NO_TRADES_FOR_SYMBOL")
            {
                return new MarketGapCoverageVerdict(
                    CoverageUnknown,
                    "no-symbol-cache",
                    "NO CACHED TRADES",
                    false,
                    true,
                    12f);
            }

            // Duplicates without an OK reason leave coverage unknown.
            if (returnedTrades > 0 && duplicateEvents >= returnedTrades)
            {
                return new MarketGapCoverageVerdict(
                    CoverageUnknown,
                    "duplicate-only-unverified",
                    "DUPLICATE ONLY",
                    false,
                    false,
                    8f);
            }

            // Fallback for every other reason, including an empty one.
            return new MarketGapCoverageVerdict(
                CoverageUnknown,
                "unverified-gap",
                "UNVERIFIED GAP",
                false,
                true,
                6f);
        }
    }

    /// <summary>
    /// The sample window runs from the hit time minus the sample length up to the hit time; the
    /// request window pads both sides. Invalid windows carry zero times and a reason.
    /// </summary>
    public readonly struct DetectSetupRepairWindow
    {
        public readonly string Symbol;
        public readonly string DetectId;
        public readonly string DetectName;
        public readonly long HitTimeMs;
        public readonly long SampleStartMs;
        public readonly long SampleEndMs;
        public readonly long RequestStartMs;
        public readonly long RequestEndMs;
        public readonly bool IsValid;
        public readonly string InvalidReason;

        public DetectSetupRepairWindow(
            string symbol,
            string detectId,
            string detectName,
            long hitTimeMs,
            long sampleStartMs,
            long sampleEndMs,
            long requestStartMs,
            long requestEndMs,
            bool isValid,
            string invalidReason)
        {
            Symbol = symbol ?? string.Empty;
            DetectId = detectId ?? string.Empty;
            DetectName = detectName ?? string.Empty;
            HitTimeMs = hitTimeMs;
            SampleStartMs = sampleStartMs;
            SampleEndMs = sampleEndMs;
            RequestStartMs = requestStartMs;
            RequestEndMs = requestEndMs;
            IsValid = isValid;
            InvalidReason = invalidReason ?? string.Empty;
        }
    }

    public static class DetectSetupRepairPlanner
    {
        public const long DefaultPaddingMs = 1500L;

        /// <summary>
        /// Sample length is at least 1 s and padding at least 1000 ms. Example: hit 100000, 2.5 s
        /// and padding 1500 give a sample of 97500–100000 and a request of 96000–101500; the
        /// request start never goes below 1.
        /// </summary>
        public static DetectSetupRepairWindow Build(
            string symbol,
            string detectId,
            string detectName,
            long hitTimeMs,
            float sampleSeconds,
            long paddingMs = DefaultPaddingMs)
        {
            string normalizedSymbol = (symbol ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(normalizedSymbol))
            {
                // Invalid windows keep the normalized symbol but the caller's detectId unchanged.
                return Invalid(normalizedSymbol, detectId, detectName, hitTimeMs, "invalid_symbol");
            }

            if (hitTimeMs <= 0L)
            {
                return Invalid(normalizedSymbol, detectId, detectName, hitTimeMs, "invalid_time");
            }

            long normalizedSampleMs = Math.Max(
                1000L,
                (long)Math.Round(Math.Max(1f, sampleSeconds) * 1000f));
            long normalizedPaddingMs = Math.Max(1000L, paddingMs);
            long sampleStartMs = hitTimeMs - normalizedSampleMs;
            long sampleEndMs = hitTimeMs;
            long requestStartMs = Math.Max(1L, sampleStartMs - normalizedPaddingMs);
            long requestEndMs = sampleEndMs + normalizedPaddingMs;
            if (requestEndMs <= requestStartMs)
            {
                return Invalid(normalizedSymbol, detectId, detectName, hitTimeMs, "invalid_window");
            }

            // A blank detectId is generated; otherwise it is trimmed. detectName is passed through
            // raw.
            return new DetectSetupRepairWindow(
                normalizedSymbol,
                string.IsNullOrWhiteSpace(detectId)
                    ? BuildDetectId(normalizedSymbol, detectName, hitTimeMs)
                    : detectId.Trim(),
                detectName,
                hitTimeMs,
                sampleStartMs,
                sampleEndMs,
                requestStartMs,
                requestEndMs,
                true,
                string.Empty);
        }

        /// <summary>
        /// Example: "btc", "Double Top", 123456 gives "BTC|detect|Double_Top|123456".
        /// </summary>
        public static string BuildDetectId(string symbol, string detectName, long hitTimeMs)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant() + "|" +
                   "detect|" +
                   (detectName ?? string.Empty).Trim().Replace(' ', '_') + "|" +
                   hitTimeMs.ToString(CultureInfo.InvariantCulture);
        }

        private static DetectSetupRepairWindow Invalid(
            string symbol,
            string detectId,
            string detectName,
            long hitTimeMs,
            string reason)
        {
            return new DetectSetupRepairWindow(
                symbol,
                detectId,
                detectName,
                hitTimeMs,
                0L,
                0L,
                0L,
                0L,
                false,
                reason);
        }
    }

    public static class DetectSetupRepairClassifier
    {
        public const float MinimumVisibleCoverageRatio = 0.95f;

        /// <summary>
        /// Matches on Kind or Source, so requests rewritten with kind "DETECT_SETUP" qualify, or on
        /// a Source that MarketTradeApplySource.Normalize maps to "detect_setup_snapshot".
        /// </summary>
        public static bool IsDetectSetupRequest(TickRepairRequest request)
        {
            return IsDetectSetupToken(request.Kind) ||
                   IsDetectSetupToken(request.Source) ||
                   string.Equals(
                       MarketTradeApplySource.Normalize(request.Source),
                       "detect_setup_snapshot",
                       StringComparison.Ordinal);
        }

        private static bool IsDetectSetupToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Hyphens and spaces become underscores and case is ignored, so "Detect-Setup"
            // matches.
            return string.Equals(
                value.Trim().Replace('-', '_').Replace(' ', '_'),
                "detect_setup",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike MarketGapCoverageClassifier, the decision rests on trades rendered in the window
        /// rather than on applied trades.
        /// </summary>
        public static MarketGapCoverageVerdict Classify(
            string coverageReason,
            int returnedTrades,
            int appliedTrades,
            int duplicateEvents,
            int renderTradesInWindow)
        {
            string reason = (coverageReason ?? string.Empty).Trim().ToUpperInvariant();
            int returned = Math.Max(0, returnedTrades);
            int rendered = Math.Max(0, renderTradesInWindow);
            // Needs at least the rounded-up 95% of returned trades and at least 1, e.g. 95 of 100.
            // Nothing returned never counts as enough.
            bool renderedEnough = returned > 0 &&
                !(rendered < Math.Max(
                        1,
                        (int)Math.Ceiling(returned * MinimumVisibleCoverageRatio)));

            // Some trades are visible but too few; the reason tells whether this pass applied
            // anything.
            if (returned > 0 && rendered > 0 && !renderedEnough)
            {
                string partialReason = appliedTrades > 0
                    ? "detect-setup-partial-queued"
                    : "detect-setup-visible-partial";
                return new MarketGapCoverageVerdict(
                    MarketGapCoverageClassifier.CoveragePartial,
                    partialReason,
                    "SETUP PARTIAL " + rendered.ToString(CultureInfo.InvariantCulture) +
                        "/" + returned.ToString(CultureInfo.InvariantCulture),
                    false,
                    true,
                    0.5f);
            }

            if (renderedEnough)
            {
                string coveredReason = appliedTrades > 0
                    ? "detect-setup-applied"
                    : "detect-setup-already-rendered";
                string label = appliedTrades > 0 ? "SETUP REPAIRED" : "SETUP ALREADY VISIBLE";
                return new MarketGapCoverageVerdict(
                    MarketGapCoverageClassifier.CoverageCovered,
                    coveredReason,
                    label,
                    true,
                    false,
                    30f);
            }

            // For setups an OK reason with nothing returned is not coverage, unlike the general
            // classifier, and it retries after a short cooldown.
            if (reason == "OK" && returnedTrades <= 0)
            {
                return new MarketGapCoverageVerdict(
                    MarketGapCoverageClassifier.CoverageUnknown,
                    "detect-setup-render-coverage-missing",
                    "SETUP NOT RENDERED",
                    false,
                    true,
                    2f);
            }

            // Rendering is zero here, because any rendered count was handled above; the reason
            // tells whether every returned trade was a duplicate.
            if (reason == "OK" && returnedTrades > 0)
            {
                string failedReason = duplicateEvents >= returnedTrades
                    ? "detect-setup-duplicate-render-miss"
                    : "detect-setup-render-apply-failed";
                return new MarketGapCoverageVerdict(
                    MarketGapCoverageClassifier.CoverageUnknown,
                    failedReason,
                    "SETUP APPLY FAILED",
                    false,
                    true,
                    2f);
            }

            if (reason == "INTERNAL_TRADE_GAP")
            {
                return new MarketGapCoverageVerdict(
                    MarketGapCoverageClassifier.CoveragePartial,
                    "detect-setup-cache-gap",
                    "SETUP CACHE GAP",
                    false,
                    true,
                    5f);
            }

            if (reason == "REQUEST_BEFORE_CACHED_START" ||
                reason == "REQUEST_AFTER_CACHED_END" ||
                reason == "REQUEST_OUTSIDE_CACHED_WINDOW")
            {
                return new MarketGapCoverageVerdict(
                    MarketGapCoverageClassifier.CoverageUnknown,
                    "detect-setup-outside-cache",
                    "SETUP OUTSIDE CACHE",
                    false,
                    true,
                    5f);
            }

            if (reason == "NO_TRADES_FOR_SYMBOL")
            {
                return new MarketGapCoverageVerdict(
                    MarketGapCoverageClassifier.CoverageUnknown,
                    "detect-setup-no-symbol-cache",
                    "SETUP NO CACHE",
                    false,
                    true,
                    5f);
            }

            // Fallback for every other reason, with the shortest non-partial cooldown in this
            // classifier.
            return new MarketGapCoverageVerdict(
                MarketGapCoverageClassifier.CoverageUnknown,
                "detect-setup-unverified",
                "SETUP UNVERIFIED",
                false,
                true,
                3f);
        }
    }
}
