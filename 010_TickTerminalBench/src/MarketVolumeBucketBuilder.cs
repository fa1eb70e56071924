/*
 * Sums tick sizes into the volume histogram's buckets, as VolumeRenderer does for aggregates: a
 * tick inside visualStart..visualEnd adds its size to the buy or sell bucket holding its chart
 * position (bucket width bucketVisual from firstBucket); positions outside the buckets are dropped.
 */
using UnityEngine;

namespace TickTerminalBench
{
    public static class MarketVolumeBucketBuilder
    {
        public static void FillFromTicks(MarketTickRenderSnapshot ticks, bool useExternalFeed, float visualStart, float visualEnd,
            float firstBucket, float bucketVisual, float[] buys, float[] sells, int buckets)
        {
            if (bucketVisual <= 0f) return;
            for (int i = 0; i < ticks.Count; i++)
            {
                float visual = ticks.GetVisualIndex(i, useExternalFeed);
                if (visual < visualStart || visual > visualEnd) continue;
                int bucket = Mathf.FloorToInt((visual - firstBucket) / bucketVisual);
                if (bucket < 0 || bucket >= buckets) continue;
                MarketTick tick = ticks[i];
                if (tick.IsBuy) buys[bucket] += tick.Size;
                else sells[bucket] += tick.Size;
            }
        }
    }
}
