/*
 * Rebuilds, every frame, a mesh that traces reference price samples across the visible part of a
 * chart. Update calls Rebuild, which reads the visible index window and price range from chart and
 * asks feed for samples of simulator's current symbol in that window. Each sample is mapped to a
 * point in the chart's price rect, and consecutive points are joined by thin quads only when
 * CanConnect accepts the pair. A disc marks the newest visible point, and both colours dim when
 * the feed is not fresh. Every path with nothing to draw empties the mesh, so an old line never
 * lingers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Draws Binance's executed Last Price as a dedicated continuous reference
    /// line.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class BinanceReferencePriceRenderer : MonoBehaviour
    {
        /// <summary>
        /// Largest step in visual index units that CanConnect will still bridge; a wider jump
        /// leaves a gap in the line.
        /// </summary>
        private const float SegmentMaxVisualGap = 96f;
        private const float LineWidth = 0.006f;
        private const float MarkerRadius = 0.026f;
        /// <summary>
        /// Passed to FillSnapshot as the sample limit; sampleBuffer is sized one above it so
        /// filling never has to grow the list.
        /// </summary>
        private const int MaxRenderedSamples = 4096;

        public TickChartRenderer chart;
        public MarketSimulator simulator;
        public BinanceReferencePriceFeed feed;
        public bool visible = true;

        private Mesh mesh;
        private readonly List<Vector3> vertices = new List<Vector3>(4096);
        private readonly List<int> indices = new List<int>(4096);
        private readonly List<Color> colors = new List<Color>(4096);
        private readonly List<BinanceReferencePriceSample> sampleBuffer =
            new List<BinanceReferencePriceSample>(MaxRenderedSamples + 1);
        /// <summary>
        /// Unscaled time after which the next render diagnostic may be logged; it throttles
        /// telemetry to one line every 5 seconds.
        /// </summary>
        private float nextDiagnosticAt;

        private void Awake()
        {
            mesh = new Mesh { name = "Binance reference price mesh" };
            // 32-bit indices let a dense line plus its marker go past the 65,535-vertex limit of
            // 16-bit indices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Marked dynamic because the vertex data is replaced on every Update.
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            GetComponent<MeshRenderer>().sharedMaterial = MeshUtil.MakeMaterial(
                "Binance reference price vertex color", Color.white);
        }

        private void Update()
        {
            Rebuild();
        }

        private void Rebuild()
        {
            vertices.Clear();
            indices.Clear();
            colors.Clear();

            if (!visible || chart == null || simulator == null || feed == null || !simulator.HasActiveSymbol)
            {
                ClearMesh();
                return;
            }

            // The window is in fractional visual indices, so a zoomed chart can start or end
            // between two samples.
            float visibleStart = chart.VisualStartIndex;
            float visibleEnd = chart.VisualEndIndex;
            float visibleSpan = Mathf.Max(0.0001f, visibleEnd - visibleStart);
            // Because of the Max above, visibleSpan never drops below 0.0001, so this test fires
            // exactly when the real span is that small or negative; a flat or inverted price range
            // is rejected as well, since it would divide by zero in InverseLerp.
            if (visibleSpan <= 0.0001f ||
                chart.VisibleMaxPrice <= chart.VisibleMinPrice)
            {
                ClearMesh();
                return;
            }

            feed.FillSnapshot(simulator.CurrentSymbol, visibleStart, visibleEnd, sampleBuffer, MaxRenderedSamples);
            if (sampleBuffer.Count == 0)
            {
                ClearMesh();
                return;
            }

            Rect priceRect = chart.PriceRect;
            var color = feed.IsFresh
                ? TerminalTheme.Rgb(142, 174, 255, 0.72f)
                : TerminalTheme.Rgb(142, 174, 255, 0.28f);
            var pointColor = feed.IsFresh
                ? TerminalTheme.Rgb(210, 224, 255, 0.86f)
                : TerminalTheme.Rgb(142, 174, 255, 0.36f);

            Vector2 previous = Vector2.zero;
            bool hasPrevious = false;
            BinanceReferencePriceSample previousSample = default;
            Vector2 last = Vector2.zero;
            bool hasLast = false;
            // Invalid/out-of-view prices and stream resets break the line rather
            // than saturating or inventing a fake flat segment. The mesh remains
            // fixed-width throughout playback.
            int disconnectedSegments = 0;
            // disconnectedSegments counts breaks between two consecutive in-view samples, and
            // nonMonotonicSegments counts the subset where the visual index or event time failed
            // to advance; both exist only for the diagnostic line below.
            int nonMonotonicSegments = 0;
            for (int i = 0; i < sampleBuffer.Count; i++)
            {
                var sample = sampleBuffer[i];
                if (sample.Price < chart.VisibleMinPrice || sample.Price > chart.VisibleMaxPrice)
                {
                    hasPrevious = false;
                    continue;
                }

                // Example: a start of 100 and an end of 300 give a span of 200, so a sample at
                // index 150 lands a quarter of PlotWidth to the right of chartRect.xMin.
                float x = chart.chartRect.xMin +
                    ((sample.VisualIndex - visibleStart) / visibleSpan) * chart.PlotWidth;
                // Points left of the plot or past OutputX are dropped, and hasPrevious is cleared
                // so the line does not jump across the hidden stretch.
                if (x < chart.chartRect.xMin || x > chart.OutputX)
                {
                    hasPrevious = false;
                    continue;
                }

                float y = Mathf.Lerp(priceRect.yMin, priceRect.yMax,
                    Mathf.InverseLerp(chart.VisibleMinPrice, chart.VisibleMaxPrice, sample.Price));
                // The sample already passed the price range check, so this clamp only absorbs
                // float rounding at the rect edges.
                y = Mathf.Clamp(y, priceRect.yMin, priceRect.yMax);
                var point = new Vector2(x, y);
                // previous is updated even when the pair cannot connect, so the next sample may
                // start a new run from this point.
                if (hasPrevious && CanConnect(previousSample, sample))
                    AddLineSegment(previous, point, LineWidth, color);
                else if (hasPrevious)
                {
                    disconnectedSegments++;
                    if (sample.VisualIndex <= previousSample.VisualIndex ||
                        sample.EventTimeMs <= previousSample.EventTimeMs)
                        nonMonotonicSegments++;
                }

                previous = point;
                previousSample = sample;
                hasPrevious = true;
                last = point;
                hasLast = true;
            }

            if (Time.unscaledTime >= nextDiagnosticAt)
            {
                nextDiagnosticAt = Time.unscaledTime + 5f;
                ChartTelemetry.Log("binance_reference_render", simulator.CurrentSymbol,
                    "samples=" + sampleBuffer.Count +
                    " disconnected=" + disconnectedSegments +
                    " nonMonotonic=" + nonMonotonicSegments);
            }

            // The disc uses the last point that passed both range checks and fades to a
            // transparent edge of the same hue.
            if (hasLast)
                MeshUtil.AddDisc(vertices, indices, colors, last, MarkerRadius,
                    pointColor, TerminalTheme.Rgb(142, 174, 255, 0f));

            if (vertices.Count == 0)
            {
                ClearMesh();
                return;
            }

            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, calculateBounds: true);
            mesh.SetColors(colors);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Two samples are joined only when all of these hold: the same symbol and connection
        /// generation, a strictly later event time no more than 5000 ms after the first, and a
        /// visual step greater than 0 and no more than SegmentMaxVisualGap. Example: indices 10 and
        /// 40 with times 1000 and 1800 connect, while indices 10 and 120 do not, because the step
        /// of 110 exceeds 96.
        /// </summary>
        internal static bool CanConnect(
            BinanceReferencePriceSample a,
            BinanceReferencePriceSample b)
        {
            float visualGap = b.VisualIndex - a.VisualIndex;
            return a.Symbol == b.Symbol &&
                   a.ConnectionGeneration == b.ConnectionGeneration &&
                   b.EventTimeMs > a.EventTimeMs &&
                   b.EventTimeMs - a.EventTimeMs <= 5000L &&
                   visualGap > 0 &&
                   visualGap <= SegmentMaxVisualGap;
        }

        /// <summary>
        /// Builds one quad per segment by offsetting both ends along the unit normal scaled by
        /// width, so the drawn band is twice width thick. The two triangles share the diagonal from
        /// start to start+2.
        /// </summary>
        private void AddLineSegment(Vector2 a, Vector2 b, float width, Color color)
        {
            var delta = b - a;
            // Skips segments of near-zero length, because normalizing a zero delta would give no
            // usable normal.
            if (delta.sqrMagnitude <= 0.000001f)
                return;
            var normal = new Vector2(-delta.y, delta.x).normalized * width;
            int start = vertices.Count;
            vertices.Add(a - normal);
            vertices.Add(a + normal);
            vertices.Add(b + normal);
            vertices.Add(b - normal);
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
            indices.Add(start);
            indices.Add(start + 2);
            indices.Add(start + 3);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
        }

        private void ClearMesh()
        {
            // Only clears when there is something to clear, so hidden or empty frames do not
            // re-upload an empty mesh every Update.
            if (mesh != null && mesh.vertexCount > 0)
                mesh.Clear();
        }
    }
}
