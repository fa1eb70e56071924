/*
 * Validates server-supplied price buckets and converts them into chart rows placed on the market's
 * visual index axis. The constructor either accepts the whole sequence or throws. Range queries
 * over the resulting rows use binary search.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    [Serializable] public sealed class ServerAggregateBucket
    {
        public long startMs, endMs, firstMs, lastMs, highMs, lowMs, count;
        public double open, high, low, close, buyVolume, sellVolume;
        public bool partial;
        /// <summary>
        /// The values must fit in float because the constructor narrows them. The span must be
        /// positive and at most 10000, and lastMs must be strictly before endMs.
        /// </summary>
        public bool IsValid => startMs > 0 && endMs > startMs && endMs - startMs <= 10000 && count > 0 &&
                               firstMs >= startMs && lastMs < endMs && firstMs <= lastMs &&
                               highMs >= firstMs && highMs <= lastMs && lowMs >= firstMs && lowMs <= lastMs &&
                               low > 0 && low <= open && low <= close && high >= open && high >= close &&
                               high <= float.MaxValue && !double.IsNaN(high) && buyVolume >= 0 && sellVolume >= 0 &&
                               buyVolume <= float.MaxValue && sellVolume <= float.MaxValue;
    }
    [Serializable] public sealed class ServerAggregateResponse { public int schema; public string symbol; public string coverage; public ServerAggregateBucket[] aggregates; }
    public sealed class ServerAggregateHistory
    {
        private readonly List<MarketAggregate> rows = new List<MarketAggregate>();
        private readonly TradeTraceContext context;
        public IReadOnlyList<MarketAggregate> Rows => rows;
        public ServerAggregateHistory(MarketSimulator market, string symbol, IEnumerable<ServerAggregateBucket> source)
        {
            context = new TradeTraceContext(market, symbol);
            long prev = 0;
            foreach (var b in source)
            {
                // Comparing against the previous endMs lets a bucket start exactly where the last
                // one ended, but rejects overlaps and backward steps.
                if (b == null || !b.IsValid || b.startMs < prev) throw new ArgumentException("Invalid or overlapping history buckets");
                if (!market.TryGetVisualIndexForSymbolTime(symbol, b.startMs, out var start) || !market.TryGetVisualIndexForSymbolTime(symbol, b.endMs, out var end)) throw new ArgumentException("Missing history timebase");
                rows.Add(new MarketAggregate(0, start, end, (float)b.open, (float)b.high, (float)b.low, (float)b.close, (float)b.buyVolume, (float)b.sellVolume, b.firstMs, b.lastMs));
                prev = b.endMs;
            }
        }
        public bool Matches(MarketSimulator market) => context.Matches(market);
        public void GetVisibleRange(float start, float end, out int first, out int afterLast)
        {
            // The first search finds the first row whose end reaches start. The second continues
            // to the first row starting after end, so rows in first up to afterLast touch the
            // range.
            int lo = 0, hi = rows.Count; while (lo < hi) { int m = (lo + hi) / 2; if (rows[m].VisualIndexEnd < start) lo = m + 1; else hi = m; }
            first = lo; hi = rows.Count; while (lo < hi) { int m = (lo + hi) / 2; if (rows[m].VisualIndexStart <= end) lo = m + 1; else hi = m; }
            afterLast = lo;
        }
        /// <summary>
        /// One row must span the whole range by itself: the first row ending after start, with 0.01
        /// tolerance at each edge. For example, a row from 4 to 8 covers 4.005 to 7.995 but not 3.9
        /// to 8.
        /// </summary>
        public bool Covers(float start, float end) { int lo = 0, hi = rows.Count; while (lo < hi) { int m = (lo + hi) / 2; if (rows[m].VisualIndexEnd <= start) lo = m + 1; else hi = m; } return lo < rows.Count && rows[lo].VisualIndexStart <= start + .01f && rows[lo].VisualIndexEnd >= end - .01f; }
    }
}
