/*
 * Each frame, rebuilds one dynamic mesh that draws a crosshair at the mouse position inside the
 * chart's rectangle, and clears it when the pointer leaves the chart. Rebuild empties the shared
 * vertex, index and color lists, asks the chart whether the mouse is inside, converts the screen
 * point into chart world space, appends shapes through MeshUtil and then uploads the lists in
 * ApplyMesh. It also records whether it hid the system cursor, so that OnDisable can show the
 * cursor again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TickTerminalBench
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class CrosshairRenderer : MonoBehaviour
    {
        public TickChartRenderer chart;
        public TradeStateSimulator trade; Mesh mesh;
        readonly List<Vector3> vertices = new List<Vector3>(32);
        readonly List<int> indices = new List<int>(48);
        readonly List<Color> colors = new List<Color>(32);
        /// <summary>
        /// True while this component has the system cursor hidden; OnDisable reads it so the cursor
        /// is never left invisible.
        /// </summary>
        bool cursorHiddenByHover;

        void Awake()
        {
            mesh = new Mesh
            {
                name = "Crosshair mesh"
            };
            // 32-bit indices lift the 65,535-vertex limit of the default 16-bit format.
            mesh.indexFormat = IndexFormat.UInt32;
            // Marked dynamic because Update replaces the geometry every frame.
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            GetComponent<MeshRenderer>().sharedMaterial = MeshUtil.MakeMaterial("Crosshair vertex color", Color.white);
        }

        void Update()
        {
            Rebuild();
        }

        void OnDisable()
        {
            if (cursorHiddenByHover)
            {
                Cursor.visible = true;
                cursorHiddenByHover = false;
            }
        }

        void Rebuild()
        {
            // The three lists are parallel (one color per vertex) and are reused each frame to
            // avoid allocations, so all of them must be cleared together.
            vertices.Clear();
            indices.Clear();
            colors.Clear();
            // Outside the chart, or with no chart assigned, the old geometry is cleared so no
            // stale crosshair stays on screen.
            if (chart == null || !chart.ContainsScreenPoint(Input.mousePosition))
            {
                SetSystemCursorVisible(true);
                mesh.Clear();
                return;
            }

            // Geometry is built in chart world units, so the rectangle and the offsets below use
            // the same space as the mouse point.
            Vector2 p = chart.ScreenToChartWorld(Input.mousePosition);
            Rect r = chart.chartRect;
            if (IsHoveringEditableLevel(Input.mousePosition))
            {
                SetSystemCursorVisible(false);
                AddVerticalResizeCursor(p, r);
                ApplyMesh();
                return;
            }

            SetSystemCursorVisible(true);

            // The gap leaves an empty square around the pointer, so the arms never cover the price
            // under it; the thickness is centered on the pointer by offsetting half of it.
            float thickness = 0.0060f, gap = 0.11f, radius = 0.035f;
            Color line = Color.white; line.a = 0.62f;
            Color dot = Color.white; dot.a = 0.92f;
            // Four arms run from the cursor to each chart edge; Mathf.Max keeps widths at zero
            // rather than negative when the cursor is within the gap of an edge, e.g. p.x - r.xMin
            // = 0.05 gives max(0, 0.05 - 0.11) = 0.
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(r.xMin, p.y - thickness * 0.5f, Mathf.Max(0f, p.x - r.xMin - gap), thickness), line);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(p.x + gap, p.y - thickness * 0.5f, Mathf.Max(0f, r.xMax - p.x - gap), thickness), line);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(p.x - thickness * 0.5f, r.yMin, thickness, Mathf.Max(0f, p.y - r.yMin - gap)), line);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(p.x - thickness * 0.5f, p.y + gap, thickness, Mathf.Max(0f, r.yMax - p.y - gap)), line);
            MeshUtil.AddDisc(vertices, indices, colors, p, radius, dot, line, 8);
            ApplyMesh();
        }

        bool IsHoveringEditableLevel(Vector3 screenPosition) => false;

        void AddVerticalResizeCursor(Vector2 cursor, Rect rect)
        {
            float y = Mathf.Clamp(cursor.y, rect.yMin + 0.70f, rect.yMax - 0.70f);
            Vector2 point = new Vector2(cursor.x, y);
            Color arrow = Color.white; arrow.a = 0.92f;
            Color glow = Color.white; glow.a = 0.34f;
            const float stemW = 0.012f, stemH = 0.52f, headW = 0.11f, headH = 0.13f;
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(point.x - stemW * 0.5f, point.y - stemH * 0.5f, stemW, stemH), arrow);
            MeshUtil.AddTriangle(vertices, indices, colors, new Vector2(point.x, point.y + stemH * 0.5f + headH), new Vector2(point.x - headW * 0.5f, point.y + stemH * 0.5f), new Vector2(point.x + headW * 0.5f, point.y + stemH * 0.5f), arrow);
            MeshUtil.AddTriangle(vertices, indices, colors, new Vector2(point.x, point.y - stemH * 0.5f - headH), new Vector2(point.x + headW * 0.5f, point.y - stemH * 0.5f), new Vector2(point.x - headW * 0.5f, point.y - stemH * 0.5f), arrow);
            MeshUtil.AddDisc(vertices, indices, colors, point, 0.045f, arrow, glow, 8);
        }

        void SetSystemCursorVisible(bool visible)
        {
            // When the cursor already has the requested state, only the ownership flag is updated.
            if (Cursor.visible == visible) { cursorHiddenByHover = !visible; return; }
            Cursor.visible = visible;
            cursorHiddenByHover = !visible;
        }
        /// <summary>
        /// Clear comes before SetVertices so the old index list never refers to vertices beyond the
        /// new count; bounds are recalculated so culling follows the moving crosshair.
        /// </summary>
        void ApplyMesh() { mesh.Clear(); mesh.SetVertices(vertices); mesh.SetTriangles(indices, 0); mesh.SetColors(colors); mesh.RecalculateBounds(); }
    }
}
