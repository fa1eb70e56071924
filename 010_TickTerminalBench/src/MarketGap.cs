/*
 * Deduplicates, orders and windows market trades and ticks for a chart. SignalSetupPayload filters
 * raw trades to one symbol and sample window and grades whether they cover it.
 * MarketTradeEventStore and MarketRenderTradeStore keep capped collections sorted by exchange time
 * and by chart position respectively, and use key sets to reject repeats; the render store also
 * hands out cached range snapshots. MarketGapAnalyzer walks such a snapshot to find stretches with
 * no drawn ticks, and can cut out parts already covered by aggregates. MarketVisualStore is a
 * generic capped list in chart-position order, and the remaining structs carry trade, quote,
 * candle and aggregate figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Immutable result of filtering trades for one setup window: the kept trades in time order,
    /// their time span, and a readiness verdict whose reason string names the first check that
    /// failed, or "ready".
    /// </summary>
    public sealed class SignalSetupPayload
    {
        /// <summary>
        /// Slack in milliseconds allowed at each end of the sample window before the trades count
        /// as not reaching that edge.
        /// </summary>
        public const long BoundaryToleranceMs = 2000;
        private readonly CachedMarketTrade[] trades;

        public DetectSetupRepairWindow Window { get; }
        public long CapturedAtMs { get; }
        public IReadOnlyList<CachedMarketTrade> Trades => trades;

        public long OldestTradeTimeMs { get; }
        public long NewestTradeTimeMs { get; }
        public bool IsReady { get; }
        public string ReadinessReason { get; }

        private SignalSetupPayload(
            DetectSetupRepairWindow window,
            long capturedAtMs,
            CachedMarketTrade[] trades,
            long oldestTradeTimeMs,
            long newestTradeTimeMs,
            bool isReady,
            string readinessReason)
        {
            Window = window;
            CapturedAtMs = capturedAtMs;
            // Null inputs become an empty array and an empty reason, so readers never see null.
            this.trades = trades ?? Array.Empty<CachedMarketTrade>();
            OldestTradeTimeMs = oldestTradeTimeMs;
            NewestTradeTimeMs = newestTradeTimeMs;
            IsReady = isReady;
            ReadinessReason = readinessReason ?? string.Empty;
        }

        /// <summary>
        /// Builds a payload in one pass. It keeps trades whose upper-cased symbol equals the
        /// window's symbol, whose time lies inclusively inside the sample window, and whose price
        /// and size are positive. It drops any trade whose MarketTradeKey was already seen, then
        /// sorts by time and grades coverage. An invalid window or null source yields an empty,
        /// not-ready payload.
        /// </summary>
        public static SignalSetupPayload Create(
            DetectSetupRepairWindow window,
            long capturedAtMs,
            IEnumerable<CachedMarketTrade> source)
        {
            var filtered = new List<CachedMarketTrade>();
            var signatures = new HashSet<MarketTradeKey>();

            if (window.IsValid && source != null)
            {
                foreach (CachedMarketTrade trade in source)
                {
                    // Trimmed and upper-cased before comparing, so a stored symbol with different
                    // case or padding still matches; the comparison itself is ordinal string
                    // equality.
                    string symbol = (trade.Symbol ?? string.Empty).Trim().ToUpperInvariant();
                    if (symbol != window.Symbol)
                        continue;
                    if (trade.TimeMs < window.SampleStartMs || trade.TimeMs > window.SampleEndMs)
                        continue;
                    // Written as negated greater-than so NaN prices or sizes are rejected as well
                    // as zero and negatives.
                    if (!(trade.Price > 0f) || !(trade.Size > 0f))
                        continue;

                    MarketTradeKey key = MarketTradeKey.FromTrade(
                        symbol,
                        trade.TimeMs,
                        trade.Price,
                        trade.Size,
                        trade.IsBuy,
                        trade.TradeId);
                    // HashSet.Add returns false for a key already present, so only the first trade
                    // with a given key survives; later copies are skipped.
                    if (!signatures.Add(key))
                        continue;
                    filtered.Add(trade);
                }
            }

            // List.Sort is not stable, so trades sharing a millisecond can come out in any
            // relative order.
            filtered.Sort((left, right) => left.TimeMs.CompareTo(right.TimeMs));
            CachedMarketTrade[] orderedTrades = filtered.ToArray();
            // With no trades both bounds are zero; the readiness checks below report "no_trades"
            // before either bound is used.
            long oldest = orderedTrades.Length > 0 ? orderedTrades[0].TimeMs : 0L;
            long newest = orderedTrades.Length > 0 ? orderedTrades[orderedTrades.Length - 1].TimeMs : 0L;
            string reason;
            // Checks run in a fixed order and the first match wins. Example with a sample window
            // of 10000–70000 ms: oldest 11500 is within 12000, so the start passes; newest 67000
            // is below 68000, so the reason is "stale_tail".
            if (!window.IsValid)
                reason = "invalid_window";
            else if (orderedTrades.Length == 0)
                reason = "no_trades";
            else if (oldest > window.SampleStartMs + BoundaryToleranceMs)
                reason = "missing_window_start";
            else if (newest < window.SampleEndMs - BoundaryToleranceMs)
                reason = "stale_tail";
            else
                reason = "ready";

            return new SignalSetupPayload(
                window,
                capturedAtMs,
                orderedTrades,
                oldest,
                newest,
                reason == "ready",
                reason);
        }
    }

    /// <summary>
    /// Finds empty stretches in the chart's tick display and trims them against drawn aggregates.
    /// Visual positions are chart indices, and durations are converted with the ticks-per-second
    /// rate.
    /// </summary>
    public static class MarketGapAnalyzer
    {
        /// <summary>
        /// Cuts each gap around the aggregates in coverage and writes the uncovered pieces to
        /// output, which is cleared first. Because coverageIndex only moves forward across gaps,
        /// both lists must be in ascending visual order. Example: speed 2 and minSeconds 1 give
        /// minTicks 2. A gap at 10–30 with coverage at 14–20 emits 10–14 (2 s) and 20–30 (5 s).
        /// Pieces shorter than minTicks are dropped, but a gap with no intersecting coverage is
        /// copied whole whatever its length.
        /// </summary>
        public static void SubtractPresentationCoverage(
            IReadOnlyList<MarketGap> gaps,
            IReadOnlyList<MarketAggregate> coverage,
            float speed,
            float minSeconds,
            List<MarketGap> output)
        {
            output.Clear();
            // Speed is floored at 1 and minSeconds at 0.1, so the division below never uses zero
            // and minTicks stays positive.
            float safeSpeed = Mathf.Max(1f, speed);
            float minTicks = safeSpeed * Mathf.Max(0.1f, minSeconds);
            int coverageIndex = 0;
            foreach (MarketGap gap in gaps)
            {
                float cursor = gap.VisualStart;
                // Skips aggregates ending at or before this gap's start; they cannot overlap this
                // gap or any later one.
                while (coverageIndex < coverage.Count &&
                       coverage[coverageIndex].VisualIndexEnd <= cursor)
                {
                    coverageIndex++;
                }

                bool intersects = false;
                for (int candidate = coverageIndex;
                     candidate < coverage.Count &&
                     coverage[candidate].VisualIndexStart < gap.VisualEnd;
                     candidate++)
                {
                    MarketAggregate aggregate = coverage[candidate];
                    // An aggregate already passed by the cursor, for example one nested inside an
                    // earlier aggregate, adds nothing.
                    if (aggregate.VisualIndexEnd <= cursor)
                        continue;

                    intersects = true;
                    // Clamped to the gap end, so a piece never runs past the gap even if the
                    // aggregate starts outside it.
                    float coveredStart = Mathf.Min(aggregate.VisualIndexStart, gap.VisualEnd);
                    if (coveredStart - cursor >= minTicks)
                        output.Add(new MarketGap(
                            cursor,
                            coveredStart,
                            (coveredStart - cursor) / safeSpeed,
                            gap.Kind,
                            gap.Reason));
                    // Max keeps the cursor from moving backward when an aggregate ends before a
                    // wider earlier one.
                    cursor = Mathf.Max(cursor, aggregate.VisualIndexEnd);
                    if (cursor >= gap.VisualEnd)
                        break;
                }

                // After the last intersecting aggregate, only the tail from the cursor to the gap
                // end remains, and it is kept only if it reaches minTicks.
                if (!intersects)
                    output.Add(gap);
                else if (gap.VisualEnd - cursor >= minTicks)
                    output.Add(new MarketGap(
                        cursor,
                        gap.VisualEnd,
                        (gap.VisualEnd - cursor) / safeSpeed,
                        gap.Kind,
                        gap.Reason));
            }
        }

        /// <summary>
        /// Scans a tick snapshot over [visualStart, visualEnd] and writes the empty stretches to
        /// output, sorted by start. Each tick covers a dot of renderRadius on each side. Example: 4
        /// ticks per second and minGapSeconds 1 give minTicks 4 and a radius of 1.4. Ticks at 10
        /// and 20 in a 0–30 window yield a middle gap 11.4–18.6 (1.8 s), a left-edge gap 0–8.6 and
        /// a right-edge gap 21.4–30.
        /// </summary>
        public static void AnalyzeTickSnapshot(
            MarketTickRenderSnapshot snapshot,
            bool useExternalFeed,
            float visualStart,
            float visualEnd,
            float visualTicksPerSecond,
            float minGapSeconds,
            List<MarketGap> output)
        {
            if (output == null)
                return;

            output.Clear();
            if (visualEnd <= visualStart)
                return;

            float secondsPerVisual = 1f / Mathf.Max(1f, visualTicksPerSecond);
            // At least one visual unit, so a rate or minimum near zero cannot make every tiny
            // space count as a gap.
            float minTicks = Mathf.Max(1f, visualTicksPerSecond * Mathf.Max(0.1f, minGapSeconds));

            // An empty snapshot reports the whole window as one gap.
            if (snapshot.Count <= 0)
            {
                AddGap(output, visualStart, visualEnd, secondsPerVisual, "empty-window", "NO SNAPSHOT TICKS");
                return;
            }

            float renderRadius = Mathf.Max(0.5f, visualTicksPerSecond * 0.35f);
            bool hasVisibleTicks = false;
            float coveredStart = visualStart;
            float firstCoveredStart = 0f;

            // coveredStart holds the right end of the drawn area so far and only grows, so middle
            // gaps come out right when ticks arrive in ascending visual order.
            long previousTimeMs = 0L;
            for (int i = 0; i < snapshot.Count; i++)
            {
                MarketTick tick = snapshot[i];
                float visualIndex = snapshot.GetVisualIndex(i, useExternalFeed);
                if (visualIndex < visualStart || visualIndex > visualEnd)
                    continue;

                float dotStart = visualIndex - renderRadius;
                float dotEnd = visualIndex + renderRadius;

                // The first visible tick only sets the initial cover; its left side is checked
                // against the window start after the loop.
                if (!hasVisibleTicks)
                {
                    hasVisibleTicks = true;
                    firstCoveredStart = dotStart;
                    // Clamped to visualStart, so a dot that pokes out of the left edge never moves
                    // the cover before the window.
                    coveredStart = Mathf.Max(visualStart, dotEnd);
                    previousTimeMs = tick.TimeMs;
                    continue;
                }

                if (dotStart - coveredStart >= minTicks)
                {
                    // The times bracketing the gap travel with it, so callers can tell a real
                    // trading pause from a drawing gap.
                    string middleReason = BuildMiddleReason(previousTimeMs, tick.TimeMs, minGapSeconds);
                    AddGap(output, coveredStart, dotStart, secondsPerVisual, "middle", middleReason, previousTimeMs, tick.TimeMs);
                }

                if (dotEnd > coveredStart)
                    coveredStart = dotEnd;

                previousTimeMs = tick.TimeMs;
            }

            // Ticks existed but all lay outside the window, so the whole window is reported.
            if (!hasVisibleTicks)
            {
                AddGap(output, visualStart, visualEnd, secondsPerVisual, "empty-window", "NO VISIBLE SNAPSHOT TICKS");
                return;
            }

            // A first dot that starts before visualStart makes this difference negative, so no
            // left gap is added.
            if (firstCoveredStart - visualStart >= minTicks)
                AddGap(output, visualStart, firstCoveredStart, secondsPerVisual, "left-edge", "WAITING CACHE REPAIR");
            if (visualEnd - coveredStart >= minTicks)
                AddGap(output, coveredStart, visualEnd, secondsPerVisual, "right-edge", "WAITING LIVE TICKS");

            // Middle gaps are already in order, but edge gaps are appended last and the left one
            // belongs first.
            output.Sort((a, b) => a.VisualStart.CompareTo(b.VisualStart));
        }

        /// <summary>
        /// Labels a middle gap. Either time zero or below gives "NO EXCHANGE TIME". Otherwise, a
        /// time difference of at least minGapSeconds means trades really paused; for example,
        /// 100000 to 101500 ms is 1.5 s, which with a 1 s minimum gives "UNFILLED TRADE TIME GAP".
        /// Anything shorter means the gap comes only from chart positioning.
        /// </summary>
        private static string BuildMiddleReason(long previousTimeMs, long currentTimeMs, float minGapSeconds)
        {
            if (previousTimeMs <= 0L || currentTimeMs <= 0L)
                return "NO EXCHANGE TIME";

            double seconds = (currentTimeMs - previousTimeMs) / 1000.0;
            if (seconds >= minGapSeconds)
                return "UNFILLED TRADE TIME GAP";

            return "RENDER/TIMEBASE GAP";
        }

        /// <summary>
        /// Shared gap builder; empty or inverted spans are silently dropped, and the duration is
        /// the span length times seconds per visual unit.
        /// </summary>
        private static void AddGap(
            List<MarketGap> output,
            float visualStart,
            float visualEnd,
            float secondsPerVisual,
            string kind,
            string reason,
            long timeStartMs = 0L,
            long timeEndMs = 0L)
        {
            if (visualEnd <= visualStart)
                return;
            output.Add(new MarketGap(
                visualStart,
                visualEnd,
                (visualEnd - visualStart) * secondsPerVisual,
                kind,
                reason,
                timeStartMs,
                timeEndMs));
        }
    }

    /// <summary>
    /// Trade record as kept in a cache; unlike MarketTradeEvent, the symbol is stored exactly as
    /// passed, and only the trade ID is null-guarded.
    /// </summary>
    public readonly struct CachedMarketTrade
    {
        public readonly string Symbol;
        public readonly long TimeMs;
        public readonly float Price;
        public readonly float Size;
        public readonly bool IsBuy;
        public readonly string TradeId;

        public CachedMarketTrade(
            string symbol,
            long timeMs,
            float price,
            float size,
            bool isBuy,
            string tradeId = "")
        {
            Symbol = symbol;
            TimeMs = timeMs;
            Price = price;
            Size = size;
            IsBuy = isBuy;
            TradeId = tradeId ?? string.Empty;
        }
    }

    public static class DetectSetupTradeOrdering
    {
        /// <summary>
        /// Sorts in place by time, breaking ties by ordinal trade ID, so equal-time trades get a
        /// repeatable order. Null or single-item lists are left alone.
        /// </summary>
        public static void SortChronological(List<CachedMarketTrade> trades)
        {
            if (trades == null || trades.Count < 2)
                return;

            trades.Sort((left, right) =>
            {
                int byTime = left.TimeMs.CompareTo(right.TimeMs);
                return byTime != 0
                    ? byTime
                    : string.CompareOrdinal(left.TradeId, right.TradeId);
            });
        }
    }

    /// <summary>
    /// Trade as received from a feed; the constructor trims and upper-cases the symbol and turns
    /// null IDs and sources into empty strings.
    /// </summary>
    public readonly struct MarketTradeEvent
    {
        public readonly string Symbol;
        public readonly long TimeMs;
        public readonly float Price;
        public readonly float Size;
        public readonly bool IsBuy;
        public readonly string TradeId;
        public readonly string Source;

        public MarketTradeEvent(
            string symbol,
            long timeMs,
            float price,
            float size,
            bool isBuy,
            string tradeId = "",
            string source = "")
        {
            Symbol = (symbol ?? string.Empty).Trim().ToUpperInvariant();
            TimeMs = timeMs;
            Price = price;
            Size = size;
            IsBuy = isBuy;
            TradeId = tradeId ?? string.Empty;
            Source = source ?? string.Empty;
        }
    }

    public sealed partial class MarketTradeEventStore
    {
        /// <summary>
        /// Most events kept; the earliest are dropped past this count, and the floor is 1.
        /// </summary>
        private readonly int capacity;
        private readonly BlockedSequence<MarketTradeEvent> events;
        /// <summary>
        /// Keys of events currently held; paired with canonicalKeys so that a match in either set
        /// marks a duplicate.
        /// </summary>
        private readonly HashSet<string> keys;
        private readonly HashSet<string> canonicalKeys;

        public int Count => events.Count;
        public int DuplicateCount { get; private set; }
        public int RejectedCount { get; private set; }

        public MarketTradeEventStore(int capacity)
        {
            this.capacity = Math.Max(1, capacity);
            events = new BlockedSequence<MarketTradeEvent>();
            keys = new HashSet<string>();
            canonicalKeys = new HashSet<string>();
        }

        public MarketTradeEvent this[int index] => events[index];

        public void Clear()
        {
            events.Clear();
            keys.Clear();
            canonicalKeys.Clear();
            DuplicateCount = 0;
            RejectedCount = 0;
        }

        /// <summary>
        /// Adds a trade unless it has a blank symbol or a non-positive price or size, counted as
        /// rejected, or its key or non-empty canonical key is already held, counted as a duplicate.
        /// Accepted events are inserted in time order, their keys recorded, and the oldest trimmed
        /// to capacity.
        /// </summary>
        public bool TryAdd(MarketTradeEvent item)
        {
            if (string.IsNullOrWhiteSpace(item.Symbol) || item.Price <= 0f || item.Size <= 0f)
            {
                RejectedCount++;
                return false;
            }

            string key = BuildKey(item);
            string canonicalKey = BuildCanonicalKey(item);
            if (keys.Contains(key) ||
                (!string.IsNullOrEmpty(canonicalKey) && canonicalKeys.Contains(canonicalKey)))
            {
                DuplicateCount++;
                return false;
            }

            InsertSorted(item);
            RememberKey(key, canonicalKey);
            TrimCapacity();
            return true;
        }

        /// <summary>
        /// Same validity and key checks as TryAdd without changing any state or counters, so an
        /// invalid trade reports false rather than a rejection.
        /// </summary>
        public bool Contains(MarketTradeEvent item)
        {
            if (string.IsNullOrWhiteSpace(item.Symbol) || item.Price <= 0f || item.Size <= 0f)
                return false;
            string key = BuildKey(item);
            string canonicalKey = BuildCanonicalKey(item);
            return keys.Contains(key) ||
                   (!string.IsNullOrEmpty(canonicalKey) && canonicalKeys.Contains(canonicalKey));
        }

        /// <summary>
        /// True when every positive timestamp is at least the previous positive one; events with
        /// time zero or below are skipped. For example, times 100, 0, 90 return false.
        /// </summary>
        public bool IsMonotonicByTimeMs()
        {
            long previous = long.MinValue;
            for (int i = 0; i < events.Count; i++)
            {
                long current = events[i].TimeMs;
                if (current > 0L && previous > current)
                    return false;
                if (current > 0L)
                    previous = current;
            }
            return true;
        }

        /// <summary>
        /// One-line text of the counters and the order check, formatted with the invariant culture
        /// so the digits and True/False do not vary by locale.
        /// </summary>
        public string BuildProofSummary()
        {
            return "events=" + Count.ToString(CultureInfo.InvariantCulture) +
                   " duplicates=" + DuplicateCount.ToString(CultureInfo.InvariantCulture) +
                   " rejected=" + RejectedCount.ToString(CultureInfo.InvariantCulture) +
                   " monotonic=" + IsMonotonicByTimeMs().ToString(CultureInfo.InvariantCulture);
        }

        private void InsertSorted(MarketTradeEvent item)
        {
            // Fast path for the usual in-order arrival: an event not earlier than the last is
            // appended. Events with no positive time also go to the end instead of being placed by
            // time.
            if (events.Count == 0 || item.TimeMs <= 0L || events[events.Count - 1].TimeMs <= item.TimeMs)
            {
                events.Add(item);
                return;
            }

            // Binary search for the first event strictly later than the new one, so it lands after
            // equal times. Example: times 100, 200, 200, 300 and a new 200 gives index 3, just
            // before 300.
            int low = 0;
            int high = events.Count - 1;
            while (low <= high)
            {
                int mid = low + (high - low) / 2;
                if (events[mid].TimeMs <= item.TimeMs)
                    low = mid + 1;
                else
                    high = mid - 1;
            }

            events.Insert(low, item);
        }

        private void RememberKey(string key, string canonicalKey)
        {
            keys.Add(key);
            if (!string.IsNullOrEmpty(canonicalKey))
                canonicalKeys.Add(canonicalKey);
        }

        /// <summary>
        /// Drops from the front, the earliest times, and forgets their keys, so a trimmed trade
        /// would be accepted again if it arrived later.
        /// </summary>
        private void TrimCapacity()
        {
            while (events.Count > capacity)
            {
                MarketTradeEvent removed = events[0];
                events.RemoveAt(0);
                keys.Remove(BuildKey(removed));
                string removedCanonical = BuildCanonicalKey(removed);
                if (!string.IsNullOrEmpty(removedCanonical))
                    canonicalKeys.Remove(removedCanonical);
            }
        }

        /// <summary>
        /// Scales by one hundred million and rounds half away from zero to a whole number, so close
        /// float values compare as equal integers.
        /// </summary>
        private static long Quantize(float value)
        {
            return (long)Math.Round(value * 100000000.0d, MidpointRounding.AwayFromZero);
        }
    }

    public sealed partial class MarketRenderTradeStore
    {
        /// <summary>
        /// Caps the ticks held; ticks with the lowest visual index are dropped first.
        /// </summary>
        private readonly int capacity;
        /// <summary>
        /// Kept sorted by VisualIndex; the binary searches and snapshots below depend on that
        /// order.
        /// </summary>
        private readonly BlockedSequence<MarketTick> ticks;
        private readonly HashSet<string> keys;
        private readonly HashSet<string> canonicalKeys;
        /// <summary>
        /// Map from key to the stored tick, so a lookup can return the stored copy with its own
        /// VisualIndex.
        /// </summary>
        private readonly Dictionary<string, MarketTick> ticksByKey;
        private readonly Dictionary<string, MarketTick> ticksByCanonicalKey;
        /// <summary>
        /// Last snapshot built, reused while no tick is added or removed and the same range and
        /// identifiers are asked for.
        /// </summary>
        private MarketTickRenderSnapshot cachedSnapshot;
        private bool hasCachedSnapshot;

        public int Count => ticks.Count;
        public int DuplicateCount { get; private set; }

        public MarketRenderTradeStore(int capacity)
        {
            this.capacity = Math.Max(1, capacity);
            ticks = new BlockedSequence<MarketTick>();
            keys = new HashSet<string>();
            canonicalKeys = new HashSet<string>();
            ticksByKey = new Dictionary<string, MarketTick>();
            ticksByCanonicalKey = new Dictionary<string, MarketTick>();
        }

        public MarketTick this[int index] => ticks[index];

        /// <summary>
        /// Copies all ticks, in visual order, into a new array.
        /// </summary>
        public MarketTick[] CopyTicks()
        {
            var copy = new MarketTick[Count];
            ticks.CopyTo(0, copy, 0, copy.Length);
            return copy;
        }

        /// <summary>
        /// Returns the ticks to rebuild from, combining the store with a buffer of recent arrivals.
        /// If the store holds no more than the buffer's capacity and every valid arrival is already
        /// present, the store's own ticks are returned. Otherwise a temporary store with the
        /// buffer's capacity merges stored ticks then arrivals, dropping duplicates and trimming
        /// the lowest visual indexes.
        /// </summary>
        public List<MarketTick> BuildRebuildInput(RingBuffer<MarketTick> arrivals)
        {
            bool alreadyContainsArrivals = Count <= arrivals.Capacity;
            for (int i = 0; alreadyContainsArrivals && i < arrivals.Count; i++)
            {
                MarketTick arrival = arrivals[i];
                // Arrivals with a non-positive price or size are ignored here, since Add would
                // reject them anyway.
                if (arrival.Price <= 0f ||
                    arrival.Size <= 0f ||
                    Contains(arrival))
                {
                    continue;
                }
                alreadyContainsArrivals = false;
            }

            MarketRenderTradeStore source = this;
            if (!alreadyContainsArrivals)
            {
                source = new MarketRenderTradeStore(arrivals.Capacity);
                for (int i = 0; i < Count; i++)
                    source.Add(this[i]);
                for (int i = 0; i < arrivals.Count; i++)
                    source.Add(arrivals[i]);
            }

            var result = new List<MarketTick>(source.Count);
            for (int i = 0; i < source.Count; i++)
                result.Add(source[i]);
            return result;
        }

        public void Clear()
        {
            ticks.Clear();
            keys.Clear();
            canonicalKeys.Clear();
            ticksByKey.Clear();
            ticksByCanonicalKey.Clear();
            InvalidateSnapshot();
            DuplicateCount = 0;
        }

        /// <summary>
        /// Adds a tick unless its price or size is not positive, or its key or non-empty canonical
        /// key is already held, which counts as a duplicate. The tick is placed by visual index,
        /// the snapshot cache is cleared, both key sets and both lookup maps are updated, and the
        /// store is trimmed to capacity.
        /// </summary>
        public bool Add(MarketTick tick)
        {
            if (tick.Price <= 0f || tick.Size <= 0f)
                return false;

            string key = BuildKey(tick);
            string canonicalKey = BuildCanonicalKey(tick);
            if (keys.Contains(key) ||
                (!string.IsNullOrEmpty(canonicalKey) && canonicalKeys.Contains(canonicalKey)))
            {
                DuplicateCount++;
                return false;
            }

            InsertSorted(tick);
            InvalidateSnapshot();
            keys.Add(key);
            ticksByKey[key] = tick;
            if (!string.IsNullOrEmpty(canonicalKey))
            {
                canonicalKeys.Add(canonicalKey);
                ticksByCanonicalKey[canonicalKey] = tick;
            }
            TrimCapacity();
            return true;
        }

        public bool Contains(MarketTick tick)
        {
            if (tick.Price <= 0f || tick.Size <= 0f)
                return false;
            string key = BuildKey(tick);
            string canonicalKey = BuildCanonicalKey(tick);
            return keys.Contains(key) ||
                   (!string.IsNullOrEmpty(canonicalKey) && canonicalKeys.Contains(canonicalKey));
        }

        /// <summary>
        /// True only if the tick is known by key or canonical key and its stored copy sits within
        /// the tolerance of the given visual index; the tolerance is never below 0.001.
        /// </summary>
        public bool ContainsVisible(MarketTick tick, float visualTolerance = 0.001f)
        {
            if (!TryGetStoredTick(tick, out MarketTick stored))
                return false;
            return Math.Abs(stored.VisualIndex - tick.VisualIndex) <= Math.Max(0.001f, visualTolerance);
        }

        public bool TryGetCanonical(MarketTick probe, out MarketTick tick)
        {
            return TryGetStoredTick(probe, out tick);
        }

        /// <summary>
        /// Moves a known tick to a new chart position. An unknown tick is added. A known one within
        /// the tolerance is left alone and returns false. Otherwise the stored copy is removed and
        /// the new one added, and the return value is Add's result.
        /// </summary>
        public bool TryHealOrReprojectKnown(MarketTick tick, float visualTolerance = 0.001f)
        {
            if (tick.Price <= 0f || tick.Size <= 0f)
                return false;
            if (!TryGetStoredTick(tick, out MarketTick stored))
                return Add(tick);

            if (Math.Abs(stored.VisualIndex - tick.VisualIndex) <= Math.Max(0.001f, visualTolerance))
                return false;

            // The stored copy is found by its own visual index and key, so a failed lookup leaves
            // the store unchanged.
            int index = FindStoredIndex(stored);
            if (index < 0)
                return false;
            RemoveAt(index);
            return Add(tick);
        }

        /// <summary>
        /// Clears everything, including the duplicate count, then adds each tick through Add, so
        /// invalid and repeated ticks are filtered and the capacity applies.
        /// </summary>
        public void RebuildFrom(IEnumerable<MarketTick> source)
        {
            Clear();
            if (source == null)
                return;
            foreach (MarketTick tick in source)
                Add(tick);
        }

        /// <summary>
        /// Maps the visual range to indexes, the first tick at or after visualStart and the last at
        /// or before visualEnd, then defers to BuildSnapshotByIndex for clamping and caching.
        /// </summary>
        public MarketTickRenderSnapshot BuildSnapshot(
            float visualStart,
            float visualEnd,
            long absoluteBaseIndex,
            int chartSessionId)
        {
            if (ticks.Count <= 0 || visualEnd < visualStart)
                return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, absoluteBaseIndex, chartSessionId);

            int first = FindFirstIndexAtOrAfter(visualStart);
            int last = FindLastIndexAtOrBefore(visualEnd);
            return BuildSnapshotByIndex(first, last, absoluteBaseIndex, chartSessionId);
        }

        /// <summary>
        /// Returns the inclusive index range as a snapshot. An empty store or inverted range gives
        /// an empty snapshot with start 0 and end -1. Indexes are clamped into the store, and a
        /// cached snapshot is returned as is when start, end, base index and session all match.
        /// </summary>
        public MarketTickRenderSnapshot BuildSnapshotByIndex(
            int startIndex,
            int endIndex,
            long absoluteBaseIndex,
            int chartSessionId)
        {
            if (ticks.Count <= 0 || endIndex < startIndex)
                return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, absoluteBaseIndex, chartSessionId);
            int start = Mathf.Clamp(startIndex, 0, ticks.Count - 1);
            int end = Mathf.Clamp(endIndex, 0, ticks.Count - 1);
            if (end < start)
                return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, absoluteBaseIndex, chartSessionId);
            if (hasCachedSnapshot &&
                cachedSnapshot.StartIndex == start &&
                cachedSnapshot.EndIndex == end &&
                cachedSnapshot.AbsoluteBaseIndex == absoluteBaseIndex &&
                cachedSnapshot.ChartSessionId == chartSessionId)
            {
                return cachedSnapshot;
            }

            // A freshly allocated array is handed to FromOwnedArray each time, and it becomes the
            // new cached snapshot.
            var result = new MarketTick[end - start + 1];
            ticks.CopyTo(start, result, 0, result.Length);
            cachedSnapshot = MarketTickRenderSnapshot.FromOwnedArray(result, start, end, absoluteBaseIndex, chartSessionId);
            hasCachedSnapshot = true;
            return cachedSnapshot;
        }

        /// <summary>
        /// Called on every change to the tick list, so a stale cached snapshot is never returned.
        /// </summary>
        private void InvalidateSnapshot()
        {
            hasCachedSnapshot = false;
            cachedSnapshot = default;
        }

        /// <summary>
        /// Lower-bound binary search: index of the first tick whose visual index is not below the
        /// argument, or Count if none is. Example: visual indexes 1, 2, 2, 5 and the argument 2
        /// give 1.
        /// </summary>
        public int FindFirstIndexAtOrAfter(float visualIndex)
        {
            int low = 0;
            int high = ticks.Count;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (ticks[mid].VisualIndex < visualIndex)
                    low = mid + 1;
                else
                    high = mid;
            }
            return low;
        }

        /// <summary>
        /// Upper-bound search minus one: index of the last tick at or below the argument, or -1 if
        /// none. Example: visual indexes 1, 2, 2, 5 and the argument 2 give 2; the argument 0 gives
        /// -1.
        /// </summary>
        public int FindLastIndexAtOrBefore(float visualIndex)
        {
            int low = 0;
            int high = ticks.Count;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (ticks[mid].VisualIndex <= visualIndex)
                    low = mid + 1;
                else
                    high = mid;
            }
            return low - 1;
        }

        /// <summary>
        /// Counts ticks with times inside [startMs, endMs]. It scans every tick because the store
        /// is ordered by visual index, not time. A start of zero or below, or an inverted range,
        /// counts nothing.
        /// </summary>
        public int CountByTimeRange(long startMs, long endMs)
        {
            if (ticks.Count <= 0 || startMs <= 0L || endMs < startMs)
                return 0;
            int count = 0;
            for (int i = 0; i < ticks.Count; i++)
            {
                long timeMs = ticks[i].TimeMs;
                if (timeMs >= startMs && timeMs <= endMs)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Like CountByTimeRange, but it first narrows by visual range with the two binary searches
        /// and only scans that slice.
        /// </summary>
        public int CountByTimeAndVisualRange(long startMs, long endMs, float visualStart, float visualEnd)
        {
            if (ticks.Count <= 0 || startMs <= 0L || endMs < startMs || visualEnd < visualStart)
                return 0;
            int first = FindFirstIndexAtOrAfter(visualStart);
            int last = FindLastIndexAtOrBefore(visualEnd);
            if (first < 0 || last < first || first >= ticks.Count)
                return 0;
            last = Mathf.Min(last, ticks.Count - 1);
            int count = 0;
            for (int i = first; i <= last; i++)
            {
                long timeMs = ticks[i].TimeMs;
                if (timeMs >= startMs && timeMs <= endMs)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Appends when the tick is not before the last one; otherwise inserts at the lower bound,
        /// before any ticks with an equal visual index. Returns the slot used.
        /// </summary>
        private int InsertSorted(MarketTick tick)
        {
            if (ticks.Count == 0 || ticks[ticks.Count - 1].VisualIndex <= tick.VisualIndex)
            {
                ticks.Add(tick);
                return ticks.Count - 1;
            }

            int index = FindFirstIndexAtOrAfter(tick.VisualIndex);
            ticks.Insert(index, tick);
            return index;
        }

        private void TrimCapacity()
        {
            while (ticks.Count > capacity)
                RemoveAt(0);
        }

        /// <summary>
        /// Looks up by exact key first, then by canonical key when one exists; returns default when
        /// neither matches.
        /// </summary>
        private bool TryGetStoredTick(MarketTick tick, out MarketTick stored)
        {
            string key = BuildKey(tick);
            if (ticksByKey.TryGetValue(key, out stored))
                return true;
            string canonicalKey = BuildCanonicalKey(tick);
            if (!string.IsNullOrEmpty(canonicalKey) && ticksByCanonicalKey.TryGetValue(canonicalKey, out stored))
                return true;
            stored = default;
            return false;
        }

        /// <summary>
        /// Searches only the run of ticks whose visual index equals the stored one exactly,
        /// starting at the lower bound, and matches by key or canonical key. Returns -1 when no
        /// tick in that run matches.
        /// </summary>
        private int FindStoredIndex(MarketTick stored)
        {
            int first = FindFirstIndexAtOrAfter(stored.VisualIndex);
            string key = BuildKey(stored);
            string canonicalKey = BuildCanonicalKey(stored);
            for (int i = first; i < ticks.Count && ticks[i].VisualIndex == stored.VisualIndex; i++)
            {
                MarketTick candidate = ticks[i];
                if (string.Equals(BuildKey(candidate), key, StringComparison.Ordinal) ||
                    (!string.IsNullOrEmpty(canonicalKey) &&
                     string.Equals(BuildCanonicalKey(candidate), canonicalKey, StringComparison.Ordinal)))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Otherwise the tick is removed from the list, both key
        /// sets and both maps, and the snapshot cache is cleared.
        /// </summary>
        private void RemoveAt(int index)
        {
            if (index < 0 || index >= ticks.Count)
                return;
            MarketTick removed = ticks[index];
            ticks.RemoveAt(index);
            InvalidateSnapshot();
            string key = BuildKey(removed);
            keys.Remove(key);
            ticksByKey.Remove(key);
            string canonicalKey = BuildCanonicalKey(removed);
            if (!string.IsNullOrEmpty(canonicalKey))
            {
                canonicalKeys.Remove(canonicalKey);
                ticksByCanonicalKey.Remove(canonicalKey);
            }
        }

        private static long Quantize(float value)
        {
            return (long)Math.Round(value * 100000000.0d, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Generic capped list kept in ascending order of the value visualSelector returns; it has no
    /// deduplication, and the lowest positions are dropped once capacity is exceeded.
    /// </summary>
    public sealed class MarketVisualStore<T>
    {
        private readonly int capacity;
        private readonly Func<T, float> visualSelector;
        private readonly BlockedSequence<T> items;

        public int Count => items.Count;

        public MarketVisualStore(int capacity, Func<T, float> visualSelector)
        {
            this.capacity = Math.Max(1, capacity);
            // A null selector throws at once, since every add and search calls it.
            this.visualSelector = visualSelector ?? throw new ArgumentNullException(nameof(visualSelector));
            items = new BlockedSequence<T>();
        }

        public T this[int index] => items[index];

        public void Clear() => items.Clear();

        /// <summary>
        /// Appends when the item is not before the last; otherwise inserts before items with an
        /// equal position. Then it trims from the front until the count is back within capacity.
        /// </summary>
        public void Add(T item)
        {
            float visualIndex = visualSelector(item);
            if (items.Count == 0 || visualSelector(items[items.Count - 1]) <= visualIndex)
            {
                items.Add(item);
            }
            else
            {
                int index = FindFirstIndexAtOrAfter(visualIndex);
                items.Insert(index, item);
            }

            while (items.Count > capacity)
                items.RemoveAt(0);
        }

        public void RebuildFrom(IEnumerable<T> source)
        {
            Clear();
            if (source == null)
                return;
            foreach (T item in source)
                Add(item);
        }

        /// <summary>
        /// Copies the items whose positions lie in [visualStart, visualEnd] into a new array; an
        /// empty store, inverted range or range with no items gives an empty array.
        /// </summary>
        public T[] BuildSnapshot(float visualStart, float visualEnd)
        {
            if (items.Count <= 0 || visualEnd < visualStart)
                return Array.Empty<T>();

            int first = FindFirstIndexAtOrAfter(visualStart);
            int last = FindLastIndexAtOrBefore(visualEnd);
            if (first >= items.Count || last < first)
                return Array.Empty<T>();

            var snapshot = new T[last - first + 1];
            for (int i = first; i <= last; i++)
                snapshot[i - first] = items[i];
            return snapshot;
        }

        /// <summary>
        /// Lower bound by selector value, returning Count when every item is smaller.
        /// </summary>
        private int FindFirstIndexAtOrAfter(float visualIndex)
        {
            int low = 0;
            int high = items.Count;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (visualSelector(items[mid]) < visualIndex)
                    low = mid + 1;
                else
                    high = mid;
            }
            return low;
        }

        /// <summary>
        /// Index of the last item at or below the value, or -1 when every item is larger.
        /// </summary>
        private int FindLastIndexAtOrBefore(float visualIndex)
        {
            int low = 0;
            int high = items.Count;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (visualSelector(items[mid]) <= visualIndex)
                    low = mid + 1;
                else
                    high = mid;
            }
            return low - 1;
        }
    }

    /// <summary>
    /// Plain candle record for a cached symbol and time; values are stored as given, without
    /// checks.
    /// </summary>
    public readonly struct CachedMarketCandle
    {
        public readonly string Symbol;
        public readonly long TimeMs;
        public readonly float Open;
        public readonly float High;
        public readonly float Low;
        public readonly float Close;
        public readonly float Volume;

        public CachedMarketCandle(string symbol, long timeMs, float open, float high, float low, float close, float volume)
        {
            Symbol = symbol;
            TimeMs = timeMs;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            Volume = volume;
        }
    }

    /// <summary>
    /// Point for drawing one trade at a chart position; IsSpot defaults to false.
    /// </summary>
    public readonly struct MarketTradeMarker
    {
        public readonly float Time;
        public readonly float Price;
        public readonly float Size;
        public readonly bool IsBuy;
        public readonly float VisualIndex;
        public readonly bool IsSpot;

        public MarketTradeMarker(float time, float price, float size, bool isBuy, float visualIndex, bool isSpot = false)
        {
            Time = time;
            Price = price;
            Size = size;
            IsBuy = isBuy;
            VisualIndex = visualIndex;
            IsSpot = isSpot;
        }
    }

    public readonly struct QuoteTick
    {
        public readonly float Time;
        public readonly float Price;
        public readonly float VisualIndex;

        public QuoteTick(float time, float price, float visualIndex)
        {
            Time = time;
            Price = price;
            VisualIndex = visualIndex;
        }
    }

    /// <summary>
    /// Candle with its chart span; IsBuy is derived, so a candle that closes at its open counts as
    /// a buy.
    /// </summary>
    public readonly struct HistoricalCandle
    {
        public readonly float Time;
        public readonly float Open;
        public readonly float High;
        public readonly float Low;
        public readonly float Close;
        public readonly float Size;
        public readonly float VisualIndexStart;
        public readonly float VisualIndexEnd;
        public readonly bool IsBuy;
        public readonly long TimeMs;

        public HistoricalCandle(
            float time,
            float open,
            float high,
            float low,
            float close,
            float size,
            float visualIndexStart,
            float visualIndexEnd,
            long timeMs = 0L)
        {
            Time = time;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            Size = size;
            VisualIndexStart = visualIndexStart;
            VisualIndexEnd = visualIndexEnd;
            IsBuy = close >= open;
            TimeMs = timeMs;
        }
    }

    /// <summary>
    /// Running open, high, low, close and buy/sell volume over a chart span. FirstOrder and
    /// LastOrder, with their trade IDs, record which trades set the open and close, so out-of-order
    /// ticks can still update them correctly.
    /// </summary>
    public readonly struct MarketAggregate
    {
        public readonly double FirstOrder;
        public readonly double LastOrder;
        public readonly string FirstTradeId;
        public readonly string LastTradeId;
        public readonly float Time;
        public readonly float VisualIndexStart;
        public readonly float VisualIndexEnd;
        public readonly float Open;
        public readonly float High;
        public readonly float Low;
        public readonly float Close;
        public readonly float BuyVolume;
        public readonly float SellVolume;
        public readonly bool IsBuy;

        public MarketAggregate(
            float time,
            float visualIndexStart,
            float visualIndexEnd,
            float open,
            float high,
            float low,
            float close,
            float buyVolume,
            float sellVolume,
            double firstOrder = double.NaN,
            double lastOrder = double.NaN,
            string firstTradeId = null,
            string lastTradeId = null)
        {
            // NaN marks an order that was not supplied, so it falls back to the time; the trade
            // IDs fall back to empty.
            FirstOrder = double.IsNaN(firstOrder) ? time : firstOrder;
            LastOrder = double.IsNaN(lastOrder) ? time : lastOrder;
            FirstTradeId = firstTradeId ?? string.Empty;
            LastTradeId = lastTradeId ?? string.Empty;
            Time = time;
            VisualIndexStart = visualIndexStart;
            VisualIndexEnd = visualIndexEnd;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            BuyVolume = buyVolume;
            SellVolume = sellVolume;
            IsBuy = close >= open;
        }

        /// <summary>
        /// Folds in a tick assumed to be the newest. It keeps the open, widens high and low, and
        /// sets the close and time. No order or IDs are passed on, so both orders become the new
        /// time and both trade IDs become empty.
        /// </summary>
        public MarketAggregate WithTick(float time, float price, float size, bool isBuy)
        {
            return new MarketAggregate(
                time,
                VisualIndexStart,
                VisualIndexEnd,
                Open,
                Mathf.Max(High, price),
                Mathf.Min(Low, price),
                price,
                BuyVolume + (isBuy ? size : 0f),
                SellVolume + (isBuy ? 0f : size));
        }

        public MarketAggregate WithOrderedTick(
            float time,
            float price,
            float size,
            bool isBuy,
            double order,
            string tradeId)
        {
            tradeId = tradeId ?? string.Empty;
            // A tick becomes the open when its order is smaller, or equal with an ordinally
            // smaller trade ID. Example: FirstOrder 5 and a tick with order 3 replace the open
            // with its price.
            bool isFirst = order < FirstOrder ||
                           (order == FirstOrder && string.CompareOrdinal(tradeId, FirstTradeId) < 0);
            // The close and time change only for a tick ordered after the current last one, so
            // late-arriving older trades update volume and range without moving the close.
            bool isLast = order > LastOrder ||
                          (order == LastOrder && string.CompareOrdinal(tradeId, LastTradeId) > 0);
            return new MarketAggregate(
                isLast ? time : Time,
                VisualIndexStart,
                VisualIndexEnd,
                isFirst ? price : Open,
                Mathf.Max(High, price),
                Mathf.Min(Low, price),
                isLast ? price : Close,
                BuyVolume + (isBuy ? size : 0f),
                SellVolume + (isBuy ? 0f : size),
                isFirst ? order : FirstOrder,
                isLast ? order : LastOrder,
                isFirst ? tradeId : FirstTradeId,
                isLast ? tradeId : LastTradeId);
        }

        /// <summary>
        /// Joins this aggregate with one that follows it: the span runs from this start to the
        /// later end, the open and first order come from this one, the close, time and last order
        /// from the later one, and volumes add up.
        /// </summary>
        public MarketAggregate MergeLater(MarketAggregate later)
        {
            return new MarketAggregate(
                later.Time,
                VisualIndexStart,
                later.VisualIndexEnd,
                Open,
                Mathf.Max(High, later.High),
                Mathf.Min(Low, later.Low),
                later.Close,
                BuyVolume + later.BuyVolume,
                SellVolume + later.SellVolume,
                FirstOrder,
                later.LastOrder,
                FirstTradeId,
                later.LastTradeId);
        }
    }
}
