/*
 * Builds one dynamic mesh of buy and sell volume bars under the chart, every frame. Rebuild sizes
 * two-second buckets in the chart's visual-index space. It fills the reused buys and sells arrays
 * from the simulator's two-second aggregates, or from the visible ticks when no aggregate overlaps
 * the view. Both series are scaled to the largest bucket, then quads are emitted for the
 * background, sell bars, buy bars and a small scale. Without a chart it falls back to volumeRect
 * and to the simulator's own tick count and rate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class VolumeRenderer : MonoBehaviour
    {
        public MarketSimulator simulator;
        public TickChartRenderer chart;
        public Rect volumeRect = new Rect(-8.8f, -3.27f, 12.0f, 0.78f);

        /// <summary>
        /// Bucket width in seconds of visual time; Rebuild multiplies it by the visual tick rate to
        /// get the width in visual-index units.
        /// </summary>
        private const float VolumeBucketSeconds = 2.0f;
        /// <summary>
        /// Sizes buys and sells, and Rebuild clamps its bucket count to it, so indexing never runs
        /// past the arrays.
        /// </summary>
        private const int MaxVolumeBuckets = 10000;

        private Mesh mesh;
        private readonly List<Vector3> vertices = new List<Vector3>(12000);
        private readonly List<int> indices = new List<int>(18000);
        private readonly List<Color> colors = new List<Color>(12000);
        /// <summary>
        /// Reused every frame: only the first buckets entries are cleared and read, so entries past
        /// that count hold values from earlier frames.
        /// </summary>
        private readonly float[] buys = new float[MaxVolumeBuckets];
        private readonly float[] sells = new float[MaxVolumeBuckets];

        /// <summary>
        /// Largest buy or sell bucket from the last full Rebuild, never below 0.001; frames that
        /// clear the mesh early leave it unchanged.
        /// </summary>
        public float LastMaxBucketVolume { get; private set; }

        private void Awake()
        {
            mesh = new Mesh { name = "Volume mesh" };
            // Marked dynamic because its vertices are replaced every frame.
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer r = GetComponent<MeshRenderer>();
            r.sharedMaterial = MeshUtil.MakeMaterial("Volume vertex color", Color.white);
            r.sortingOrder = 20;
        }

        private void Update()
        {
            Rebuild();
        }

        private void Rebuild()
        {
            // With no symbol or no trades the mesh is emptied, so bars from an earlier symbol
            // don't stay on screen.
            if (simulator == null || !simulator.HasActiveSymbol || simulator.ActiveRenderTradeCount == 0)
            {
                mesh.Clear();
                return;
            }

            vertices.Clear();
            indices.Clear();
            colors.Clear();

            Rect rect = chart != null ? chart.VolumeRect : volumeRect;

            Color background = TerminalTheme.Rgb(15, 18, 19, 0.10f);
            MeshUtil.AddQuad(vertices, indices, colors, rect, background);

            float visualStart = chart != null ? chart.VisualStartIndex : 0.0f;
            float visualEnd = chart != null ? chart.VisualEndIndex : simulator.TotalTicksGenerated;
            // Span is at least 1, so the x mapping in AddVolumeBars never divides by zero.
            float visibleVisualSpan = Mathf.Max(1.0f, visualEnd - visualStart);
            float visualRate = chart != null ? chart.VisualTicksPerSecond : Mathf.Max(1.0f, simulator.ticksPerSecond);
            float bucketVisual = Mathf.Max(1.0f, visualRate * VolumeBucketSeconds);
            // Example: a rate of 50 gives bucketVisual 100, and visualStart 1234 snaps firstBucket
            // to 1200; visualEnd 2345 then gives ceil(11.45) = 12 plus one spare bucket, so 13,
            // clamped to 1..MaxVolumeBuckets.
            float firstBucket = Mathf.Floor(visualStart / bucketVisual) * bucketVisual;
            int buckets = Mathf.Clamp(Mathf.CeilToInt((visualEnd - firstBucket) / bucketVisual) + 1, 1, MaxVolumeBuckets);
            Array.Clear(buys, 0, buckets); Array.Clear(sells, 0, buckets);
            // Per-tick bucketing runs only when no aggregate overlapped the view, so the two
            // sources are never added together.
            if (!AddAggregateVolumes(visualStart, visualEnd, firstBucket, bucketVisual, buckets)) AddTickVolumes(visualStart, visualEnd, firstBucket, bucketVisual, buckets);

            // Starts at 0.001, so an all-zero view still divides safely when bar heights are
            // scaled.
            float visibleMax = 0.001f;
            for (int i = 0; i < buckets; i++)
            {
                visibleMax = Mathf.Max(visibleMax, Mathf.Max(buys[i], sells[i]));
            }

            LastMaxBucketVolume = visibleMax;

            // Sells are added before buys, so buy quads come later in the triangle list and
            // overlap the sell bar of the same bucket.
            AddVolumeBars(rect, visualStart, visibleVisualSpan, firstBucket, bucketVisual, sells, visibleMax, TerminalTheme.Rgb(151, 39, 50, 0.58f), buckets);
            AddVolumeBars(rect, visualStart, visibleVisualSpan, firstBucket, bucketVisual, buys, visibleMax, TerminalTheme.Rgb(36, 132, 83, 0.66f), buckets);
            AddVolumeScale(rect);

            // Cleared before new data is assigned, so the old triangle list never refers past a
            // shorter new vertex list.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.SetColors(colors);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Returns true if at least one closed aggregate, or the still-open one, overlaps
        /// visualStart..visualEnd; aggregates that only partly cross an edge still count.
        /// </summary>
        private bool AddAggregateVolumes(float visualStart, float visualEnd, float firstBucket, float bucketVisual, int buckets)
        {
            bool added = false;
            for (int aggregateIndex = 0; aggregateIndex < simulator.TwoSecondAggregates.Count; aggregateIndex++)
            {
                MarketAggregate aggregate = simulator.TwoSecondAggregates[aggregateIndex];
                if (aggregate.VisualIndexEnd < visualStart || aggregate.VisualIndexStart > visualEnd)
                {
                    continue;
                }
                AddAggregateVolume(aggregate, firstBucket, bucketVisual, buckets);
                added = true;
            }
            if (simulator.TryGetActiveTwoSecondAggregate(out MarketAggregate current) && current.VisualIndexEnd >= visualStart && current.VisualIndexStart <= visualEnd)
            {
                AddAggregateVolume(current, firstBucket, bucketVisual, buckets);
                added = true;
            }
            return added;
        }

        private void AddAggregateVolume(MarketAggregate aggregate, float firstBucket, float bucketVisual, int buckets)
        {
            // The whole aggregate goes into the bucket holding its start index: with firstBucket
            // 1200 and bucketVisual 100, a start of 1350 lands in bucket 1. Starts outside the
            // bucket range are dropped.
            int bucket = Mathf.FloorToInt((aggregate.VisualIndexStart - firstBucket) / bucketVisual);
            if (bucket < 0 || bucket >= buckets)
            {
                return;
            }
            buys[bucket] += aggregate.BuyVolume;
            sells[bucket] += aggregate.SellVolume;
        }

        private void AddTickVolumes(float visualStart, float visualEnd, float firstBucket, float bucketVisual, int buckets)
        {
            int tickCount = simulator.ActiveRenderTradeCount;
            // last may clamp to -1 and first to tickCount, so an empty or off-screen range makes
            // last < first and nothing is added.
            int first = chart != null ? Mathf.Clamp(chart.VisibleStartIndex, 0, tickCount) : 0;
            int last = chart != null ? Mathf.Clamp(chart.VisibleEndIndex, -1, tickCount - 1) : tickCount - 1;
            if (last < first)
            {
                return;
            }
            // Sequence number of the oldest tick still held: the total generated minus the count
            // in the render buffer.
            long oldestTickSequence = simulator.TotalTicksGenerated - tickCount;
            MarketTickRenderSnapshot ticks = simulator.BuildActiveTickRenderSnapshot(first, last, oldestTickSequence);
            MarketVolumeBucketBuilder.FillFromTicks(ticks, simulator.UseExternalFeed, visualStart, visualEnd,
                firstBucket, bucketVisual, buys, sells, buckets);
        }

        private void AddVolumeBars(
            Rect rect,
            float visualStart,
            float visualSpan,
            float firstBucket,
            float bucketVisual,
            float[] values,
            float max,
            Color color,
            int count)
        {
            for (int bucket = 0; bucket < count; bucket++)
            {
                // Bucket edges are mapped from visual index to world x relative to visualStart.
                // Bars wholly outside the rect are skipped, and partial ones are clipped to its
                // edges.
                float x0 = rect.xMin + ((firstBucket + bucket * bucketVisual - visualStart) / visualSpan) * rect.width;
                float x1 = rect.xMin + ((firstBucket + (bucket + 1) * bucketVisual - visualStart) / visualSpan) * rect.width;
                if (x1 < rect.xMin || x0 > rect.xMax)
                {
                    continue;
                }

                x0 = Mathf.Clamp(x0, rect.xMin, rect.xMax);
                x1 = Mathf.Clamp(x1, rect.xMin, rect.xMax);

                // Width is floored at 0.003, and each side gap is 4% of the width capped at 0.004,
                // so dense buckets still show as thin separate bars.
                float width = Mathf.Max(0.003f, x1 - x0);
                float gap = Mathf.Min(width * 0.04f, 0.004f);
                // Bars use at most 92% of the rect height, matching the scale drawn by
                // AddVolumeScale; near-zero bars are skipped to save quads.
                float height = Mathf.Clamp01(values[bucket] / max) * rect.height * 0.92f;
                if (height <= 0.0001f) continue;

                MeshUtil.AddQuad(
                    vertices, indices, colors,
                    new Rect(x0 + gap, rect.yMin, Mathf.Max(0.002f, width - gap * 2.0f), height),
                    color);
            }
        }

        private void AddVolumeScale(Rect rect)
        {
            float scaleWidth = 0.008f;
            // A vertical bar sits 0.045 right of the rect and spans the same 92% height as a full
            // bar, with ticks at bottom, middle and top (i/2 = 0, 0.5, 1).
            float x = rect.xMax + 0.045f;
            Color scale = TerminalTheme.Rgb(215, 222, 224, 0.72f);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(x, rect.yMin, scaleWidth, rect.height * 0.92f), scale);

            for (int i = 0; i <= 2; i++)
            {
                float y = rect.yMin + rect.height * 0.92f * (i / 2.0f);
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(x, y - scaleWidth * 0.5f, 0.055f, scaleWidth), scale);
            }
        }

    }
}
