/*
 * Holds the chart's trade-marker logic: a persisted depth-display toggle, marker radius rules,
 * mesh building for tick markers, lookup of local trade-history corrections, and order-kind label
 * codes. Prepare splits requests across worker threads only when the load is big enough, and each
 * Build fills its own Result. Build writes every vertex stream plus a per-tick table of index
 * offsets, and sampled requests use that table to copy out just the chosen ticks' triangles. The
 * corrections are read from disk once, on first use, and stay cached in a static array.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    // Shared display setting for dump-depth rendering.
    public static class DumpDepthSettings
    {
        private static bool? enabled;
        internal static bool? TestOverride;
        /// <summary>
        /// TestOverride wins whenever it is set. Otherwise the cached value is used, and on first
        /// read it comes from PlayerPrefs, where a missing key counts as enabled. The setter
        /// updates the cache and saves straight away, but it leaves TestOverride alone, so a set
        /// value stays hidden while an override is in place.
        /// </summary>
        public static bool Enabled { get { return TestOverride ?? enabled ?? (enabled = PlayerPrefs.GetInt("DynamicDumpDepthV1", 1) != 0) ?? false; } set { enabled = value; PlayerPrefs.SetInt("DynamicDumpDepthV1", value ? 1 : 0); PlayerPrefs.Save(); } }
    }
    internal static class TradeDotAppearance
    {
        public static float Radius(float pointSize) { return pointSize * 1.65f; }
        /// <summary>
        /// Volume mode scales from 0.9 to 1.65 times pointSize as volume goes from 0 to 6, so
        /// volume 3 gives 1.275. RelativeVolume uses 1.65 times the square root of volume over
        /// mean, clamped to 1.05–2.6, so four times the mean gives 3.3 and is cut to 2.6. Any other
        /// mode, or a mean of zero or less, falls back to the fixed 1.65.
        /// </summary>
        public static float Radius(float pointSize, float volume, TradeDotSizingMode mode, float mean) { return mode == TradeDotSizingMode.Volume ? pointSize * Mathf.Lerp(.9f, 1.65f, Mathf.Clamp01(volume / 6f)) : mode == TradeDotSizingMode.RelativeVolume && mean > 0f ? pointSize * Mathf.Clamp(1.65f * Mathf.Sqrt(Mathf.Max(0f, volume) / mean), 1.05f, 2.6f) : Radius(pointSize); }
    }
    internal static class TradeGeometryPreparation
    {
        internal sealed class Request { public string Context; public int Frame; public MarketTick[] Ticks; public float Size; public bool Rebuild, Sampled; public int[] Selection, Triangles, Offsets; public Result Scratch; }
        internal sealed class Result { public int WorkerThreadId; public string Context; public int Frame; public Vector3[] Vertices, Shapes; public Color[] Colors; public Vector2[] Anchors; public Vector3[] Animation; public int[] Triangles, Offsets, SelectedTriangles; public int VertexCount, TriangleCount, SelectedCount; public bool Matches(string context, int frame) { return Context == context && Frame == frame; } }
        internal static Result[] Prepare(Request[] requests, bool parallel, out bool usedWorkers)
        {
            // Rebuild requests count 4 per tick as a rough load estimate, and the others count
            // their selection length.
            int vertices = 0; foreach (var request in requests) vertices += request.Rebuild ? request.Ticks.Length * 4 : request.Selection.Length;
            // Workers are used only when there are at least two requests, an estimated 4096 or
            // more, and more than one core.
            usedWorkers = parallel && requests.Length > 1 && vertices >= 4096 && Environment.ProcessorCount > 1;
            var results = new Result[requests.Length];
            // Each iteration writes only its own slot of results.
            if (usedWorkers) Parallel.For(0, requests.Length, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount) }, i => results[i] = Build(requests[i]));
            else for (int i = 0; i < requests.Length; i++) results[i] = Build(requests[i]);
            return results;
        }
        internal static Result Build(Request r)
        {
            // A Scratch result keeps its buffers, which are reused and grown as needed.
            var result = r.Scratch ?? new Result();
            result.WorkerThreadId = Thread.CurrentThread.ManagedThreadId; result.Context = r.Context; result.Frame = r.Frame;
            // Without a rebuild, the caller's triangle and offset arrays stand in for freshly
            // built ones.
            if (!r.Rebuild) { result.Triangles = r.Triangles; result.Offsets = r.Offsets; }
            if (r.Rebuild)
            {
                // Counts 4 quads for each buy tick and 3 for each sell tick, matching the Quad
                // calls below.
                int verticesPerTick = 0; foreach (var t in r.Ticks) verticesPerTick += t.IsBuy ? 4 : 3; int ticks = r.Ticks.Length;
                // Each quad takes 4 vertices and 6 indices. For example, 2 buys and 1 sell make 11
                // quads, so 44 vertices and 66 indices.
                result.VertexCount = verticesPerTick * 4; result.TriangleCount = verticesPerTick * 6;
                Ensure(ref result.Vertices, verticesPerTick * 4); Ensure(ref result.Shapes, verticesPerTick * 4); Ensure(ref result.Colors, verticesPerTick * 4);
                Ensure(ref result.Anchors, verticesPerTick * 4); Ensure(ref result.Animation, verticesPerTick * 4); Ensure(ref result.Triangles, verticesPerTick * 6);
                // With ticks + 1 entries, tick i's indices run from Offsets[i] up to Offsets[i+1].
                Ensure(ref result.Offsets, ticks + 1);
                int vertex = 0, index = 0;
                for (int ti = 0; ti < r.Ticks.Length; ti++)
                {
                    var t = r.Ticks[ti]; result.Offsets[ti] = index;
                    // Alpha goes from 0.82 to 1 as the tick size goes from 0 to 5, and the core
                    // uses the same alpha as the fill.
                    float radius = TradeDotAppearance.Radius(r.Size); var fill = t.IsBuy ? TerminalTheme.BuyTick : TerminalTheme.SellTick; fill.a = Mathf.Lerp(.82f, 1f, Mathf.Clamp01(t.Size / 5f)); var stroke = t.IsBuy ? TerminalTheme.BuyTickCore : TerminalTheme.SellTickCore; stroke.a = fill.a;
                    // Quads are written outermost first: glow (buy ticks only), dark backing,
                    // fill, then core.
                    if (t.IsBuy) Quad(result, t, radius * 1.72f, TerminalTheme.BuyTickGlow, 12, 1, ref vertex, ref index);
                    Quad(result, t, radius * 1.22f, TerminalTheme.Rgb(6, 8, 9, .72f), 10, 0, ref vertex, ref index);
                    Quad(result, t, radius, fill, 10, 1, ref vertex, ref index); Quad(result, t, radius * .46f, stroke, 8, 1, ref vertex, ref index);
                }
                result.Offsets[r.Ticks.Length] = index;
            }
            if (r.Sampled)
            {
                // Every value in Selection must be a valid tick index into Offsets.
                int selected = 0; foreach (int tick in r.Selection) selected += result.Offsets[tick + 1] - result.Offsets[tick];
                // Drops the alias to Triangles so the copy below never writes into its own source.
                if (result.SelectedTriangles == result.Triangles) result.SelectedTriangles = null;
                Ensure(ref result.SelectedTriangles, selected); result.SelectedCount = selected;
                // Ranges are copied in selection order, so a tick listed twice is copied twice.
                int output = 0; foreach (int tick in r.Selection) { int count = result.Offsets[tick + 1] - result.Offsets[tick]; Array.Copy(result.Triangles, result.Offsets[tick], result.SelectedTriangles, output, count); output += count; }
            }
            else { result.SelectedTriangles = result.Triangles; result.SelectedCount = result.TriangleCount; }
            return result;
        }
        /// <summary>
        /// Grows to at least double the old size and never shrinks. The old contents are not copied
        /// over.
        /// </summary>
        private static void Ensure<T>(ref T[] buffer, int count) { if (buffer == null || buffer.Length < count) buffer = new T[Math.Max(count, buffer == null ? 0 : buffer.Length * 2)]; }
        private static void Quad(Result r, MarketTick t, float radius, Color color, int sides, float fade, ref int vertex, ref int index)
        {
            int start = vertex;
            for (int i = 0; i < 4; i++)
            {
                // Corners run (-1,-1), (1,-1), (1,1), (-1,1) around the quad.
                float x = i == 0 || i == 3 ? -1 : 1, y = i < 2 ? -1 : 1;
                r.Vertices[vertex] = new Vector3(x * radius, y * radius, 0);
                // The z value holds the side count beside the unit corner.
                r.Shapes[vertex] = new Vector3(x, y, sides);
                r.Colors[vertex] = color; r.Anchors[vertex] = new Vector2(t.VisualIndex, t.Price);
                r.Animation[vertex] = new Vector3(t.Time, fade, t.Size); ++vertex;
            }
            // Two triangles, 0-1-2 and 0-2-3, cover the quad.
            r.Triangles[index++] = start; r.Triangles[index++] = start + 1; r.Triangles[index++] = start + 2; r.Triangles[index++] = start; r.Triangles[index++] = start + 2; r.Triangles[index++] = start + 3;
        }
    }
    internal static class TradeHistoryCorrection
    {
        [Serializable] internal sealed class Row { public string Symbol, OpenedUtc, ClosedUtc; public bool IsReal; public float MarginUsd, NotionalUsd, PnlUsd, PnlPercent, FeeUsd; }
        [Serializable] private sealed class FileRows { public Row[] Rows; }
        private static Row[] rows;
        internal static bool Matches(Row r, string symbol, bool real, DateTime opened, DateTime closed)
        {
            // A row needs a positive NotionalUsd and timestamps that parse. Times are compared in
            // UTC, so the same instant matches even with a different offset or kind.
            DateTime a, b; return r != null && r.Symbol == symbol && r.IsReal == real && r.NotionalUsd > 0 && DateTime.TryParse(r.OpenedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out a) && DateTime.TryParse(r.ClosedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out b) && a.ToUniversalTime() == opened.ToUniversalTime() && b.ToUniversalTime() == closed.ToUniversalTime();
        }
        internal static void Apply(string symbol, bool real, DateTime opened, DateTime closed, ref float margin, ref float notional, ref float pnl, ref float percent, ref float fee)
        {
            // rows is set to empty before loading, so a missing file or a failed parse is never
            // retried. The persistent-data subfolder is checked first, then the folder above
            // dataPath.
            if (rows == null) { rows = Array.Empty<Row>(); try { var path = System.IO.Path.Combine(Application.persistentDataPath, "TickTerminalBench", "trade-history-corrections.json"); if (!System.IO.File.Exists(path)) path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "trade-history-corrections.json"); rows = System.IO.File.Exists(path) ? JsonUtility.FromJson<FileRows>(System.IO.File.ReadAllText(path))?.Rows ?? rows : rows; } catch (Exception e) { Debug.LogWarning("Trade history correction unavailable: " + e.GetType().Name); } }
            // The first matching row wins.
            Row match = null; foreach (var row in rows) if (Matches(row, symbol, real, opened, closed)) { match = row; break; }
            // All five values are replaced together. With no match, the caller's values are left
            // unchanged.
            if (match == null) return; margin = match.MarginUsd; notional = match.NotionalUsd; pnl = match.PnlUsd; percent = match.PnlPercent; fee = match.FeeUsd;
        }
    }
    // Explicit route and exit vocabulary.
    public static class TradeOrderKinds
    {
        /// <summary>
        /// Long and short forms both map to the short code. Anything else, including null, becomes
        /// "-".
        /// </summary>
        public static string Normalize(string value) { switch (value) { case "Market": case "M": return "M"; case "Limit": case "L": return "L"; case "L+M": return "L+M"; default: return "-"; } }
        /// <summary>
        /// A null current takes the normalized next value. An unknown kind on either side gives
        /// "-", and two different kinds give "L+M", so Merge("Market", "Limit") and Merge("L+M",
        /// "M") both return "L+M".
        /// </summary>
        public static string Merge(string current, string next) { var n = Normalize(next); if (current == null) return n; current = Normalize(current); if (n == "-" || current == "-") return "-"; return current == n ? n : "L+M"; }
        /// <summary>
        /// Any reason other than the three listed, including null, counts as a market exit.
        /// </summary>
        public static string PaperExit(string reason) { return reason == "TP" || reason == "LIMIT" || reason == "LIMIT_HALF" ? "L" : "M"; }
        /// <summary>
        /// For example, Pair("Limit", null) gives "L/-".
        /// </summary>
        public static string Pair(string entry, string exit) { return Normalize(entry) + "/" + Normalize(exit); }
    }
}
