/*
 * Appends flat chart geometry at z=0 into vertex, index and color lists that the caller owns. Each
 * helper uses the current vertex count as its base index, so many shapes can share one mesh, and
 * each adds exactly one color per vertex to keep the lists in step. Discs are triangle fans around
 * a center vertex. AddSphereTick stacks a halo, a body and an offset highlight disc to suggest a
 * shaded ball. Unit-circle directions are cached per segment count unless LegacyDiscTrigonometry
 * is set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    public static class MeshUtil
    {
        /// <summary>Computes disc directions per call instead of using cached unit circles.</summary>
        public static bool LegacyDiscTrigonometry { get; set; }
        /// <summary>
        /// One cache is shared by all callers and keyed by segment count; entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<int, Vector2[]> unitCircles = new Dictionary<int, Vector2[]>();

        private static Vector2[] UnitCircle(int segments)
        {
            if (unitCircles.TryGetValue(segments, out var circle)) return circle;
            // Holds segments+1 points whose last point repeats the first angle, so the fan closes
            // without wrapping indices. With 4 segments the angles are 0, 90, 180, 270 and 360
            // degrees.
            circle = new Vector2[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                circle[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            unitCircles.Add(segments, circle);
            return circle;
        }

        public static Material MakeMaterial(string name, Color color)
        {
            // Each call creates a new material, which the caller owns.
            Material mat = new Material(Shader.Find("Sprites/Default"));
            mat.name = name;
            mat.color = color;
            return mat;
        }

        public static void AddQuad(List<Vector3> vertices, List<int> indices, List<Color> colors, Rect rect, Color color)
        {
            int start = vertices.Count;
            vertices.Add(new Vector3(rect.xMin, rect.yMin, 0));
            vertices.Add(new Vector3(rect.xMax, rect.yMin, 0));
            vertices.Add(new Vector3(rect.xMax, rect.yMax, 0));
            vertices.Add(new Vector3(rect.xMin, rect.yMax, 0));
            // Two triangles, (0,1,2) and (0,2,3), run bottom-left, bottom-right, top-right, then
            // top-left, giving the same winding for both halves.
            indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
            colors.Add(color); colors.Add(color); colors.Add(color); colors.Add(color);
        }

        public static void AddTriangle(List<Vector3> vertices, List<int> indices, List<Color> colors, Vector2 a, Vector2 b, Vector2 c, Color color)
        {
            int start = vertices.Count;
            vertices.Add(new Vector3(a.x, a.y, 0)); vertices.Add(new Vector3(b.x, b.y, 0)); vertices.Add(new Vector3(c.x, c.y, 0));
            indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            colors.Add(color); colors.Add(color); colors.Add(color);
        }

        public static void AddDisc(List<Vector3> vertices, List<int> indices, List<Color> colors, Vector2 center, float radius, Color centerColor, Color edgeColor, int segments = 10)
        {
            // A null circle selects the per-call trigonometry path inside the loop.
            Vector2[] circle = LegacyDiscTrigonometry ? null : UnitCircle(segments);
            int start = vertices.Count;
            vertices.Add(new Vector3(center.x, center.y, 0));
            colors.Add(centerColor);
            for (int i = 0; i <= segments; i++)
            {
                Vector2 direction;
                if (circle != null) direction = circle[i];
                else { float a = (float)i / segments * Mathf.PI * 2f; direction = new Vector2(Mathf.Cos(a), Mathf.Sin(a)); }
                vertices.Add(new Vector3(center.x + direction.x * radius, center.y + direction.y * radius, 0));
                colors.Add(edgeColor);
            }
            // Fan triangles run from the center to each adjacent pair of rim points. With 10
            // segments the disc adds 12 vertices (start to start+11) and 10 triangles.
            for (int i = 1; i <= segments; i++) { indices.Add(start); indices.Add(start + i); indices.Add(start + i + 1); }
        }

        public static void AddSphereTick(List<Vector3> vertices, List<int> indices, List<Color> colors, Vector2 center, float radius, Color baseColor, float glow)
        {
            // The halo is drawn first so the body covers its middle. Its alpha is scaled by
            // 0.12×glow and fades to 0 at 1.95×radius.
            Color halo = baseColor; halo.a *= 0.12f * glow;
            Color haloEdge = baseColor; haloEdge.a = 0;
            AddDisc(vertices, indices, colors, center, radius * 1.95f, halo, haloEdge, 12);

            Color body = Color.Lerp(baseColor, Color.white, 0.08f); body.a *= 0.92f;
            Color bodyEdge = baseColor; bodyEdge.a *= 0.34f;
            AddDisc(vertices, indices, colors, center, radius, body, bodyEdge, 12);

            Color highlight = Color.Lerp(baseColor, Color.white, 0.34f); highlight.a *= 0.95f;
            Color highlightEdge = Color.Lerp(baseColor, Color.white, 0.12f); highlightEdge.a *= 0.5f;
            // The highlight is a smaller, lighter disc shifted up and to the left, drawn last so
            // it sits on top.
            AddDisc(vertices, indices, colors, center + new Vector2(-radius * 0.24f, radius * 0.28f), radius * 0.42f, highlight, highlightEdge, 8);
        }
    }
}
