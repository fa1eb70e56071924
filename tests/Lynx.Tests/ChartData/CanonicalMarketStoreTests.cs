/*
 * Checks CanonicalMarketStore, which keeps one copy of each trade. A repeat is merged when it
 * matches an earlier trade by stable identity, or by time and values under a new id. A trade whose
 * id matches but whose payload differs is rejected. Every ingest outcome is counted in Stats.
 * Reads return trades in event-time order, whatever order they were ingested in. They can be
 * filtered by the session scopes that observed each trade.
 */
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Xunit;
using static Lynx.Tests.ChartData.MarketTradeContractTests;

namespace Lynx.Tests.ChartData;

public class CanonicalMarketStoreTests
{
    static ChartSessionScope Scope(int session, int generation)
    {
        // Asserts that the scope was valid, using its reason string as the failure message.
        Assert.True(ChartSessionScope.TryCreate("BTCUSDT", session, generation, out ChartSessionScope scope, out string reason), reason);
        return scope;
    }

    [Fact]
    public void IngestMergesDuplicatesRejectsConflictsAndReadsInEventTimeOrder()
    {
        CanonicalMarketStore store = new(16);
        Assert.Equal(CanonicalIngestOutcome.AcceptedNew, store.Ingest(Trade("T3", 3000, 10, sequence: 1)).Outcome);
        Assert.Equal(CanonicalIngestOutcome.AcceptedNew, store.Ingest(Trade("T1", 1000, 10, sequence: 2)).Outcome);
        Assert.Equal(CanonicalIngestOutcome.AcceptedNew, store.Ingest(Trade("T2", 2000, 10, generation: 3, sequence: 3)).Outcome);

        // T1 again, at the same time and value but from another session and origin. The scope
        // assertions below imply Trade defaults to session 4, generation 2 and Live origin.
        CanonicalIngestResult byIdentity = store.Ingest(Trade("T1", 1000, 10, session: 5, origin: MarketDataOrigin.LocalCache, sequence: 4));
        // A new id, but the same time and value as T3, so the store merges it by market
        // fingerprint.
        CanonicalIngestResult byFingerprint = store.Ingest(Trade("cache-3", 3000, 10, sequence: 5));
        // Same id as T2 but a different value, so the store rejects it and keeps the first T2.
        CanonicalIngestResult conflict = store.Ingest(Trade("T2", 2000, 11, sequence: 6));
        Assert.Equal((CanonicalIngestOutcome.MergedDuplicate, "canonical_identity_merged"), (byIdentity.Outcome, byIdentity.Reason));
        Assert.Equal((CanonicalIngestOutcome.MergedDuplicate, "market_fingerprint_merged"), (byFingerprint.Outcome, byFingerprint.Reason));
        Assert.Equal((CanonicalIngestOutcome.RejectedConflict, "identity_payload_conflict"), (conflict.Outcome, conflict.Reason));
        Assert.Equal(CanonicalIngestOutcome.RejectedInvalid, store.Ingest(default).Outcome);

        CanonicalMarketStoreStats stats = store.Stats;
        Assert.Equal((3L, 2L, 1L, 1L, 1L, 1L), (stats.AcceptedNew, stats.MergedDuplicate, stats.MergedByStableIdentity,
            stats.MergedByMarketFingerprint, stats.RejectedConflict, stats.RejectedInvalid));

        // The lowercase symbol still finds the BTCUSDT trades.
        IReadOnlyList<CanonicalTradeSnapshot> all = store.GetSnapshot("btcusdt");
        Assert.Equal(new[] { "T1", "T2", "T3" }, all.Select(s => s.Trade.StableKey));
        Assert.Equal(3, store.GetCount("BTCUSDT"));
        CanonicalTradeSnapshot merged = all[0];
        // Merged T1 has two observations, with ingest sequences running from 2 to 4, seen under
        // two scopes.
        Assert.Equal((2L, 2L, 4L, 2), (merged.ObservationCount, merged.FirstIngestSequence, merged.LastIngestSequence, merged.ScopeCount));
        Assert.True(merged.HasOrigin(MarketDataOrigin.LocalCache) && merged.HasOrigin(MarketDataOrigin.Live));
        Assert.True(merged.WasObservedBy(Scope(5, 2)));
        Assert.False(merged.WasObservedBy(Scope(5, 3)));

        // T2 came from generation 3, so the session 4, generation 2 scope does not see it.
        Assert.Equal(new[] { "T1", "T3" }, store.GetSnapshot(Scope(4, 2)).Select(s => s.Trade.StableKey));
        Assert.Equal(new[] { "T3" }, store.GetTailSnapshot(Scope(4, 2), 1).Select(s => s.Trade.StableKey));
        // Asking for five rows when only two match returns those two.
        Assert.Equal(new[] { "T1", "T3" }, store.GetTailValueSnapshot(Scope(4, 2), 5).Select(v => v.Trade.StableKey));
        Assert.Equal(new[] { "T2", "T3" }, store.GetSessionTailValueSnapshot("BTCUSDT", 4, 2).Select(v => v.Trade.StableKey));
        // Only the merged T1 carried session 5.
        Assert.Equal(new[] { "T1" }, store.GetSessionTailValueSnapshot("BTCUSDT", 5, 9).Select(v => v.Trade.StableKey));
        Assert.Empty(store.GetSnapshot("ETHUSDT"));
    }

    [Fact]
    public void CapacityEvictsTheEarliestEventTime()
    {
        CanonicalMarketStore store = new(2);
        store.Ingest(Trade("T2", 2000, 10));
        store.Ingest(Trade("T3", 3000, 10));
        // At capacity 2, the store evicts the earliest event time, which here is the incoming T1
        // itself.
        store.Ingest(Trade("T1", 1000, 10));
        Assert.Equal(1, store.Stats.Evicted);
        Assert.Equal(new[] { "T2", "T3" }, store.GetSnapshot("BTCUSDT").Select(s => s.Trade.StableKey));
        // The evicted T1 leaves no identity behind, so a T1 with a different value is accepted as
        // new rather than rejected as a conflict.
        Assert.Equal(CanonicalIngestOutcome.AcceptedNew, store.Ingest(Trade("T1", 1000, 11)).Outcome);
    }
}
