/*
 * Builds one vertex-coloured mesh each frame for the liquidity panel to the right of the price
 * chart. Rebuild sizes the panel from the chart rectangle, draws its frame, then adds either the
 * six-row motion book when showMotionBook is on, or the static zones and the optional cumulative
 * depth profile with wall lines. Every helper appends quads to shared vertex, index and colour
 * lists that Rebuild clears first and uploads last, so helpers are only meaningful between those
 * two points. The cumulative profile keeps smoothed per-bucket values across frames, while the
 * motion book keeps its state in motion.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed partial class DepthRenderer : MonoBehaviour
    {
        /// <summary>
        /// Reused every frame to avoid allocation; the capacities are only starting sizes.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>(1000);
        readonly List<int> indices = new List<int>(1500);
        readonly List<Color> colors = new List<Color>(1000);
        /// <summary>
        /// 128 price buckets across the visible range; the Cumulative arrays hold this frame's sums
        /// and the Displayed arrays the smoothed values carried between frames.
        /// </summary>
        readonly float[] bidCumulative = new float[128];
        readonly float[] askCumulative = new float[128];
        readonly float[] bidDisplayed = new float[128];
        readonly float[] askDisplayed = new float[128];
        public MarketSimulator simulator;
        public TickChartRenderer chart;
        public bool showMotionBook = true;
        public readonly BookDepthMotion motion = new BookDepthMotion();
        public Rect MotionRow(int index) { return BuildMotionRow(chart.PriceRect, LiquidityLeftX, LiquidityRightX, index); }
        /// <summary>
        /// The area is split into seven equal bands and rows use the middle six: indexes 0 to 2
        /// step down from the centre, 3 to 5 step up. With centre 0 and height 7, index 0 spans
        /// about -0.94 to -0.06, index 2 about -2.94 to -2.06 and index 5 about 2.06 to 2.94; the
        /// 6% inset on each side leaves gaps between rows.
        /// </summary>
        public static Rect BuildMotionRow(Rect area, float left, float right, int index)
        {
            float middle = area.center.y, band = area.height / 7f; int item = index % 3;
            float y = index < 3 ? middle - (item + 1) * band : middle + item * band;
            return new Rect(left, y + band * .06f, right - left, band * .88f);
        }
        /// <summary>
        /// motionBook is the book last fed to motion, and nextMotion the unscaled time of the next
        /// allowed update.
        /// </summary>
        ExecutionBook motionBook; float nextMotion;
        void AddMotionBook()
        {
            var book = simulator.GetExecutionBook(simulator.CurrentInstrument);
            if (book == null || book.Age > 1.5f || simulator.IsTradeReplay)
            {
                // Absence of fresh exchange depth is the empty state; synthetic
                // order-book imagery is never introduced as substitute data.
                motion.Reset();
                motionBook = null;
                return;
            }
            float time = Time.unscaledTime;
            // motion is refreshed at most every 0.1 s of unscaled time, but at once when it is not
            // ready, after a reset, or when the book's symbol changes.
            if (time >= nextMotion || !motion.Ready || motionBook == null || motionBook.Symbol != book.Symbol)
            {
                nextMotion = time + .1f;
                motion.Update(simulator.CurrentInstrument.ToString(), time, book.Bids, book.Asks);
                motionBook = book;
            }
            // Slots below 3 are bid rows drawn green below the centre; the rest are ask rows drawn
            // red above it.
            for (int slot = 0; slot < 6; slot++)
            {
                Rect row = MotionRow(slot); bool bid = slot < 3;
                var baseColor = bid ? new Color(.05f,1,.45f,1) : new Color(1,.15f,.3f,1);
                // Both lengths are fractions of motion.Scale times the row width, so a value equal
                // to Scale fills the row.
                float actual = row.width * (float)(motion.Values[slot] / motion.Scale);
                float previous = row.width * (float)(motion.Baseline[slot] / motion.Scale);
                var ghost = baseColor; ghost.a = .45f;
                // The current value is always drawn as a translucent bar from the row's left edge.
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(row.x, row.y, actual, row.height), ghost);
                float alpha = (float)motion.Alpha(slot, time);
                // Growth since the baseline is highlighted as a solid segment from the old to the
                // new length, faded by motion.Alpha.
                if (actual > previous) { baseColor.a = alpha * .9f; MeshUtil.AddQuad(vertices, indices, colors, new Rect(row.x + previous, row.y, actual - previous, row.height), baseColor); }
                else if (previous > actual)
                {
                    // A shrink is shown as a hollow outline of thin edges over the lost span, so
                    // the ghost bar stays the only filled part of the row.
                    baseColor.a = alpha * .85f; float edge = .008f, start = row.x + actual, end = row.x + previous;
                    MeshUtil.AddQuad(vertices, indices, colors, new Rect(start, row.y, end - start, edge), baseColor);
                    MeshUtil.AddQuad(vertices, indices, colors, new Rect(start, row.yMax - edge, end - start, edge), baseColor);
                    MeshUtil.AddQuad(vertices, indices, colors, new Rect(end - edge, row.y, edge, row.height), baseColor);
                    MeshUtil.AddQuad(vertices, indices, colors, new Rect(start, row.y, edge, row.height), baseColor);
                }
            }
        }
        public bool showDynamicOrderBook;
        public Rect depthRect = new Rect(4.05f, -2.6f, 2.2f, 6.5f);
        public bool showStaticPriceZones = true;
        public float LiquidityLeftX { get; private set; }
        public float LiquidityRightX { get; private set; }
        public float MaxObservedSize { get; private set; }
        Mesh mesh;
        bool displayedInitialized;
        float displayedMidPrice;
        void Awake()
        {
            // The motion book is on unless the saved preference is 0.
            showMotionBook = PlayerPrefs.GetInt("BookDepthMotion", 1) != 0;
            mesh = new Mesh { name = "Depth mesh" };
            mesh.MarkDynamic(); GetComponent<MeshFilter>().sharedMesh = mesh;
            GetComponent<MeshRenderer>().sharedMaterial = MeshUtil.MakeMaterial("Depth vertex color", Color.white);
        }
        void Update() { Rebuild(); }
        void Rebuild()
        {
            // With no simulator, chart or active symbol, the mesh is emptied, the panel edges are
            // zeroed and motion is reset so it starts over when data returns.
            if (simulator == null || chart == null || !simulator.HasActiveSymbol) { motion.Reset(); mesh.Clear(); LiquidityLeftX = 0; LiquidityRightX = 0; return; }
            vertices.Clear(); indices.Clear(); colors.Clear();
            float maxSize = 1;
            // Only the static view uses this maximum, floored at 1; asks are read at each bid
            // index, so the ask array must be at least as long as the bid array.
            if (!showMotionBook && simulator.Bids != null && simulator.Asks != null)
                for (int i = 0; i < simulator.Bids.Length; i++)
                    maxSize = Mathf.Max(maxSize, Mathf.Max(simulator.Bids[i].Size, simulator.Asks[i].Size));
            MaxObservedSize = maxSize;
            var chartRect = chart.chartRect;
            // Order-book walls belong in a separate panel outside the candle
            // map, not over bodies or wicks.
            const float chartRightReserve = 0.16f;
            // The panel's right edge sits a fixed 0.16 beyond the chart rectangle.
            float axisEdge = chartRect.xMax + chartRightReserve;
            const float gap = 0.72f;
            // Width is 18% of the chart width for the motion book or 10.5% otherwise, capped at
            // 72% of the room left of the edge after the 0.72 gap, never below 0.14. With chart
            // width 10, xMax 5 and OutputX 2 in motion mode: edge 5.16, and 1.8 against (5.16 - 2
            // - 0.72) × 0.72 ≈ 1.76, so the panel runs from about 3.40 to 5.16.
            float width = Mathf.Max(0.14f, Mathf.Min(chartRect.width * (showMotionBook ? 0.18f : 0.105f), (axisEdge - chart.OutputX - gap) * 0.72f));
            LiquidityRightX = axisEdge;
            LiquidityLeftX = axisEdge - width;
            // The frame goes in before any content, so its quads come first in the buffers.
            AddLiquidityBoundary(LiquidityLeftX, LiquidityRightX);
            if (showStaticPriceZones && !showMotionBook) AddStaticPriceZones(LiquidityLeftX, LiquidityRightX);
            if (showMotionBook) AddMotionBook();
            if (!showMotionBook && showDynamicOrderBook && simulator.Bids != null && simulator.Asks != null)
                AddCumulativeLiquidityAreas(axisEdge, width);
            // Uploaded in one pass; a frame with no content still replaces the previous mesh.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetTriangles(indices, 0); mesh.SetColors(colors); mesh.RecalculateBounds();
        }
        /// <summary>
        /// The plain book view: a faint sell zone above the last price, a buy zone below it and a
        /// thin marker at the price, laid out by BuildStaticZoneLayout.
        /// </summary>
        void AddStaticPriceZones(float left, float right)
        {
            if (simulator.LastPrice <= 0f) return;
            var layout = BuildStaticZoneLayout(chart.PriceRect, left, right, chart.PriceToY(simulator.LastPrice));
            MeshUtil.AddQuad(vertices, indices, colors, layout.SellRect, TerminalTheme.Rgb(190, 82, 88, .12f));
            MeshUtil.AddQuad(vertices, indices, colors, layout.BuyRect, TerminalTheme.Rgb(72, 176, 124, .12f));
            MeshUtil.AddQuad(vertices, indices, colors, layout.PriceLineRect, TerminalTheme.Rgb(210, 218, 220, .6f));
        }

        public static StaticDepthZoneLayout BuildStaticZoneLayout(Rect priceRect, float left, float right, float priceY)
        {
            // Price y is clamped into the area so no zone extends outside it; sell covers price to
            // top, buy covers bottom to price. The marker is 0.4% of the area height kept between
            // 0.004 and 0.018: height 2 gives 0.008, height 5 gives 0.018.
            float width = Mathf.Max(0f, right - left), y = Mathf.Clamp(priceY, priceRect.yMin, priceRect.yMax);
            float priceThickness = Mathf.Min(.018f, Mathf.Max(.004f, priceRect.height * .004f));
            var sell = new Rect(left, y, width, Mathf.Max(0f, priceRect.yMax - y));
            var buy = new Rect(left, priceRect.yMin, width, Mathf.Max(0f, y - priceRect.yMin));
            return new StaticDepthZoneLayout(sell, buy, new Rect(left, y - priceThickness * .5f, width, priceThickness), y);
        }

        /// <summary>
        /// Each of the 128 buckets maps linearly to a price in the visible range. A bucket at or
        /// below the best bid sums every bid from its price up to the best bid; one at or above the
        /// best ask sums every ask from the best ask up to its price; buckets inside the spread
        /// stay 0, so sums grow away from the mid like a depth chart.
        /// </summary>
        void AddCumulativeLiquidityAreas(float right, float maxBarW)
        {
            var rect = chart.PriceRect; int count = bidCumulative.Length;
            Array.Clear(bidCumulative, 0, bidCumulative.Length); Array.Clear(askCumulative, 0, askCumulative.Length);
            // The best price on each side is the first level in array order with positive price
            // and size.
            float bestBid = FirstValidPrice(simulator.Bids), bestAsk = FirstValidPrice(simulator.Asks);
            // Without both sides the smoothing is marked uninitialized, so the next valid frame
            // snaps instead of blending from old values.
            if (bestBid <= 0 || bestAsk <= 0) { displayedInitialized = false; return; }
            float midPrice = (bestBid + bestAsk) * .5f;
            for (int i = 0; i < count; i++)
            {
                float yNorm = i / (float)(count - 1), y = Mathf.Lerp(chart.VisibleMinPrice, chart.VisibleMaxPrice, yNorm);
                if (y <= bestBid)
                    for (int j = 0; j < simulator.Bids.Length; j++) { var b = simulator.Bids[j]; if (b.Price > 0 && b.Size > 0 && b.Price >= y && b.Price <= bestBid) bidCumulative[i] += b.Size; }
                if (y >= bestAsk)
                    for (int j = 0; j < simulator.Asks.Length; j++) { var a = simulator.Asks[j]; if (a.Price > 0 && a.Size > 0 && a.Price <= y && a.Price >= bestAsk) askCumulative[i] += a.Size; }
            }
            // The floor keeps the later divisions by max from dividing by zero.
            float max = .001f;
            // A mid-price move of more than roughly 0.6% snaps to a new
            // reference level; otherwise the displayed values blend smoothly.
            bool shouldSnap = !displayedInitialized || Mathf.Abs(midPrice - displayedMidPrice) > Mathf.Max(0.000001f, midPrice * 0.006f);
            // With mid 100 the snap threshold is 0.6; below it, at 60 fps, blend ≈ 1 -
            // e^(-2.15/60) ≈ 0.035, so each frame closes about 3.5% of the gap and the rate over
            // time does not depend on frame rate.
            float blend = shouldSnap ? 1f : 1f - Mathf.Exp(-Time.deltaTime * 2.15f);
            for (int i = 0; i < count; i++)
            {
                bidDisplayed[i] = Mathf.Lerp(bidDisplayed[i], bidCumulative[i], blend);
                askDisplayed[i] = Mathf.Lerp(askDisplayed[i], askCumulative[i], blend);
                max = Mathf.Max(max, Mathf.Max(bidDisplayed[i], askDisplayed[i]));
            }
            displayedInitialized = true;
            displayedMidPrice = midPrice;
            // MaxObservedSize now reports the largest smoothed cumulative value instead of the
            // single-level maximum set in Rebuild.
            MaxObservedSize = max;
            // Asks are added before bids, so where the two areas overlap the bid quads follow in
            // the buffers.
            AddHorizontalArea(rect, right, maxBarW, askDisplayed, max, TerminalTheme.Rgb(190, 82, 88, .34f), count);
            AddHorizontalArea(rect, right, maxBarW, bidDisplayed, max, TerminalTheme.Rgb(72, 176, 124, .38f), count);
            AddBookWallLines(rect, right, maxBarW, simulator.Asks, max, TerminalTheme.Rgb(226, 126, 128, .92f));
            AddBookWallLines(rect, right, maxBarW, simulator.Bids, max, TerminalTheme.Rgb(152, 224, 120, .94f));
        }
        static float FirstValidPrice(BookLevel[] levels)
        {
            if (levels == null) return 0;
            for (int i = 0; i < levels.Length; i++) if (levels[i].Price > 0 && levels[i].Size > 0) return levels[i].Price;
            return 0;
        }
        void AddHorizontalArea(Rect rect, float right, float maxWidth, float[] values, float max, Color color, int count)
        {
            // Draws count - 1 strips between neighbouring buckets, each anchored on the right edge
            // and reaching left to its two bucket widths, so adjacent strips share an edge and
            // form one continuous profile. Bucket i sits at fraction i/127 of the price area,
            // matching the price used when summing.
            for (int i = 0; i < count - 1; i++)
            {
                float y0 = Mathf.Lerp(rect.yMin, rect.yMax, i / (float)(count - 1));
                float y1 = Mathf.Lerp(rect.yMin, rect.yMax, (i + 1) / (float)(count - 1));
                float w0 = Mathf.Clamp01(values[i] / max) * maxWidth;
                float w1 = Mathf.Clamp01(values[i + 1] / max) * maxWidth;
                AddAreaQuad(new Vector2(right, y0), new Vector2(right, y1), new Vector2(right - w1, y1), new Vector2(right - w0, y0), color);
            }
        }

        void AddBookWallLines(Rect rect, float right, float maxWidth, BookLevel[] levels, float maxCumulative, Color color)
        {
            // Walls are judged against the largest single level, floored at 0.001.
            float maxLive = .001f;
            for (int i = 0; i < levels.Length; i++) maxLive = Mathf.Max(maxLive, levels[i].Size);
            // Only levels of at least 48% of that size are drawn, and only inside the visible
            // price range.
            float visibleThreshold = maxLive * .48f;
            for (int i = 0; i < levels.Length; i++)
            {
                var l = levels[i];
                if (l.Price <= 0f || l.Size < visibleThreshold) continue;
                if (l.Price < chart.VisibleMinPrice || l.Price > chart.VisibleMaxPrice) continue;
                float y = Mathf.Lerp(rect.yMin, rect.yMax, Mathf.InverseLerp(chart.VisibleMinPrice, chart.VisibleMaxPrice, l.Price));
                float x1 = right;
                // Length grows with the square root of relative size from 16% to 100% of maxWidth
                // and thickness linearly from 0.006 to 0.014: with maxLive 100, a level of 49
                // gives sqrt 0.7 and a length of 0.16 + 0.84 × 0.7 ≈ 0.75 of maxWidth.
                float x0 = right - Mathf.Lerp(maxWidth * .16f, maxWidth, Mathf.Clamp01(Mathf.Sqrt(l.Size / maxLive)));
                float h = Mathf.Lerp(.006f, .014f, Mathf.Clamp01(l.Size / maxLive));
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(x0, y - h * .5f, x1 - x0, h), color);
            }
        }
        /// <summary>
        /// Vertices are expected in order around the quad; triangles a-b-c and a-c-d together cover
        /// it.
        /// </summary>
        void AddAreaQuad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
        {
            int baseIndex = vertices.Count;
            vertices.Add(new Vector3(a.x, a.y, 0)); vertices.Add(new Vector3(b.x, b.y, 0)); vertices.Add(new Vector3(c.x, c.y, 0)); vertices.Add(new Vector3(d.x, d.y, 0));
            indices.Add(baseIndex); indices.Add(baseIndex + 1); indices.Add(baseIndex + 2); indices.Add(baseIndex); indices.Add(baseIndex + 2); indices.Add(baseIndex + 3);
            colors.Add(color); colors.Add(color); colors.Add(color); colors.Add(color);
        }

        /// <summary>
        /// A faint fill over the panel's full price height, then four 0.012-thick edges centred on
        /// its sides.
        /// </summary>
        void AddLiquidityBoundary(float left, float right)
        {
            var rect = chart.PriceRect;
            float thickness = .012f;
            Color edge = TerminalTheme.Rgb(210, 218, 220, .34f);
            Color panel = TerminalTheme.Rgb(210, 218, 220, .035f);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(left, rect.yMin, right - left, rect.height), panel);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(left - thickness * .5f, rect.yMin, thickness, rect.height), edge);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(right - thickness * .5f, rect.yMin, thickness, rect.height), edge);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(left, rect.yMin - thickness * .5f, right - left, thickness), edge);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(left, rect.yMax - thickness * .5f, right - left, thickness), edge);
        }
    }

    /// <summary>
    /// Result of BuildStaticZoneLayout: sell zone above the price line, buy zone below it, the line
    /// marker, and the clamped price y.
    /// </summary>
    public readonly struct StaticDepthZoneLayout
    {
        public readonly Rect SellRect, BuyRect, PriceLineRect;
        public readonly float PriceY;
        public StaticDepthZoneLayout(Rect sellRect, Rect buyRect, Rect priceLineRect, float priceY)
        {
            SellRect = sellRect;
            BuyRect = buyRect;
            PriceLineRect = priceLineRect;
            PriceY = priceY;
        }
    }
}
