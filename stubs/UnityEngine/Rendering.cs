// Stand-in for the Unity engine (UnityEngine): rendering types with no renderer. Meshes, materials
// and textures hold their data; cameras do real orthographic screen/world mapping but Render draws
// nothing; a captured or read-back texture is blank, and EncodeToPNG writes a valid PNG of it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => PlayerLoop.components.OfType<Camera>().FirstOrDefault(c => !c.destroyed && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        /// <summary>
        /// Draws nothing and leaves targetTexture untouched, unlike Unity, which renders the
        /// camera's view.
        /// </summary>
        public void Render() { }

        /// <summary>Orthographic mapping: the view is 2 x orthographicSize high around the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            // The orthographic mapping is used even when orthographic is false, and the camera's
            // rotation is ignored, unlike Unity, which projects perspective cameras and follows
            // the rotation.
            float h = orthographicSize * 2f, w = h * pixelWidth / Math.Max(1, pixelHeight); var c = transform.position;
            return new Vector3(c.x + (position.x / pixelWidth - 0.5f) * w, c.y + (position.y / pixelHeight - 0.5f) * h, c.z + position.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            float h = orthographicSize * 2f, w = h * pixelWidth / Math.Max(1, pixelHeight); var c = transform.position;
            return new Vector3(((position.x - c.x) / w + 0.5f) * pixelWidth, ((position.y - c.y) / h + 0.5f) * pixelHeight, position.z - c.z);
        }
    }

    public sealed class Mesh : Object
    {
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly Dictionary<int, List<Vector3>> uvs = new Dictionary<int, List<Vector3>>();
        readonly Dictionary<int, List<int>> indices = new Dictionary<int, List<int>>();
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Count;
        public void MarkDynamic() { }
        public void Clear() { vertices.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); }
        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices.ToArray(), 0, inVertices.Count);
        public void SetVertices(Vector3[] inVertices, int start, int length) { vertices.Clear(); vertices.AddRange(inVertices.Skip(start).Take(length)); }
        public void SetColors(List<Color> inColors) => SetColors(inColors.ToArray(), 0, inColors.Count);
        public void SetColors(Color[] inColors, int start, int length) { colors.Clear(); colors.AddRange(inColors.Skip(start).Take(length)); }
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray(), 0, uvs.Count);
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => this.uvs[channel] = uvs.Skip(start).Take(length).Select(v => (Vector3)v).ToList();
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs.ToArray(), 0, uvs.Count);
        public void SetUVs(int channel, Vector3[] uvs, int start, int length) => this.uvs[channel] = uvs.Skip(start).Take(length).ToList();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), 0, triangles.Count, submesh);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), 0, triangles.Count, submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            indices[submesh] = triangles.Skip(trianglesStart).Take(trianglesLength).Select(i => i + baseVertex).ToList();
            if (calculateBounds) RecalculateBounds();
        }
        /// <summary>
        /// The topology is ignored and the indices are stored as triangles, unlike Unity, which
        /// keeps the given topology for the submesh.
        /// </summary>
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(indices.ToArray(), 0, indices.Count, submesh, calculateBounds, baseVertex);
        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = default; return; }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        public bool enabled { get; set; } = true;
        /// <summary>
        /// True whenever the renderer is enabled on an active object, unlike Unity, where it means
        /// some camera currently sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, unlike Unity, which returns null for a shader it cannot
        /// find; isSupported is fixed at true here.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public bool isSupported => true;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Vector4> values = new Dictionary<string, Vector4>();
        public Material(Shader shader) { this.shader = shader; }
        internal Shader shader;
        public Color color { get; set; } = Color.white;
        public void SetFloat(string name, float value) => values[name] = new Vector4(value, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => values[name] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public bool Create() => true;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        readonly TextureFormat format;
        static Texture2D white;
        public static Texture2D whiteTexture => white ?? (white = Filled(4, 4, Color.white, "UnityWhite"));
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); format = textureFormat; }
        void Resize(int w, int h) { width = w; height = h; pixels = new Color32[Math.Max(0, w * h)]; }
        static Texture2D Filled(int w, int h, Color c, string name) { var t = new Texture2D(w, h) { name = name }; for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c; return t; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>Nothing is rendered, so what is read back is blank (transparent black).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.clear);
        }

        /// <summary>A PNG of the pixels, rows from the top, stored (deflate) in one IDAT chunk.</summary>
        public byte[] EncodeToPNG()
        {
            bool alpha = format != TextureFormat.RGB24; int channels = alpha ? 4 : 3;
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) { var p = pixels[y * width + x]; raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b); if (alpha) raw.WriteByte(p.a); }
            }
            byte[] data = raw.ToArray(); var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x01);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0; foreach (byte v in data) { a = (a + v) % 65521; b = (b + a) % 65521; }
            WriteUInt(z, b << 16 | a);
            var png = new MemoryStream(); png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream(); WriteUInt(header, (uint)width); WriteUInt(header, (uint)height); header.Write(new byte[] { 8, (byte)(alpha ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray()); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>Reads the size from a PNG header; the image itself stays a blank placeholder.</summary>
        internal bool LoadFromImage(byte[] data)
        {
            // Only the PNG signature is checked, so JPG data gives false, unlike Unity's
            // LoadImage, which also decodes JPG.
            if (data == null || data.Length < 24 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            Resize(data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23]);
            return true;
        }

        static void WriteUInt(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            WriteUInt(s, (uint)data.Length); s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte v in body) { crc ^= v; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1; }
            WriteUInt(s, ~crc);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadFromImage(data);
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws nothing, unlike Unity, which draws the texture to the screen.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat) { }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        /// <summary>
        /// The file is written at once, unlike Unity, which writes it after the current frame has
        /// rendered.
        /// </summary>
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(Path.IsPathRooted(filename) ? filename : Path.Combine(Environment.CurrentDirectory, filename), CaptureScreenshotAsTexture().EncodeToPNG());
    }
}
