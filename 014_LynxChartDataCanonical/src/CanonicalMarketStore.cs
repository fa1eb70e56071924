/*
 * Accumulates trades in memory, with one partition per instrument and each partition capped at a
 * fixed number of entries. Ingest first checks the envelope. It then finds or creates the
 * partition under a store-wide lock, and the partition, under its own lock, does one of three
 * things: merges the trade into an existing entry by identity or by fingerprint, rejects it on an
 * identity payload conflict, or adds it and evicts the earliest entries beyond the cap. The store
 * turns each partition outcome into Interlocked counters that Stats reads back. Reads copy entries
 * out in event-time order, optionally filtered to the chart sessions and feed generations that
 * observed them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lynx.ChartData.Contracts;
using Lynx.Trading;

namespace Lynx.ChartData.Canonical;

/// <summary>
/// Outcomes of Ingest, each mapped to one counter in the store. Both merge paths report
/// MergedDuplicate, and the store tells them apart only in its counters.
/// </summary>
public enum CanonicalIngestOutcome
{
    AcceptedNew,
    MergedDuplicate,
    RejectedInvalid,
    RejectedConflict
}

public readonly struct CanonicalIngestResult
{
    public CanonicalIngestOutcome Outcome { get; }
    public string Reason { get; }

    public CanonicalIngestResult(CanonicalIngestOutcome outcome, string reason)
    {
        Outcome = outcome;
        // A null reason is stored as empty, so a constructed result never has a null Reason. A
        // default-valued struct still holds null.
        Reason = reason ?? string.Empty;
    }
}

/// <summary>
/// Each merge increments MergedDuplicate and exactly one of MergedByStableIdentity or
/// MergedByMarketFingerprint. Evicted counts entries removed by the per-instrument cap, not
/// rejected trades.
/// </summary>
public readonly struct CanonicalMarketStoreStats
{
    public long AcceptedNew { get; }
    public long MergedDuplicate { get; }
    public long MergedByStableIdentity { get; }
    public long MergedByMarketFingerprint { get; }
    public long RejectedInvalid { get; }
    public long RejectedConflict { get; }
    public long Evicted { get; }

    public CanonicalMarketStoreStats(
        long acceptedNew,
        long mergedDuplicate,
        long mergedByStableIdentity,
        long mergedByMarketFingerprint,
        long rejectedInvalid,
        long rejectedConflict,
        long evicted)
    {
        AcceptedNew = acceptedNew;
        MergedDuplicate = mergedDuplicate;
        MergedByStableIdentity = mergedByStableIdentity;
        MergedByMarketFingerprint = mergedByMarketFingerprint;
        RejectedInvalid = rejectedInvalid;
        RejectedConflict = rejectedConflict;
        Evicted = evicted;
    }
}

/// <summary>
/// Holds one bit per origin value from 1 to 63, set by OriginFlag. Apart from None, no values are
/// named, so members come only from shifting.
/// </summary>
[Flags]
public enum MarketDataOriginSet : ulong
{
    None = 0
}

internal readonly partial struct ObservationScope : IEquatable<ObservationScope>
{
    /// <summary>
    /// Records where a trade was seen as an instrument, chart session and feed generation. The hash
    /// combines all three, so a HashSet lookup in Entry finds a scope only when all three match.
    /// </summary>
    private readonly InstrumentKey instrument;
    private readonly int session;
    private readonly int generation;

    public ObservationScope(InstrumentKey instrument, int session, int generation)
    {
        this.instrument = instrument;
        this.session = session;
        this.generation = generation;
    }

    public override bool Equals(object? obj)
        => obj is ObservationScope other && Equals(other);

    public override int GetHashCode()
        => HashCode.Combine(instrument, session, generation);
}

/// <summary>
/// A copy of one entry taken under the partition lock. Because scopes is a fresh array per
/// snapshot, observations of the same trade made later do not appear in it.
/// </summary>
public readonly struct CanonicalTradeSnapshot
{
    private readonly ObservationScope[]? scopes;

    public MarketTradeEnvelope Trade { get; }
    public long FirstIngestSequence { get; }
    public long LastIngestSequence { get; }
    public long ObservationCount { get; }
    public MarketDataOriginSet Origins { get; }
    /// <summary>
    /// Zero for a default-valued snapshot, whose scopes array is null.
    /// </summary>
    public int ScopeCount => scopes?.Length ?? 0;

    internal CanonicalTradeSnapshot(
        MarketTradeEnvelope trade,
        long firstIngestSequence,
        long lastIngestSequence,
        long observationCount,
        MarketDataOriginSet origins,
        ObservationScope[] scopes)
    {
        Trade = trade;
        FirstIngestSequence = firstIngestSequence;
        LastIngestSequence = lastIngestSequence;
        ObservationCount = observationCount;
        Origins = origins;
        this.scopes = scopes;
    }

    /// <summary>
    /// Always false for origins whose value maps to None in OriginFlag, such as zero.
    /// </summary>
    public bool HasOrigin(MarketDataOrigin origin)
        => (Origins & OriginFlag(origin)) != 0;

    public bool WasObservedBy(ChartSessionScope scope)
    {
        // An invalid scope or a default-valued snapshot answers false without scanning. Otherwise
        // it does a linear scan of the copied scopes.
        if (!scope.IsValid || scopes is null)
            return false;

        ObservationScope key = new(scope.Instrument, scope.ChartSessionId, scope.FeedGeneration);
        for (int i = 0; i < scopes.Length; i++)
        {
            if (scopes[i].Equals(key))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Origin value 3 gives 1UL &lt;&lt; 3 = 8. Values of 0, negatives and 64 or more return None,
    /// so they add nothing to Origins.
    /// </summary>
    internal static MarketDataOriginSet OriginFlag(MarketDataOrigin origin)
    {
        int bit = (int)origin;
        return bit is > 0 and < 64 ? (MarketDataOriginSet)(1UL << bit) : MarketDataOriginSet.None;
    }
}

/// <summary>
/// A lighter copy without sequence numbers or scopes, used by the tail-value reads so no scope
/// array is allocated per trade.
/// </summary>
public readonly struct CanonicalTradeValue
{
    public MarketTradeEnvelope Trade { get; }
    public long ObservationCount { get; }
    public MarketDataOriginSet Origins { get; }

    internal CanonicalTradeValue(MarketTradeEnvelope trade, long observationCount, MarketDataOriginSet origins)
    {
        Trade = trade;
        ObservationCount = observationCount;
        Origins = origins;
    }
}

/// <summary>
/// Bounded runtime-only canonical trade accumulator keyed by directly comparable immutable instrument identity.
/// </summary>
public sealed class CanonicalMarketStore
{
    private readonly int capacityPerSymbol;
    /// <summary>
    /// Guards only the partitions dictionary. It is released before a partition's own lock is
    /// taken, so the two locks never nest.
    /// </summary>
    private readonly object partitionsGate = new();
    private readonly Dictionary<InstrumentKey, SymbolPartition> partitions = new();
    /// <summary>
    /// Outcome counters changed only through Interlocked, outside any lock.
    /// </summary>
    private long acceptedNew;
    private long mergedDuplicate;
    private long mergedByStableIdentity;
    private long mergedByMarketFingerprint;
    private long rejectedInvalid;
    private long rejectedConflict;
    private long evicted;

    public CanonicalMarketStore(int capacityPerSymbol)
    {
        // A cap of zero or less is refused, because every partition trims itself to this size
        // after each new trade.
        if (capacityPerSymbol <= 0)
            throw new ArgumentOutOfRangeException(nameof(capacityPerSymbol));

        this.capacityPerSymbol = capacityPerSymbol;
    }

    /// <summary>
    /// Each counter is read atomically but separately, so during concurrent ingest the fields can
    /// come from slightly different moments. MergedDuplicate may briefly differ from the sum of its
    /// two parts.
    /// </summary>
    public CanonicalMarketStoreStats Stats => new(
        Interlocked.Read(ref acceptedNew),
        Interlocked.Read(ref mergedDuplicate),
        Interlocked.Read(ref mergedByStableIdentity),
        Interlocked.Read(ref mergedByMarketFingerprint),
        Interlocked.Read(ref rejectedInvalid),
        Interlocked.Read(ref rejectedConflict),
        Interlocked.Read(ref evicted));

    public CanonicalIngestResult Ingest(MarketTradeEnvelope trade)
    {
        // Invalid envelopes are counted and returned before any partition lookup, so they never
        // create a partition.
        if (!trade.IsValid)
        {
            Interlocked.Increment(ref rejectedInvalid);
            return new CanonicalIngestResult(CanonicalIngestOutcome.RejectedInvalid, "invalid_envelope");
        }

        // The partition decides the outcome under its own lock. The counters below are updated
        // after that lock is released.
        PartitionResult result = GetOrCreatePartition(trade.Instrument).Ingest(trade);
        switch (result.Outcome)
        {
            case CanonicalIngestOutcome.AcceptedNew:
                Interlocked.Increment(ref acceptedNew);
                // Only a newly accepted trade can push a partition over its cap, so eviction is
                // counted only on this path.
                if (result.Evicted > 0)
                    Interlocked.Add(ref evicted, result.Evicted);
                break;
            case CanonicalIngestOutcome.MergedDuplicate:
                Interlocked.Increment(ref mergedDuplicate);
                if (result.MergedByMarketFingerprint)
                    Interlocked.Increment(ref mergedByMarketFingerprint);
                else
                    Interlocked.Increment(ref mergedByStableIdentity);
                break;
            case CanonicalIngestOutcome.RejectedConflict:
                Interlocked.Increment(ref rejectedConflict);
                break;
            // Any other outcome is counted as invalid. The partition itself only returns the three
            // outcomes above.
            default:
                Interlocked.Increment(ref rejectedInvalid);
                break;
        }

        return new CanonicalIngestResult(result.Outcome, result.Reason);
    }

    public IReadOnlyList<CanonicalTradeSnapshot> GetSnapshot(string symbol)
        => GetSnapshot(LegacyBybitMarket.Instrument(symbol));

    public IReadOnlyList<CanonicalTradeSnapshot> GetSnapshot(InstrumentKey normalized)
    {
        if (!TryGetPartition(normalized, out SymbolPartition? partition))
            return Array.Empty<CanonicalTradeSnapshot>();

        // The default scope is ignored because filtering is off, so every entry in the partition
        // is returned in order.
        return partition!.Snapshot(default, filterByScope: false);
    }

    public int GetCount(string symbol)
        => GetCount(LegacyBybitMarket.Instrument(symbol));

    public int GetCount(InstrumentKey normalized)
    {
        return TryGetPartition(normalized, out SymbolPartition? partition)
            ? partition!.Count
            : 0;
    }

    public IReadOnlyList<CanonicalTradeSnapshot> GetSnapshot(ChartSessionScope scope)
    {
        // Returns only entries observed with this exact instrument, chart session and feed
        // generation.
        if (!scope.IsValid || !TryGetPartition(scope.Instrument, out SymbolPartition? partition))
            return Array.Empty<CanonicalTradeSnapshot>();

        return partition!.Snapshot(scope, filterByScope: true);
    }

    public IReadOnlyList<CanonicalTradeSnapshot> GetTailSnapshot(ChartSessionScope scope, int maxCount)
    {
        // A non-positive maxCount or an unknown instrument yields the shared empty array without
        // locking the partition.
        if (!scope.IsValid || maxCount <= 0 || !TryGetPartition(scope.Instrument, out SymbolPartition? partition))
            return Array.Empty<CanonicalTradeSnapshot>();

        return partition!.ScopedTailSnapshot(scope, maxCount);
    }

    public IReadOnlyList<CanonicalTradeValue> GetTailValueSnapshot(ChartSessionScope scope, int maxCount)
    {
        if (!scope.IsValid || maxCount <= 0 || !TryGetPartition(scope.Instrument, out SymbolPartition? partition))
            return Array.Empty<CanonicalTradeValue>();

        return partition!.ScopedTailValueSnapshot(scope, maxCount);
    }

    public IReadOnlyList<CanonicalTradeValue> GetSessionTailValueSnapshot(
        InstrumentKey symbol,
        int chartSessionId,
        int maxCount)
    {
        // Matches entries by instrument and session id through each entry's HasSession, rather
        // than by a full ChartSessionScope.
        if (!symbol.IsValid || chartSessionId <= 0 || maxCount <= 0 ||
            !TryGetPartition(symbol, out SymbolPartition? partition))
        {
            return Array.Empty<CanonicalTradeValue>();
        }

        return partition!.SessionTailValueSnapshot(symbol, chartSessionId, maxCount);
    }

    public IReadOnlyList<CanonicalTradeValue> GetSessionTailValueSnapshot(
        string symbol,
        int chartSessionId,
        int maxCount)
            => GetSessionTailValueSnapshot(LegacyBybitMarket.Instrument(symbol), chartSessionId, maxCount);

    private SymbolPartition GetOrCreatePartition(InstrumentKey symbol)
    {
        lock (partitionsGate)
        {
            // A partition is created on the first valid trade for an instrument and is never
            // removed, so the dictionary grows with the number of instruments seen.
            if (!partitions.TryGetValue(symbol, out SymbolPartition? partition))
            {
                partition = new SymbolPartition(capacityPerSymbol);
                partitions.Add(symbol, partition);
            }

            return partition!;
        }
    }

    private bool TryGetPartition(InstrumentKey symbol, out SymbolPartition? partition)
    {
        lock (partitionsGate)
        {
            return partitions.TryGetValue(symbol, out partition);
        }
    }

    private static string NormalizeSymbol(string symbol)
        => (symbol ?? string.Empty).Trim().ToUpperInvariant();

    private readonly struct PartitionResult
    {
        public CanonicalIngestOutcome Outcome { get; }
        public string Reason { get; }
        public int Evicted { get; }
        public bool MergedByMarketFingerprint { get; }

        public PartitionResult(
            CanonicalIngestOutcome outcome,
            string reason,
            int evicted = 0,
            bool mergedByMarketFingerprint = false)
        {
            Outcome = outcome;
            Reason = reason;
            Evicted = evicted;
            MergedByMarketFingerprint = mergedByMarketFingerprint;
        }
    }

    /// <summary>
    /// Holds one instrument's entries in three indexes that share the same Entry objects: by
    /// identity, by fingerprint and in sorted order. Every read and write happens under gate, which
    /// keeps the three indexes consistent.
    /// </summary>
    private sealed class SymbolPartition
    {
        private readonly int capacity;
        private readonly object gate = new();
        private readonly Dictionary<MarketTradeIdentity, Entry> byIdentity = new();
        private readonly Dictionary<MarketTradeFingerprint, Entry> byFingerprint = new();
        /// <summary>
        /// Sorted by OrderKey. This gives both the oldest-first order of every read and the order
        /// of eviction.
        /// </summary>
        private readonly SortedDictionary<OrderKey, Entry> ordered = new();

        public SymbolPartition(int capacity)
        {
            this.capacity = capacity;
        }

        public int Count
        {
            get
            {
                lock (gate)
                    return ordered.Count;
            }
        }

        public PartitionResult Ingest(MarketTradeEnvelope trade)
        {
            lock (gate)
            {
                // Identity is checked before fingerprint. A matching identity with a different
                // payload is rejected even when a fingerprint would match.
                if (byIdentity.TryGetValue(trade.Identity, out Entry? entry))
                {
                    // A conflicting trade leaves the stored entry unchanged, including its counts
                    // and scopes.
                    if (!entry!.HasEquivalentPayload(trade))
                        return new PartitionResult(CanonicalIngestOutcome.RejectedConflict, "identity_payload_conflict");

                    entry.Observe(trade);
                    return new PartitionResult(CanonicalIngestOutcome.MergedDuplicate, "canonical_identity_merged");
                }

                // The entry keeps its first trade. The incoming identity is not added to
                // byIdentity, so a later copy with that identity again merges through this
                // fingerprint path.
                if (byFingerprint.TryGetValue(trade.Fingerprint, out entry))
                {
                    entry!.Observe(trade);
                    return new PartitionResult(CanonicalIngestOutcome.MergedDuplicate, "market_fingerprint_merged", 0, true);
                }

                Entry created = new(trade);
                OrderKey orderKey = new(trade);
                // All three indexes are filled before trimming, so the new entry takes part in
                // eviction like any other.
                byIdentity.Add(trade.Identity, created);
                byFingerprint.Add(trade.Fingerprint, created);
                ordered.Add(orderKey, created);
                // Usually evicts one entry when the partition is full. That can be the entry just
                // added when its event time is the earliest held.
                int evicted = TrimCapacity();
                return new PartitionResult(CanonicalIngestOutcome.AcceptedNew, "new_canonical_trade", evicted);
            }
        }

        public IReadOnlyList<CanonicalTradeSnapshot> Snapshot(
            ChartSessionScope scope,
            bool filterByScope)
        {
            lock (gate)
            {
                List<CanonicalTradeSnapshot> result = new(ordered.Count);
                foreach (KeyValuePair<OrderKey, Entry> item in ordered)
                {
                    if (!filterByScope || item.Value.HasScope(scope))
                        result.Add(item.Value.Snapshot());
                }

                // An empty result returns the shared empty array. Otherwise the list is copied to
                // an exact-size array.
                return result.Count == 0 ? Array.Empty<CanonicalTradeSnapshot>() : result.ToArray();
            }
        }

        public IReadOnlyList<CanonicalTradeSnapshot> ScopedTailSnapshot(ChartSessionScope scope, int maxCount)
        {
            lock (gate)
            {
                // The first pass counts matches so the array can be sized exactly. For example,
                // with 10 matches and maxCount 3, count is 3 and skip is 7.
                int matching = 0;
                foreach (KeyValuePair<OrderKey, Entry> item in ordered)
                {
                    if (item.Value.HasScope(scope))
                        matching++;
                }

                int count = Math.Min(matching, maxCount);
                if (count <= 0)
                    return Array.Empty<CanonicalTradeSnapshot>();

                int skip = matching - count;
                CanonicalTradeSnapshot[] result = new CanonicalTradeSnapshot[count];
                int seen = 0;
                int written = 0;
                foreach (KeyValuePair<OrderKey, Entry> item in ordered)
                {
                    if (!item.Value.HasScope(scope))
                        continue;

                    // The post-increment counts every match, so in that example only the 8th, 9th
                    // and 10th matches are written, oldest first.
                    if (seen++ >= skip)
                        result[written++] = item.Value.Snapshot();
                }
                return result;
            }
        }

        public IReadOnlyList<CanonicalTradeValue> ScopedTailValueSnapshot(
            ChartSessionScope scope,
            int maxCount)
        {
            lock (gate)
            {
                // Uses the same two-pass tail selection as ScopedTailSnapshot, but emits
                // CanonicalTradeValue and allocates no scope arrays.
                int matching = 0;
                foreach (KeyValuePair<OrderKey, Entry> item in ordered)
                {
                    if (item.Value.HasScope(scope))
                        matching++;
                }

                int count = Math.Min(matching, maxCount);
                if (count <= 0)
                    return Array.Empty<CanonicalTradeValue>();

                int skip = matching - count;
                CanonicalTradeValue[] result = new CanonicalTradeValue[count];
                int seen = 0;
                int written = 0;
                foreach (KeyValuePair<OrderKey, Entry> item in ordered)
                {
                    if (!item.Value.HasScope(scope))
                        continue;

                    if (seen++ >= skip)
                        result[written++] = item.Value.ValueSnapshot();
                }
                return result;
            }
        }

        public IReadOnlyList<CanonicalTradeValue> SessionTailValueSnapshot(
            InstrumentKey symbol,
            int chartSessionId,
            int maxCount)
        {
            lock (gate)
            {
                // Uses the same two-pass tail selection, matching on instrument and session id
                // through HasSession instead of a full scope.
                int matching = 0;
                foreach (KeyValuePair<OrderKey, Entry> item in ordered)
                {
                    if (item.Value.HasSession(symbol, chartSessionId))
                        matching++;
                }

                int count = Math.Min(matching, maxCount);
                if (count <= 0)
                    return Array.Empty<CanonicalTradeValue>();

                int skip = matching - count;
                CanonicalTradeValue[] result = new CanonicalTradeValue[count];
                int seen = 0;
                int written = 0;
                foreach (KeyValuePair<OrderKey, Entry> item in ordered)
                {
                    if (!item.Value.HasSession(symbol, chartSessionId))
                        continue;

                    if (seen++ >= skip)
                        result[written++] = item.Value.ValueSnapshot();
                }
                return result;
            }
        }

        /// <summary>
        /// Removes the entry with the smallest OrderKey, that is the earliest event time, from all
        /// three indexes until the count fits the cap. It returns how many entries were removed.
        /// </summary>
        private int TrimCapacity()
        {
            int trimmed = 0;
            while (ordered.Count > capacity)
            {
                using IEnumerator<KeyValuePair<OrderKey, Entry>> iterator = ordered.GetEnumerator();
                if (!iterator.MoveNext())
                    break;

                KeyValuePair<OrderKey, Entry> first = iterator.Current;
                ordered.Remove(first.Key);
                byIdentity.Remove(first.Value.Trade.Identity);
                byFingerprint.Remove(first.Value.Trade.Fingerprint);
                trimmed++;
            }
            return trimmed;
        }
    }

    /// <summary>
    /// Holds one canonical trade together with the union of every observation merged into it. It is
    /// mutated only under its partition's gate.
    /// </summary>
    private sealed class Entry
    {
        private readonly HashSet<ObservationScope> scopes = new();

        public MarketTradeEnvelope Trade { get; }
        public long FirstSequence { get; private set; }
        public long LastSequence { get; private set; }
        public long ObservationCount { get; private set; }
        public MarketDataOriginSet Origins { get; private set; }

        public Entry(MarketTradeEnvelope trade)
        {
            Trade = trade;
            FirstSequence = trade.IngestSequence;
            LastSequence = trade.IngestSequence;
            ObservationCount = 1;
            Origins = CanonicalTradeSnapshot.OriginFlag(trade.Origin);
            // Records the first observation's own scope, so an entry always has at least one
            // scope.
            scopes.Add(new ObservationScope(trade.Instrument, trade.ChartSessionId, trade.FeedGeneration));
        }

        /// <summary>
        /// Compares event time, price, size and side only. Copies from other origins, sessions or
        /// feed generations count as equivalent when these match.
        /// </summary>
        public bool HasEquivalentPayload(MarketTradeEnvelope trade)
            => Trade.EventTimeMs == trade.EventTimeMs
               && Trade.Price.Equals(trade.Price)
               && Trade.Size.Equals(trade.Size)
               && Trade.Side == trade.Side;

        public void Observe(MarketTradeEnvelope trade)
        {
            // Sequences arriving as 5, then 3, then 9 leave First at 3, Last at 9 and
            // ObservationCount at 3.
            FirstSequence = Math.Min(FirstSequence, trade.IngestSequence);
            LastSequence = Math.Max(LastSequence, trade.IngestSequence);
            ObservationCount++;
            Origins |= CanonicalTradeSnapshot.OriginFlag(trade.Origin);
            // Duplicate scopes collapse in the HashSet, so repeated observations from one session
            // add no extra scope.
            scopes.Add(new ObservationScope(trade.Instrument, trade.ChartSessionId, trade.FeedGeneration));
        }

        /// <summary>
        /// Matches only when instrument, chart session and feed generation are all equal to a
        /// recorded observation.
        /// </summary>
        public bool HasScope(ChartSessionScope scope)
            => scopes.Contains(new ObservationScope(
                scope.Instrument,
                scope.ChartSessionId,
                scope.FeedGeneration));

        /// <summary>
        /// Scans every recorded scope, so the cost grows with the number of distinct scopes
        /// observed for this trade.
        /// </summary>
        public bool HasSession(InstrumentKey symbol, int chartSessionId)
        {
            foreach (ObservationScope scope in scopes)
            {
                if (scope.MatchesSession(symbol, chartSessionId))
                    return true;
            }

            return false;
        }

        public CanonicalTradeSnapshot Snapshot()
        {
            // The scopes are copied into a new array so the snapshot does not share the mutable
            // HashSet.
            ObservationScope[] scopeArray = new ObservationScope[scopes.Count];
            scopes.CopyTo(scopeArray);
            return new CanonicalTradeSnapshot(
                Trade,
                FirstSequence,
                LastSequence,
                ObservationCount,
                Origins,
                scopeArray);
        }

        public CanonicalTradeValue ValueSnapshot()
            => new(Trade, ObservationCount, Origins);
    }

    /// <summary>
    /// Sorts trades by event time, then by exchange, market type and stable key using ordinal
    /// comparison. Trades in the same millisecond therefore get distinct, culture-independent
    /// positions.
    /// </summary>
    private readonly struct OrderKey : IComparable<OrderKey>
    {
        private readonly long eventTimeMs;
        private readonly string exchange;
        private readonly string marketType;
        private readonly string stableKey;

        public OrderKey(MarketTradeEnvelope trade)
        {
            eventTimeMs = trade.EventTimeMs;
            exchange = trade.Exchange;
            marketType = trade.MarketType;
            stableKey = trade.StableKey;
        }

        public int CompareTo(OrderKey other)
        {
            int result = eventTimeMs.CompareTo(other.eventTimeMs);
            if (result != 0)
                return result;

            result = string.Compare(exchange, other.exchange, StringComparison.Ordinal);
            if (result != 0)
                return result;

            result = string.Compare(marketType, other.marketType, StringComparison.Ordinal);
            return result != 0
                ? result
                : string.Compare(stableKey, other.stableKey, StringComparison.Ordinal);
        }
    }
}
