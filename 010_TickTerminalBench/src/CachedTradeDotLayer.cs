/*
 * Renders the visible trades of a chart snapshot as dot meshes. The trades are split into blocks,
 * each holding two seconds of trade time, and each block is its own child object with a dynamic
 * mesh; all blocks share one material. Draw is the single per-frame entry point. It sorts visible
 * ticks into blocks. It rebuilds a block's vertices only when its ticks, dot size, geometry mode
 * or sampling mode change, and it swaps only the index buffer when just the sampled subset
 * changes. Rebuilds run inline through Build and ApplySelection, or, for compact geometry, as one
 * batch through TradeGeometryPreparation whose results Commit uploads. Blocks unseen in a frame
 * are destroyed, and a changed context key drops them all.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TickTerminalBench
{
    public sealed class CachedTradeDotLayer : MonoBehaviour
    {
        /// <summary>
        /// Blocks are keyed by TimeMs / 2000, so each holds one two-second span of trades; for
        /// example, TimeMs 5999 goes to key 2 and 6000 goes to key 3.
        /// </summary>
        readonly Dictionary<long, Block> blocks = new Dictionary<long, Block>();
        /// <summary>
        /// Keys of blocks untouched this frame are gathered during enumeration and removed
        /// afterwards, because the dictionary cannot change while it is being iterated.
        /// </summary>
        readonly List<long> expired = new List<long>();
        /// <summary>
        /// Scratch lists that Build and Disc refill for one block at a time; vertices, colors,
        /// anchors, animationData and shapes stay parallel, with one entry per vertex.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<int> indices = new List<int>();
        readonly List<int> selectedIndices = new List<int>();
        readonly List<int> triangleOffsets = new List<int>();
        readonly List<Color> colors = new List<Color>();
        readonly List<Vector2> anchors = new List<Vector2>();
        readonly List<Vector3> animationData = new List<Vector3>();
        readonly List<Vector3> shapes = new List<Vector3>();
        /// <summary>
        /// Quad dots are used unless the process was launched with --polygon-geometry; changing
        /// this field at runtime makes every block rebuild on the next Draw, because Block.Compact
        /// no longer matches.
        /// </summary>
        public bool CompactGeometry = Array.IndexOf(Environment.GetCommandLineArgs(), "--polygon-geometry") < 0;
        /// <summary>
        /// Batch preparation is used unless the process was launched with --serial-preparation, and
        /// it only takes effect while CompactGeometry is also true.
        /// </summary>
        public bool ParallelPreparation = Array.IndexOf(Environment.GetCommandLineArgs(), "--serial-preparation") < 0;
        /// <summary>
        /// Requests and their target blocks are appended in the same order, so result i is
        /// committed to preparationTargets[i].
        /// </summary>
        readonly List<TradeGeometryPreparation.Request> preparation =
            new List<TradeGeometryPreparation.Request>();
        readonly List<Block> preparationTargets = new List<Block>();
        readonly StableTradeDotSelection stableSelection = new StableTradeDotSelection();
        Material material;
        string context;
        /// <summary>
        /// Incremented once per Draw; a block whose Frame differs after sorting received no ticks
        /// in this call and expires.
        /// </summary>
        int frame;
        public TradeDotSizingMode SizingMode;
        public float VolumeMean;
        public bool UsedWorkers { get; private set; }
        public int Uploads { get; private set; }
        public int IndexUploads { get; private set; }
        public int VertexCount { get; private set; }
        public int BlockCount => blocks.Count;
        /// <summary>
        /// Draw dereferences material without a check, so callers need Ready to be true; it stays
        /// false when the shader is missing or unsupported.
        /// </summary>
        public bool Ready => material != null;
        void Awake() { Initialize(); }

        /// <summary>
        /// Does nothing once a material exists; if the shader cannot be used, material stays null
        /// and a later call tries the load again.
        /// </summary>
        public void Initialize()
        {
            if (material != null) return;
            Shader shader = Resources.Load<Shader>("CachedTradeDots");
            if (shader != null && shader.isSupported) material = new Material(shader);
        }

        public void Hide() { gameObject.SetActive(false); }

        /// <summary>
        /// Returns how many selected ticks lie inside both the visual range [start, end] and the
        /// price range [min, max], and sets newest to the largest TimeMs among them (0 when there
        /// are none). Ticks outside the visual range never reach a block. Ticks outside the price
        /// range still get geometry, and _Range is passed to the shader. maxDraw is handed to the
        /// stable selection, which decides whether only a sampled subset is drawn.
        /// </summary>
        public int Draw(string key, MarketTickRenderSnapshot snapshot,
            float start, float end, float visualStart, float visualSpan,
            float min, float max, Rect plot, float pointSize, float spawnSeconds,
            bool replay, out long newest, int maxDraw = int.MaxValue)
        {
            // A new key discards every cached block, because stored ticks and selections are only
            // compared within one context.
            if (context != key)
            {
                Clear();
                context = key;
            }
            gameObject.SetActive(true);
            frame++;
            Uploads = 0;
            IndexUploads = 0;
            newest = 0;
            // Pending and Selection are rebuilt from nothing each frame and then compared against
            // Stored and AppliedSelection to decide what to upload.
            foreach (Block block in blocks.Values)
            {
                block.Pending.Clear();
                block.Selection.Clear();
            }
            stableSelection.Select(snapshot, start, end, min, max, maxDraw);
            bool selected = stableSelection.Sampled;
            // The stride is only a flag: 2 means a sampled subset is drawn through per-block index
            // selection, and 1 means every kept tick is drawn.
            int selectionStride = selected ? 2 : 1;
            int count = 0;
            for (int index = 0; index < snapshot.Count; index++)
            {
                MarketTick tick = snapshot[index];
                if (tick.VisualIndex < start || tick.VisualIndex > end) continue;
                bool insideVertical = tick.Price >= min && tick.Price <= max;
                // When not sampled, every tick counts as included; otherwise the selection is read
                // by the tick's position in the snapshot.
                bool included = selectionStride == 1 || stableSelection[index];
                long blockKey = tick.TimeMs / 2000L;
                Block block;
                if (!blocks.TryGetValue(blockKey, out block))
                {
                    block = new Block();
                    block.Object = new GameObject("Trade block " + blockKey);
                    block.Object.transform.SetParent(transform, false);
                    block.Mesh = new Mesh { indexFormat = IndexFormat.UInt32, name = "Cached trade block" };
                    block.Mesh.MarkDynamic();
                    block.Object.AddComponent<MeshFilter>().sharedMesh = block.Mesh;
                    block.Object.AddComponent<MeshRenderer>().sharedMaterial = material;
                    blocks.Add(blockKey, block);
                }
                block.Frame = frame;
                // Selection stores the tick's position inside the block's Pending list, which is
                // the index that TriangleOffsets uses after a rebuild.
                if (included && selectionStride > 1) block.Selection.Add(block.Pending.Count);
                block.Pending.Add(tick);
                if (included && insideVertical)
                {
                    count++;
                    newest = Math.Max(newest, tick.TimeMs);
                }
            }

            expired.Clear();
            VertexCount = 0;
            preparation.Clear();
            preparationTargets.Clear();
            UsedWorkers = false;
            foreach (KeyValuePair<long, Block> entry in blocks)
            {
                Block block = entry.Value;
                if (block.Frame != frame)
                {
                    expired.Add(entry.Key);
                    continue;
                }
                // Vertices are rebuilt when the sampling mode, geometry mode or point size
                // changed, when the tick count differs, or when any tick differs field by field
                // from the ticks last built.
                bool rebuild = block.Sampled != (selectionStride > 1) ||
                    block.Compact != CompactGeometry || block.PointSize != pointSize ||
                    block.Stored.Length != block.Pending.Count;
                if (!rebuild)
                {
                    for (int tick = 0; tick < block.Stored.Length; tick++)
                    {
                        if (!Same(block.Stored[tick], block.Pending[tick]))
                        {
                            rebuild = true;
                            break;
                        }
                    }
                }
                // A rebuild always forces reselection, because in sampled mode the new geometry
                // starts with no selected index buffer.
                bool reselect = rebuild || block.Selection.Count != block.AppliedSelection.Length;
                if (!reselect)
                {
                    for (int sample = 0; sample < block.Selection.Count; sample++)
                    {
                        if (block.Selection[sample] != block.AppliedSelection[sample])
                        {
                            reselect = true;
                            break;
                        }
                    }
                }
                // On the batched path, blocks needing no work get no request, and the inline Build
                // and ApplySelection below are never reached.
                if (ParallelPreparation && CompactGeometry)
                {
                    if (rebuild || (selectionStride > 1 && reselect))
                    {
                        preparationTargets.Add(block);
                        // Without a rebuild, the request reuses the stored ticks and the full
                        // triangle table, so only the selected index list is recomputed; the
                        // block's previous result travels along as Scratch.
                        preparation.Add(new TradeGeometryPreparation.Request {
                            Context = context, Frame = frame,
                            Rebuild = rebuild, Sampled = selectionStride > 1,
                            Size = pointSize,
                            Ticks = rebuild ? block.Pending.ToArray() : block.Stored,
                            Selection = block.Selection.ToArray(),
                            Triangles = rebuild ? null : block.Triangles,
                            Offsets = rebuild ? null : block.TriangleOffsets,
                            Scratch = block.Scratch
                        });
                    }
                    continue;
                }
                // In sampled mode Build leaves the mesh without triangles; ApplySelection always
                // follows, because a rebuild implies a reselect.
                if (rebuild)
                {
                    Build(block, pointSize, selectionStride > 1);
                    Uploads++;
                }
                if (selectionStride > 1 && reselect)
                {
                    ApplySelection(block);
                    IndexUploads++;
                }
            }
            if (preparation.Count > 0)
            {
                TradeGeometryPreparation.Request[] requests = preparation.ToArray();
                bool parallel;
                TradeGeometryPreparation.Result[] results =
                    TradeGeometryPreparation.Prepare(requests, true, out parallel);
                UsedWorkers = parallel;
                // Every result must carry this call's context and frame; a mismatch throws before
                // any Commit runs, so no block gets a partial batch.
                foreach (TradeGeometryPreparation.Result result in results)
                    if (!result.Matches(context, frame))
                        throw new InvalidOperationException("Stale chart geometry batch");
                for (int index = 0; index < results.Length; index++)
                    Commit(preparationTargets[index], requests[index], results[index]);
            }
            foreach (long expiredKey in expired)
            {
                blocks[expiredKey].Object.SetActive(false);
                Release(blocks[expiredKey].Mesh);
                Release(blocks[expiredKey].Object);
                blocks.Remove(expiredKey);
            }
            // VertexCount covers all live blocks, including those not uploaded in this frame.
            foreach (Block block in blocks.Values) VertexCount += block.Mesh.vertexCount;
            // The visual span and price height are floored at 0.001 and 0.000001, so both stay
            // positive even for a zero-width view or when max equals min; for example, min = max =
            // 100 sends a height of 0.000001.
            material.SetVector("_View", new Vector4(visualStart, Math.Max(0.001f, visualSpan), min,
                Math.Max(0.000001f, max - min)));
            material.SetVector("_Plot", new Vector4(plot.x, plot.y, plot.width, plot.height));
            material.SetVector("_Range", new Vector4(start, end, min, max));
            material.SetFloat("_SpawnSeconds", spawnSeconds);
            material.SetFloat("_Replay", replay ? 1f : 0f);
            material.SetFloat("_DotMode", (float)SizingMode);
            material.SetFloat("_DotMean", VolumeMean);
            return count;
        }

        /// <summary>
        /// Exact equality on every field, floats included; a difference in any single tick rebuilds
        /// its whole block.
        /// </summary>
        internal static bool Same(MarketTick a, MarketTick b)
        {
            return a.TimeMs == b.TimeMs && a.Time == b.Time && a.Price == b.Price &&
                a.Size == b.Size && a.IsBuy == b.IsBuy && a.VisualIndex == b.VisualIndex &&
                a.TradeId == b.TradeId;
        }

        /// <summary>
        /// Uploads one batch result. On a rebuild it copies only the first VertexCount entries of
        /// each result array. It then always replaces the triangle list with the first
        /// SelectedCount selected indices. The full per-tick triangle table is kept only when
        /// sampled, since unsampled blocks never reselect.
        /// </summary>
        void Commit(Block block, TradeGeometryPreparation.Request request,
            TradeGeometryPreparation.Result result)
        {
            if (request.Rebuild)
            {
                block.Mesh.Clear();
                block.Mesh.SetVertices(result.Vertices, 0, result.VertexCount);
                block.Mesh.SetColors(result.Colors, 0, result.VertexCount);
                block.Mesh.SetUVs(0, result.Anchors, 0, result.VertexCount);
                block.Mesh.SetUVs(1, result.Animation, 0, result.VertexCount);
                block.Mesh.SetUVs(2, result.Shapes, 0, result.VertexCount);
                // Vertex positions hold only offsets around the origin, while each dot's chart
                // position rides in UV0, so a fixed huge bound stops the renderer from culling the
                // block by its local geometry.
                block.Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
                block.Stored = request.Ticks;
                block.PointSize = request.Size;
                block.Compact = true;
                block.Sampled = request.Sampled;
                block.Triangles = request.Sampled ? result.Triangles : Array.Empty<int>();
                block.TriangleOffsets = request.Sampled ? result.Offsets : Array.Empty<int>();
                Uploads++;
            }
            block.Mesh.SetTriangles(result.SelectedTriangles, 0, result.SelectedCount, 0, false, 0);
            block.Scratch = result;
            block.AppliedSelection =
                request.Sampled ? request.Selection : Array.Empty<int>();
            if (request.Sampled) IndexUploads++;
        }

        /// <summary>
        /// Builds a block's full geometry from Pending inline. Each tick gets three layered discs,
        /// or four for a buy, which adds an outer glow. In compact mode each disc is 4 vertices and
        /// 6 indices, so a buy tick makes 16 vertices and 24 indices, and a sell tick makes 12 and
        /// 18.
        /// </summary>
        void Build(Block block, float size, bool sampled)
        {
            vertices.Clear(); indices.Clear(); colors.Clear(); anchors.Clear();
            animationData.Clear(); shapes.Clear(); triangleOffsets.Clear();
            foreach (MarketTick tick in block.Pending)
            {
                // triangleOffsets[i] is where tick i's indices start; the closing entry added
                // after the loop makes tick i's range [offsets[i], offsets[i+1]).
                if (sampled) triangleOffsets.Add(indices.Count);
                float radius = TradeDotAppearance.Radius(size);
                Color main = tick.IsBuy ? TerminalTheme.BuyTick : TerminalTheme.SellTick;
                // Alpha rises with size and reaches 1 at size 5; for example, size 2.5 gives
                // Lerp(0.82, 1, 0.5) = 0.91.
                main.a = Mathf.Lerp(0.82f, 1f, Mathf.Clamp01(tick.Size / 5f));
                Color core = tick.IsBuy ? TerminalTheme.BuyTickCore : TerminalTheme.SellTickCore;
                core.a = main.a;
                if (tick.IsBuy) Disc(tick, radius * 1.72f, TerminalTheme.BuyTickGlow, 12, 1f);
                // The dark ring under the main disc is the only layer given a fade of 0 in its
                // animation data.
                Disc(tick, radius * 1.22f, TerminalTheme.Rgb(6, 8, 9, 0.72f), 10, 0f);
                Disc(tick, radius, main, 10, 1f);
                Disc(tick, radius * 0.46f, core, 8, 1f);
            }
            block.Mesh.Clear();
            block.Mesh.SetVertices(vertices);
            block.Mesh.SetColors(colors);
            block.Mesh.SetUVs(0, anchors);
            block.Mesh.SetUVs(1, animationData);
            block.Mesh.SetUVs(2, shapes);
            if (sampled)
            {
                triangleOffsets.Add(indices.Count);
                block.Triangles = indices.ToArray();
                block.TriangleOffsets = triangleOffsets.ToArray();
            }
            else
            {
                // Unsampled blocks draw every tick, so the full index list goes straight to the
                // mesh and no selection state is kept.
                block.Mesh.SetTriangles(indices, 0);
                block.Triangles = Array.Empty<int>();
                block.TriangleOffsets = Array.Empty<int>();
                block.AppliedSelection = Array.Empty<int>();
            }
            block.Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            block.Stored = block.Pending.ToArray();
            block.PointSize = size;
            block.Compact = CompactGeometry;
            block.Sampled = sampled;
        }

        /// <summary>
        /// Concatenates the stored triangle ranges of the selected ticks; for example, offsets [0,
        /// 24, 42, 66] with selection [0, 2] yield indices 0 to 23, then 42 to 65. This relies on
        /// TriangleOffsets describing the current Pending, which holds because a changed block
        /// rebuilds before it reselects.
        /// </summary>
        void ApplySelection(Block block)
        {
            selectedIndices.Clear();
            foreach (int index in block.Selection)
            {
                for (int offset = block.TriangleOffsets[index];
                    offset < block.TriangleOffsets[index + 1]; offset++)
                    selectedIndices.Add(block.Triangles[offset]);
            }
            // calculateBounds is false, so the fixed bounds set at build time remain.
            block.Mesh.SetTriangles(selectedIndices, 0, false);
            block.AppliedSelection = block.Selection.ToArray();
        }

        /// <summary>
        /// Appends one dot layer for a tick. Compact mode emits a square of side 2 × radius whose
        /// shapes entry holds the unit corner and the segment count. Polygon mode adds a real disc
        /// from MeshUtil and zero shape entries.
        /// </summary>
        void Disc(MarketTick tick, float radius, Color color, int segments, float fade)
        {
            int offset = vertices.Count;
            if (CompactGeometry) {
                int[] x = { -1, 1, 1, -1 }, y = { -1, -1, 1, 1 };
                for (int corner = 0; corner < 4; corner++) {
                    float nx = x[corner], ny = y[corner];
                    vertices.Add(new Vector3(nx * radius, ny * radius, 0f));
                    colors.Add(color); shapes.Add(new Vector3(nx, ny, segments));
                }
                indices.Add(offset); indices.Add(offset + 1); indices.Add(offset + 2);
                indices.Add(offset); indices.Add(offset + 2); indices.Add(offset + 3);
            } else {
                MeshUtil.AddDisc(vertices, indices, colors, Vector2.zero, radius, color, color, segments);
                for (int index = offset; index < vertices.Count; index++) shapes.Add(Vector3.zero);
            }
            // Every vertex just added gets the tick's anchor (VisualIndex, Price) and the triple
            // (Time, fade, Size), which keeps each per-vertex list as long as vertices.
            for (int index = offset; index < vertices.Count; index++)
            {
                anchors.Add(new Vector2(tick.VisualIndex, tick.Price));
                animationData.Add(new Vector3(tick.Time, fade, tick.Size));
            }
        }

        void Clear()
        {
            foreach (Block block in blocks.Values)
            {
                block.Object.SetActive(false);
                Release(block.Mesh);
                Release(block.Object);
            }
            blocks.Clear();
        }

        /// <summary>
        /// Uses Destroy in play mode and DestroyImmediate outside play mode, where Unity does not
        /// allow the deferred Destroy.
        /// </summary>
        static void Release(UnityEngine.Object value)
        {
            if (Application.isPlaying) Destroy(value);
            else DestroyImmediate(value);
        }

        void OnDestroy()
        {
            Clear();
            if (material != null) Release(material);
        }

        /// <summary>
        /// Per-bucket cache: Pending and Selection are this frame's input, while Stored,
        /// AppliedSelection, Triangles and TriangleOffsets describe what the mesh currently holds.
        /// </summary>
        sealed class Block
        {
            public GameObject Object;
            public Mesh Mesh;
            public TradeGeometryPreparation.Result Scratch;
            public float PointSize;
            public bool Compact, Sampled;
            public readonly List<MarketTick> Pending = new List<MarketTick>();
            public MarketTick[] Stored = Array.Empty<MarketTick>();
            public readonly List<int> Selection = new List<int>();
            public int[] AppliedSelection = Array.Empty<int>();
            public int Frame;
            public int[] Triangles = Array.Empty<int>(), TriangleOffsets = Array.Empty<int>();
        }
    }
}
