/*
 * Deduplicates market trades per symbol. For each distinct trade it keeps the first event seen,
 * the exchange trade ids it arrived under and a bit set of the sources that reported it. Ingest
 * normalises and validates a trade, stamps it with a store-wide sequence and routes it to the
 * symbol's partition. The partition merges it into a matching record, found by trade id or else by
 * time, quantised price and size, and side. Otherwise it inserts a new record ordered by time then
 * sequence and evicts the oldest once capacity is exceeded. Readers get immutable copies taken
 * under the partition lock, and the static classifier maps apply-source strings to sources and
 * sources to provenance bits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lynx.ChartData.Contracts;

namespace TickTerminalBench
{
    /// <summary>
    /// Immutable copy of a stored record handed to callers; later merges in the store do not change
    /// it.
    /// </summary>
    public sealed class CanonicalTradeRecord
    {
        private readonly string[] tradeIds;
        public MarketTradeEvent Trade { get; }
        public long FirstIngestSequence { get; }
        public long LastIngestSequence { get; }
        public int ObservationCount { get; }
        public CanonicalTradeProvenance Provenance { get; }
        public IReadOnlyList<string> TradeIds => tradeIds;

        /// <summary>
        /// Built only by MutableRecord.Snapshot, which passes an already sorted copy of the ids.
        /// </summary>
        internal CanonicalTradeRecord(MarketTradeEvent trade, long firstIngestSequence, long lastIngestSequence, int observationCount, CanonicalTradeProvenance provenance, string[] tradeIds)
        {
            Trade = trade;
            FirstIngestSequence = firstIngestSequence;
            LastIngestSequence = lastIngestSequence;
            // Clamped so a record always reports at least one observation.
            ObservationCount = Math.Max(1, observationCount);
            Provenance = provenance;
            // A null id array becomes empty, so TradeIds is never null.
            this.tradeIds = tradeIds ?? Array.Empty<string>();
        }

        /// <summary>
        /// True when the bit for source is set, using the same one-bit-per-source mapping that the
        /// store ORs in on each observation.
        /// </summary>
        public bool HasSource(CanonicalTradeSource source)
            => (Provenance & CanonicalTradeSourceClassifier.ToProvenance(source)) != 0;
    }

    /// <summary>
    /// Lighter copy of a record without trade ids or counts, built for GetTailValueSnapshot.
    /// </summary>
    public readonly struct CanonicalTradeValue
    {
        public readonly MarketTradeEvent Trade;
        public readonly long FirstIngestSequence;
        public readonly CanonicalTradeProvenance Provenance;

        internal CanonicalTradeValue(
            MarketTradeEvent trade,
            long firstIngestSequence,
            CanonicalTradeProvenance provenance)
        {
            Trade = trade;
            FirstIngestSequence = firstIngestSequence;
            Provenance = provenance;
        }
    }

    public readonly struct CanonicalTradeIngestResult
    {
        public readonly CanonicalTradeIngestOutcome Outcome;
        public readonly CanonicalTradeRecord Record;
        public readonly string Reason;
        /// <summary>
        /// Null reasons become empty strings.
        /// </summary>
        public CanonicalTradeIngestResult(CanonicalTradeIngestOutcome outcome, CanonicalTradeRecord record, string reason) { Outcome = outcome; Record = record; Reason = reason ?? string.Empty; }
    }

    public readonly struct CanonicalTradeStoreStats
    {
        /// <summary>
        /// Cumulative since construction; every Ingest or IngestOutcome call raises exactly one of
        /// the first three, while Evicted counts removed records.
        /// </summary>
        public readonly long AcceptedNew, MergedDuplicate, RejectedInvalid, Evicted;
        public CanonicalTradeStoreStats(long acceptedNew, long mergedDuplicate, long rejectedInvalid, long evicted)
        { AcceptedNew = acceptedNew; MergedDuplicate = mergedDuplicate; RejectedInvalid = rejectedInvalid; Evicted = evicted; }
    }

    /// <summary>
    /// Counters change through Interlocked, the partition map is guarded by one gate, and each
    /// partition has its own lock for its records and indexes.
    /// </summary>
    public sealed class CanonicalTradeStore
    {
        private readonly int capacityPerSymbol;
        private readonly object partitionsGate = new object();
        private readonly Dictionary<string, SymbolPartition> partitions = new Dictionary<string, SymbolPartition>(StringComparer.Ordinal);
        /// <summary>
        /// Store-wide, not per symbol; it orders trades with equal times and keeps order keys
        /// unique, which SortedDictionary.Add needs.
        /// </summary>
        private long ingestSequence;
        private long acceptedNew, mergedDuplicate, rejectedInvalid, evicted;

        /// <summary>
        /// Capacity below 1 is raised to 1, so a partition always keeps at least its newest record.
        /// </summary>
        public CanonicalTradeStore(int capacityPerSymbol) { this.capacityPerSymbol = Math.Max(1, capacityPerSymbol); }
        public CanonicalTradeStoreStats Stats => new CanonicalTradeStoreStats(Interlocked.Read(ref acceptedNew), Interlocked.Read(ref mergedDuplicate), Interlocked.Read(ref rejectedInvalid), Interlocked.Read(ref evicted));

        public CanonicalTradeIngestResult Ingest(MarketTradeEvent trade, CanonicalTradeSource source) => IngestCore(trade, source, true);

        public CanonicalTradeIngestResult Ingest(MarketTradeEnvelope trade)
        {
            // Rejects an envelope that is invalid or whose origin has no mapped source, before
            // IngestCore checks symbol, time, price and size.
            if (!trade.IsValid || !TryMapSource(trade.Origin, out CanonicalTradeSource source))
            {
                Interlocked.Increment(ref rejectedInvalid);
                return new CanonicalTradeIngestResult(CanonicalTradeIngestOutcome.RejectedInvalid, null, "invalid_contract_trade");
            }
            // Price and size are narrowed to float here. IngestCore does not read the origin name
            // passed last and rebuilds the event with the mapped source's name instead.
            return IngestCore(new MarketTradeEvent(trade.Symbol, trade.EventTimeMs, (float)trade.Price, (float)trade.Size, trade.Side == TradeSide.Buy, trade.ExchangeTradeId, trade.Origin.ToString()), source, true);
        }

        /// <summary>
        /// Same ingest as above but without building a record copy, which saves copying and sorting
        /// the trade ids on every call.
        /// </summary>
        public CanonicalTradeIngestOutcome IngestOutcome(MarketTradeEnvelope trade)
        {
            // Live/runtime hot paths only reduce their policy from the admission
            // outcome. The record is rematerialized for snapshots/API consumers.
            if (!trade.IsValid || !TryMapSource(trade.Origin, out CanonicalTradeSource source))
            {
                Interlocked.Increment(ref rejectedInvalid);
                return CanonicalTradeIngestOutcome.RejectedInvalid;
            }
            return IngestCore(new MarketTradeEvent(
                trade.Symbol,
                trade.EventTimeMs,
                (float)trade.Price,
                (float)trade.Size,
                trade.Side == TradeSide.Buy,
                trade.ExchangeTradeId,
                trade.Origin.ToString()),
                source, false).Outcome;
        }

        public CanonicalTradeIngestOutcome IngestOutcome(MarketTradeEvent trade, CanonicalTradeSource source)
            => IngestCore(trade, source, false).Outcome;

        /// <summary>
        /// Carries the partition's decision back to IngestCore, which turns it into counters and
        /// the public result.
        /// </summary>
        private readonly struct PartitionIngestResult
        {
            public readonly CanonicalTradeIngestOutcome Outcome;
            public readonly CanonicalTradeRecord Record;
            public readonly string Reason;
            public readonly int Evicted;

            public PartitionIngestResult(
                CanonicalTradeIngestOutcome outcome,
                CanonicalTradeRecord record,
                string reason,
                int evicted)
            {
                Outcome = outcome; Record = record; Reason = reason; Evicted = evicted;
            }
        }

        /// <summary>
        /// includeRecord only decides whether a copy of the record is returned; validation,
        /// merging, counting and eviction are the same either way.
        /// </summary>
        private CanonicalTradeIngestResult IngestCore(MarketTradeEvent trade, CanonicalTradeSource source, bool includeRecord)
        {
            string symbol = NormalizeSymbol(trade.Symbol);
            // Rejects a symbol that is blank after trimming, and a non-positive time, price or
            // size.
            if (string.IsNullOrEmpty(symbol) || trade.TimeMs <= 0 || trade.Price <= 0f || trade.Size <= 0f)
            {
                Interlocked.Increment(ref rejectedInvalid);
                return new CanonicalTradeIngestResult(CanonicalTradeIngestOutcome.RejectedInvalid, null, "invalid_market_trade");
            }

            // The stored event has the upper-cased symbol, the trimmed id and the source name in
            // place of whatever the caller supplied.
            MarketTradeEvent normalized = new MarketTradeEvent(symbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, NormalizeTradeId(trade.TradeId), source.ToString());
            // Taken before the partition lock, so two concurrent trades for one symbol may enter
            // in the opposite order to their sequences; stored order still follows the key, not
            // arrival.
            long sequence = Interlocked.Increment(ref ingestSequence);
            PartitionIngestResult result = GetOrCreatePartition(symbol).Ingest(normalized, source, sequence, includeRecord);
            // The partition returns only AcceptedNew or MergedDuplicate, so anything not new is
            // counted as a merge.
            if (result.Outcome == CanonicalTradeIngestOutcome.AcceptedNew) Interlocked.Increment(ref acceptedNew);
            else Interlocked.Increment(ref mergedDuplicate);
            if (result.Evicted > 0) Interlocked.Add(ref evicted, result.Evicted);
            return new CanonicalTradeIngestResult(result.Outcome, result.Record, result.Reason);
        }

        /// <summary>
        /// Any origin not listed, including future enum values, yields Unknown and false, and the
        /// envelope is rejected.
        /// </summary>
        private static bool TryMapSource(MarketDataOrigin origin, out CanonicalTradeSource source)
        {
            switch (origin)
            {
                case MarketDataOrigin.Live: source = CanonicalTradeSource.Live; return true;
                case MarketDataOrigin.LocalCache: source = CanonicalTradeSource.LocalRepair; return true;
                case MarketDataOrigin.RemoteCache: source = CanonicalTradeSource.RemoteRepair; return true;
                case MarketDataOrigin.ProgressiveHistory: source = CanonicalTradeSource.ProgressiveHistory; return true;
                case MarketDataOrigin.InactiveHotSync: source = CanonicalTradeSource.InactiveHotSync; return true;
                case MarketDataOrigin.HotPrefetch: source = CanonicalTradeSource.HotPrefetch; return true;
                case MarketDataOrigin.Snapshot: source = CanonicalTradeSource.Snapshot; return true;
                case MarketDataOrigin.LocalRestore: source = CanonicalTradeSource.LocalRestore; return true;
                default: source = CanonicalTradeSource.Unknown; return false;
            }
        }

        /// <summary>
        /// Lookups normalise the symbol as ingest does, so " btc " and "BTC" read one partition;
        /// unknown symbols give 0 or an empty list without creating a partition.
        /// </summary>
        public int GetCount(string symbol) => TryGetPartition(NormalizeSymbol(symbol), out SymbolPartition partition) ? partition.Count : 0;
        public IReadOnlyList<CanonicalTradeRecord> GetSnapshot(string symbol) => TryGetPartition(NormalizeSymbol(symbol), out SymbolPartition partition) ? partition.GetSnapshot() : Array.Empty<CanonicalTradeRecord>();
        public IReadOnlyList<CanonicalTradeRecord> GetTailSnapshot(string symbol, int maxCount) => TryGetPartition(NormalizeSymbol(symbol), out SymbolPartition partition) ? partition.GetTailSnapshot(maxCount) : Array.Empty<CanonicalTradeRecord>();

        /// <summary>Allocation-minimal value snapshot for runtime consumers that
        /// need episode evidence/provenance, without materializing admission
        /// audit trade-id arrays.</summary>
        public IReadOnlyList<CanonicalTradeValue> GetTailValueSnapshot(
            string symbol,
            int maxCount)
            => TryGetPartition(NormalizeSymbol(symbol), out SymbolPartition partition)
                ? partition.GetTailValueSnapshot(maxCount)
                : Array.Empty<CanonicalTradeValue>();

        /// <summary>
        /// Passes when times never decrease and equal times keep rising first-ingest sequences; it
        /// copies the whole partition to check this.
        /// </summary>
        public bool IsMonotonic(string symbol)
        {
            IReadOnlyList<CanonicalTradeRecord> records = GetSnapshot(symbol);
            long previousTime = long.MinValue;
            long previousSequence = long.MinValue;
            for (int i = 0; i < records.Count; i++)
            {
                CanonicalTradeRecord record = records[i];
                if (record.Trade.TimeMs < previousTime || (record.Trade.TimeMs == previousTime && record.FirstIngestSequence < previousSequence)) return false;
                previousTime = record.Trade.TimeMs; previousSequence = record.FirstIngestSequence;
            }
            return true;
        }

        /// <summary>
        /// A partition is created on the first ingest for its symbol and never removed.
        /// </summary>
        private SymbolPartition GetOrCreatePartition(string symbol)
        {
            lock (partitionsGate)
            {
                if (!partitions.TryGetValue(symbol, out SymbolPartition partition))
                {
                    partition = new SymbolPartition(capacityPerSymbol);
                    partitions.Add(symbol, partition);
                }
                return partition;
            }
        }

        /// <summary>
        /// Only the dictionary lookup runs under this gate; work inside a partition uses the
        /// partition's own lock.
        /// </summary>
        private bool TryGetPartition(string symbol, out SymbolPartition partition) { lock (partitionsGate) return partitions.TryGetValue(symbol, out partition); }
        private static string NormalizeSymbol(string symbol) => (symbol ?? string.Empty).Trim().ToUpperInvariant();
        private static string NormalizeTradeId(string tradeId) => (tradeId ?? string.Empty).Trim();

        private readonly struct CanonicalTradeOrderKey : IComparable<CanonicalTradeOrderKey>
        {
            private readonly long timeMs;
            private readonly long sequence;

            public CanonicalTradeOrderKey(long timeMs, long sequence)
            {
                this.timeMs = timeMs;
                this.sequence = sequence;
            }

            /// <summary>
            /// Compares time first and sequence only on a tie, so trades in the same millisecond
            /// keep the order they were numbered in.
            /// </summary>
            public int CompareTo(CanonicalTradeOrderKey other)
            {
                int comparison = timeMs.CompareTo(other.timeMs);
                return comparison == 0 ? sequence.CompareTo(other.sequence) : comparison;
            }
        }

        /// <summary>
        /// Identity used when no trade id matches: same time and side, with price and size equal
        /// after quantisation.
        /// </summary>
        private readonly struct CanonicalTradeFingerprint : IEquatable<CanonicalTradeFingerprint>
        {
            private readonly long timeMs;
            private readonly long priceTicks;
            private readonly long sizeTicks;
            private readonly bool isBuy;

            private CanonicalTradeFingerprint(long timeMs, long priceTicks, long sizeTicks, bool isBuy)
            {
                this.timeMs = timeMs; this.priceTicks = priceTicks; this.sizeTicks = sizeTicks; this.isBuy = isBuy;
            }

            public static CanonicalTradeFingerprint From(MarketTradeEvent trade)
                => new CanonicalTradeFingerprint(trade.TimeMs, Quantize(trade.Price), Quantize(trade.Size), trade.IsBuy);
            public bool Equals(CanonicalTradeFingerprint other) => timeMs == other.timeMs && priceTicks == other.priceTicks && sizeTicks == other.sizeTicks && isBuy == other.isBuy;
            public override bool Equals(object obj) => obj is CanonicalTradeFingerprint other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(timeMs, priceTicks, sizeTicks, isBuy);
            /// <summary>
            /// Scales by 1e8 and rounds half away from zero, so a price of 101.5 becomes
            /// 10150000000 and differences below 1e-8 disappear.
            /// </summary>
            private static long Quantize(float value) => (long)Math.Round(value * 1e8, MidpointRounding.AwayFromZero);
        }

        private sealed class SymbolPartition
        {
            private readonly int capacity;
            private readonly object gate = new object();
            /// <summary>
            /// The set of stored records; both indexes below must be updated with it whenever a
            /// record is added or evicted.
            /// </summary>
            private readonly SortedDictionary<CanonicalTradeOrderKey, MutableRecord> ordered = new SortedDictionary<CanonicalTradeOrderKey, MutableRecord>();
            /// <summary>
            /// Points every id a record has been seen under at that record, so several ids can lead
            /// to one record.
            /// </summary>
            private readonly Dictionary<string, MutableRecord> byTradeId = new Dictionary<string, MutableRecord>(StringComparer.Ordinal);
            /// <summary>
            /// Distinct trades can share a fingerprint when their ids differ; a list is removed
            /// once its last record is evicted.
            /// </summary>
            private readonly Dictionary<CanonicalTradeFingerprint, List<MutableRecord>> byFingerprint = new Dictionary<CanonicalTradeFingerprint, List<MutableRecord>>();
            public SymbolPartition(int capacity) { this.capacity = Math.Max(1, capacity); }
            public int Count { get { lock (gate) return ordered.Count; } }

            /// <summary>
            /// The whole ingest runs under the partition lock, so lookup, merge or insert and
            /// eviction happen together for a symbol.
            /// </summary>
            public PartitionIngestResult Ingest(MarketTradeEvent trade, CanonicalTradeSource source, long sequence, bool includeRecord)
            {
                lock (gate)
                {
                    CanonicalTradeFingerprint fingerprint = CanonicalTradeFingerprint.From(trade);
                    MutableRecord existing = FindExisting(trade.TradeId, fingerprint, source);
                    if (existing != null)
                    {
                        existing.Observe(trade.TradeId, source, sequence);
                        // Points the incoming id at the merged record, so a later trade carrying
                        // either id matches it directly.
                        if (!string.IsNullOrEmpty(trade.TradeId)) byTradeId[trade.TradeId] = existing;
                        return new PartitionIngestResult(CanonicalTradeIngestOutcome.MergedDuplicate, includeRecord ? existing.Snapshot() : null, "canonical_identity_merged", 0);
                    }

                    MutableRecord record = new MutableRecord(trade, fingerprint, source, sequence);
                    ordered.Add(record.OrderKey, record);
                    if (!string.IsNullOrEmpty(trade.TradeId)) byTradeId[trade.TradeId] = record;
                    if (!byFingerprint.TryGetValue(fingerprint, out List<MutableRecord> bucket)) byFingerprint.Add(fingerprint, bucket = new List<MutableRecord>(1));
                    bucket.Add(record);
                    // When the partition is full, a new trade older than every stored one becomes
                    // the lowest key and is evicted at once, yet the result is still AcceptedNew
                    // with a copy of it.
                    int evicted = TrimCapacity();
                    return new PartitionIngestResult(CanonicalTradeIngestOutcome.AcceptedNew, includeRecord ? record.Snapshot() : null, "new_canonical_trade", evicted);
                }
            }

            /// <summary>
            /// Copies every record in key order, earliest time first.
            /// </summary>
            public IReadOnlyList<CanonicalTradeRecord> GetSnapshot()
            {
                lock (gate)
                {
                    List<CanonicalTradeRecord> result = new List<CanonicalTradeRecord>(ordered.Count);
                    foreach (KeyValuePair<CanonicalTradeOrderKey, MutableRecord> kv in ordered) result.Add(kv.Value.Snapshot());
                    return result;
                }
            }

            public IReadOnlyList<CanonicalTradeRecord> GetTailSnapshot(int maxCount)
            {
                lock (gate)
                {
                    // A negative maxCount gives an empty list, and values above the record count
                    // are capped at it.
                    int requested = Math.Min(ordered.Count, Math.Max(0, maxCount));
                    if (requested <= 0) return Array.Empty<CanonicalTradeRecord>();
                    int index = 0;
                    // The sorted dictionary has no indexed access, so the tail is reached by
                    // walking past the first entries; 10 records and maxCount 3 skip 7 and return
                    // the last 3 in time order.
                    int skip = ordered.Count - requested;
                    List<CanonicalTradeRecord> result = new List<CanonicalTradeRecord>(requested);
                    foreach (KeyValuePair<CanonicalTradeOrderKey, MutableRecord> kv in ordered)
                    {
                        if (index++ < skip) continue;
                        result.Add(kv.Value.Snapshot());
                    }
                    return result;
                }
            }

            public IReadOnlyList<CanonicalTradeValue> GetTailValueSnapshot(
                int maxCount)
            {
                lock (gate)
                {
                    int requested = Math.Min(ordered.Count, Math.Max(0, maxCount));
                    if (requested <= 0) return Array.Empty<CanonicalTradeValue>();
                    int index = 0;
                    int skip = ordered.Count - requested;
                    List<CanonicalTradeValue> result =
                        new List<CanonicalTradeValue>(requested);
                    foreach (KeyValuePair<CanonicalTradeOrderKey, MutableRecord> kv in ordered)
                    {
                        if (index++ < skip) continue;
                        result.Add(kv.Value.ValueSnapshot());
                    }
                    return result;
                }
            }

            /// <summary>
            /// An exact id match wins; otherwise only records with the same fingerprint are
            /// candidates.
            /// </summary>
            private MutableRecord FindExisting(string tradeId, CanonicalTradeFingerprint fingerprint, CanonicalTradeSource source)
            {
                if (!string.IsNullOrEmpty(tradeId) && byTradeId.TryGetValue(tradeId, out MutableRecord exact)) return exact;
                if (!byFingerprint.TryGetValue(fingerprint, out List<MutableRecord> bucket)) return null;
                // An id-less trade prefers a match not yet seen from this source but otherwise
                // joins the first match, so it never creates a second record for a fingerprint
                // already stored. Lists are never empty because empty ones are removed.
                if (string.IsNullOrEmpty(tradeId))
                {
                    for (int i = 0; i < bucket.Count; i++) if (!bucket[i].HasSource(source)) return bucket[i];
                    return bucket.Count > 0 ? bucket[0] : null;
                }

                // With an unknown id, only a record with no ids or not yet seen from this source
                // is merged; otherwise a new record is made. Live id A is stored, a remote repair
                // with that fingerprint and id B merges into it, and a second live trade with id C
                // gets its own record.
                for (int i = 0; i < bucket.Count; i++)
                {
                    MutableRecord candidate = bucket[i];
                    if (candidate.TradeIdCount == 0 || !candidate.HasSource(source)) return candidate;
                }
                return null;
            }

            /// <summary>
            /// Removes the lowest keys, meaning earliest time and then lowest sequence, until the
            /// count fits. A new enumerator each pass avoids changing the dictionary while it is
            /// being enumerated.
            /// </summary>
            private int TrimCapacity()
            {
                int removed = 0;
                while (ordered.Count > capacity)
                {
                    using (IEnumerator<KeyValuePair<CanonicalTradeOrderKey, MutableRecord>> enumerator = ordered.GetEnumerator())
                    {
                        if (!enumerator.MoveNext()) break;
                        MutableRecord oldest = enumerator.Current.Value;
                        ordered.Remove(enumerator.Current.Key);
                        foreach (string tradeId in oldest.TradeIds)
                            if (byTradeId.TryGetValue(tradeId, out MutableRecord index) && ReferenceEquals(index, oldest)) byTradeId.Remove(tradeId);
                        if (byFingerprint.TryGetValue(oldest.Fingerprint, out List<MutableRecord> bucket))
                        {
                            bucket.Remove(oldest);
                            if (bucket.Count == 0) byFingerprint.Remove(oldest.Fingerprint);
                        }
                        removed++;
                    }
                }
                return removed;
            }
        }

        /// <summary>
        /// Lock-protected state of one stored trade; the first event never changes, and later
        /// observations only add ids, sources and counts.
        /// </summary>
        private sealed class MutableRecord
        {
            public MarketTradeEvent Trade { get; }
            public CanonicalTradeFingerprint Fingerprint { get; }
            public CanonicalTradeOrderKey OrderKey { get; }
            public long FirstSequence { get; }
            public long LastSequence { get; private set; }
            public int ObservationCount { get; private set; }
            public CanonicalTradeProvenance Provenance { get; private set; }
            public int TradeIdCount => tradeIds.Count;
            public IEnumerable<string> TradeIds => tradeIds;
            private readonly HashSet<string> tradeIds = new HashSet<string>(StringComparer.Ordinal);

            public MutableRecord(MarketTradeEvent trade, CanonicalTradeFingerprint fingerprint, CanonicalTradeSource source, long sequence)
            {
                // The key uses the first sequence, so merges never move a record in the order.
                Trade = trade; Fingerprint = fingerprint; OrderKey = new CanonicalTradeOrderKey(trade.TimeMs, sequence);
                FirstSequence = sequence; LastSequence = sequence; ObservationCount = 1;
                Provenance = CanonicalTradeSourceClassifier.ToProvenance(source);
                if (!string.IsNullOrEmpty(trade.TradeId)) tradeIds.Add(trade.TradeId);
            }

            public void Observe(string tradeId, CanonicalTradeSource source, long sequence)
            {
                if (!string.IsNullOrEmpty(tradeId)) tradeIds.Add(tradeId);
                LastSequence = sequence; ObservationCount++;
                Provenance |= CanonicalTradeSourceClassifier.ToProvenance(source);
            }

            public bool HasSource(CanonicalTradeSource source) => (Provenance & CanonicalTradeSourceClassifier.ToProvenance(source)) != 0;
            /// <summary>
            /// Ids are copied and sorted ordinally, so callers see the same order regardless of
            /// hash set layout.
            /// </summary>
            public CanonicalTradeRecord Snapshot()
            {
                string[] ids = new string[tradeIds.Count];
                tradeIds.CopyTo(ids);
                Array.Sort(ids, StringComparer.Ordinal);
                return new CanonicalTradeRecord(Trade, FirstSequence, LastSequence, ObservationCount, Provenance, ids);
            }

            public CanonicalTradeValue ValueSnapshot()
                => new CanonicalTradeValue(Trade, FirstSequence, Provenance);
        }
    }

    /// <summary>
    /// Exact source-family classifier. Repair/remote/progressive/local are checked
    /// before legacy broad prefixes, so changing them cannot silently change strategy
    /// evidence or evict their independent provenance flags.
    /// </summary>
    public static class CanonicalTradeSourceClassifier
    {
        /// <summary>
        /// Lowercases and trims, then tests patterns in order, and the first match wins.
        /// "live_remote_repair" is Live because the live prefix is tested first, "history_restore"
        /// is ProgressiveHistory because history comes before restore, and "hot_snapshot" is
        /// HotPrefetch before the snapshot test.
        /// </summary>
        public static CanonicalTradeSource FromApplySource(string applySource)
        {
            string source = (applySource ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(source)) return CanonicalTradeSource.Unknown;
            if (source == "live" || source.StartsWith("live_", StringComparison.Ordinal)) return CanonicalTradeSource.Live;
            if (source.Contains("remote") && source.Contains("repair")) return CanonicalTradeSource.RemoteRepair;
            if (source.Contains("local") && source.Contains("repair")) return CanonicalTradeSource.LocalRepair;
            if (source.Contains("inactive") || source == "inactive_hot_sync") return CanonicalTradeSource.InactiveHotSync;
            if (source.Contains("progressive") || source.Contains("history")) return CanonicalTradeSource.ProgressiveHistory;
            if (source.Contains("prefetch") || source.Contains("warmup") || source.Contains("hot_snapshot")) return CanonicalTradeSource.HotPrefetch;
            if (source.Contains("restore")) return CanonicalTradeSource.LocalRestore;
            if (source.Contains("snapshot") || source == "rest_recent") return CanonicalTradeSource.Snapshot;
            return CanonicalTradeSource.Unknown;
        }
        /// <summary>
        /// Each source becomes one bit at the position of its numeric value, so provenance values
        /// combine with OR and are tested with AND.
        /// </summary>
        public static CanonicalTradeProvenance ToProvenance(CanonicalTradeSource source) => (CanonicalTradeProvenance)(1UL << (int)source);
    }
}
