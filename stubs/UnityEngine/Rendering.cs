// Stands in for Unity's drawing side (meshes, renderers, materials, textures, lights, particles, text meshes, curves): holders that keep what is set and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    // ------------------------------------------------------------------ meshes

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Color[] cols = new Color[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];

        public Mesh() { name = ""; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        public int subMeshCount => 1;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
        /// <summary>
        /// Any array length is kept here for normals, colors and uv, even one that doesn't match
        /// the vertex count, unlike Unity, which logs an error and rejects a non-empty array of the
        /// wrong size.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = Copy(value); }
        /// <summary>Setting triangles checks the indices and recomputes the bounds, as Unity does.</summary>
        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                var t = Copy(value);
                if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                foreach (int i in t)
                    if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                tris = t;
                RecalculateBounds();
            }
        }
        /// <summary>
        /// The submesh index is ignored and the one triangle list comes back for any value, unlike
        /// Unity, which returns that submesh's triangles and logs an error for an index out of
        /// range.
        /// </summary>
        public int[] GetTriangles(int submesh) => triangles;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        /// <summary>
        /// Only channel 0 is stored and any other channel is silently dropped, unlike Unity, which
        /// keeps the extra UV channels as uv2 and beyond.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> inUvs) { if (channel == 0) uv = inUvs.ToArray(); }
        public void SetTriangles(int[] inTriangles, int submesh) => triangles = inTriangles;
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; cols = new Color[0]; uvs = new Vector2[0]; tris = new int[0]; bounds = default; }

        /// <summary>Each vertex gets the normalised, area-weighted sum of the normals of the triangles using it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts)
            {
                min = new Vector3(MathF.Min(min.x, v.x), MathF.Min(min.y, v.y), MathF.Min(min.z, v.z));
                max = new Vector3(MathF.Max(max.x, v.x), MathF.Max(max.y, v.y), MathF.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh object itself, unlike Unity, which gives this filter
        /// its own copy of the shared mesh on first read, so edits here also change every other
        /// user of that mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    // ------------------------------------------------------------------ renderers

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool owned;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool isVisible => false;   // nothing is drawn
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { shared = new[] { value }; owned = false; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value == null ? new Material[0] : (Material[])value.Clone(); owned = false; } }

        /// <summary>As in Unity, the first read gives this renderer its own copies of its materials.</summary>
        public Material material
        {
            get { Own(); return sharedMaterial; }
            set { shared = new[] { value }; owned = true; }
        }
        public Material[] materials
        {
            get { Own(); return (Material[])shared.Clone(); }
            set { shared = value == null ? new Material[0] : (Material[])value.Clone(); owned = true; }
        }
        void Own()
        {
            if (owned) return;
            for (int i = 0; i < shared.Length; i++)
                if (shared[i] != null) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            owned = true;
        }

        /// <summary>The world box of the object's mesh (or a point at its position).</summary>
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var t = transform;
                if (mf == null || mf.sharedMesh == null) return new Bounds(t.position, Vector3.zero);
                var b = mf.sharedMesh.bounds;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int i = 0; i < 8; i++)
                {
                    var p = t.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1)));
                    min = new Vector3(MathF.Min(min.x, p.x), MathF.Min(min.y, p.y), MathF.Min(min.z, p.z));
                    max = new Vector3(MathF.Max(max.x, p.x), MathF.Max(max.y, p.y), MathF.Max(max.z, p.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; positions.CopyTo(points, 0); }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        /// <summary>
        /// Clear does nothing here, since no trail points are kept, unlike Unity, which removes all
        /// points of the trail.
        /// </summary>
        public void Clear() { }
    }

    // ------------------------------------------------------------------ materials, shaders, textures, fonts

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        Shader(string name) { this.name = name; }
        /// <summary>There are no shader assets here, so any name gives the shader of that name (one object per name).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Every non-null name creates and caches a shader on first request, unlike Unity,
            // which gives null when no shader of that name is loaded.
            if (!known.TryGetValue(name, out var s) || s == null) known[name] = s = new Shader(name);
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader; name = "";
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        // URP shaders name their main colour and texture _BaseColor/_BaseMap; the others _Color/_MainTex.
        bool Urp => shader != null && shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal);
        public Color color { get => colors.TryGetValue(Urp ? "_BaseColor" : "_Color", out var c) ? c : Color.white; set => SetColor(Urp ? "_BaseColor" : "_Color", value); }
        public Texture mainTexture { get => GetTexture(Urp ? "_BaseMap" : "_MainTex"); set => SetTexture(Urp ? "_BaseMap" : "_MainTex", value); }

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetInt(string name, int value) => floats[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        /// <summary>
        /// Only names that were set on this material through SetColor, SetFloat, SetInt or
        /// SetTexture (or their color and mainTexture wrappers) count, unlike Unity, which answers
        /// from the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] px;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat; name = "";
        }
        public TextureFormat format { get; }

        /// <summary>A 4x4 white texture, as Unity's.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    var c = new Color[16]; Array.Fill(c, Color.white); white.SetPixels(c);
                }
                return white;
            }
        }

        Color[] Px => px ??= new Color[w * h];   // pixels start clear, made on first use
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) Px[y * w + x] = color; }
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge, whatever wrapMode says,
        /// unlike Unity, which repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => Px[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != w * h) throw new ArgumentException("Texture2D.SetPixels: array size does not match texture size");
            px = (Color[])colors.Clone();
        }
        public Color[] GetPixels() => (Color[])Px.Clone();
        /// <summary>
        /// Nothing happens here, and both arguments are ignored; in Unity, makeNoLongerReadable set
        /// to true makes later GetPixels calls fail, while here the pixels stay readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>An 8-bit RGBA PNG of the pixels (rows from the top).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + w * 4];
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int x = 0; x < w; x++)
                    {
                        var c = Px[y * w + x];
                        row[1 + x * 4] = B(c.r); row[2 + x * 4] = B(c.g); row[3 + x * 4] = B(c.b); row[4 + x * 4] = B(c.a);
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>No JPEG encoder is rebuilt here: an empty array (the game then writes an empty file).</summary>
        public byte[] EncodeToJPG(int quality = 75) => new byte[0];

        static byte B(float f) => (byte)Math.Clamp((int)MathF.Round(f * 255f), 0, 255);
        static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8]; BE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head); s.Write(data);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4]; BE(tail, 0, ~crc); s.Write(tail);
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { w = width; h = height; this.depth = depth; name = ""; }
        public int depth { get; set; }
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Font : Object
    {
        Material mat;
        public Font() { name = ""; }
        public Font(string name) { this.name = name; }
        public static event Action<Font> textureRebuilt;
        /// <summary>The font's own material, holding its glyph texture.</summary>
        public Material material
        {
            get => mat ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", mainTexture = new Texture2D(16, 16) { name = "Font Texture" } };
            set => mat = value;
        }
        public int fontSize { get; set; } = 16;
        internal static void RaiseTextureRebuilt(Font f) => textureRebuilt?.Invoke(f);
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public float tabSize { get; set; } = 4f;
        public float offsetZ { get; set; }
        public bool richText { get; set; } = true;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public Color color { get; set; } = Color.white;
    }

    // ------------------------------------------------------------------ curves and gradients

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys
        {
            get => (Keyframe[])k.Clone();
            set { k = value == null ? new Keyframe[0] : (Keyframe[])value.Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => k.Length;
        public Keyframe this[int index] => k[index];
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            // A key at a time some key already has is added here as a second key, and the index of
            // the first key at that time is returned, unlike Unity, which adds nothing and returns
            // -1.
            var l = new List<Keyframe>(k) { key };
            keys = l.ToArray();
            return Array.FindIndex(k, x => x.time == key.time);
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, s), new Keyframe(timeEnd, valueEnd, s, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        /// <summary>Cubic Hermite between the keys around time, clamped outside them.</summary>
        public float Evaluate(float time)
        {
            if (k.Length == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 0;
            while (k[i + 1].time < time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * a.outTangent * dt + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])ck.Clone(); set { ck = (GradientColorKey[])value.Clone(); Array.Sort(ck, (a, b) => a.time.CompareTo(b.time)); } }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])ak.Clone(); set { ak = (GradientAlphaKey[])value.Clone(); Array.Sort(ak, (a, b) => a.time.CompareTo(b.time)); } }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (ck.Length > 0)
            {
                int i = Seg(Array.ConvertAll(ck, x => x.time), time, out float s);
                c = s <= 0f ? ck[i].color : ck[i].color + (ck[i + 1].color - ck[i].color) * s;
            }
            if (ak.Length > 0)
            {
                int i = Seg(Array.ConvertAll(ak, x => x.time), time, out float s);
                a = s <= 0f ? ak[i].alpha : ak[i].alpha + (ak[i + 1].alpha - ak[i].alpha) * s;
            }
            c.a = a;
            return c;
        }

        // The key at or before time and how far (0..1) towards the next; Fixed mode takes the next key's value.
        int Seg(float[] t, float time, out float s)
        {
            s = 0f;
            if (time <= t[0]) return 0;
            for (int i = 0; i + 1 < t.Length; i++)
                if (time <= t[i + 1])
                {
                    if (mode == GradientMode.Fixed) return time > t[i] ? i + 1 : i;
                    s = t[i + 1] > t[i] ? (time - t[i]) / (t[i + 1] - t[i]) : 1f;
                    return i;
                }
            return t.Length - 1;
        }
    }

    // ------------------------------------------------------------------ particles

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // main
        internal float duration = 5f, gravityModifier, startDelay;
        internal bool loop = true, prewarm, playOnAwake = true;
        internal int maxParticles = 1000;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f;
        internal MinMaxGradient startColor = Color.white;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemStopAction stopAction;
        // modules
        internal bool emissionOn = true, shapeOn = true, noiseOn, colorOn, sizeOn;
        internal MinMaxCurve rateOverTime = 10f, noiseStrength = 1f, sizeCurve = 1f;
        internal float noiseFrequency = 0.5f, shapeRadius = 1f, shapeAngle = 25f;
        internal Burst[] bursts = new Burst[0];
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
        internal MinMaxGradient colorOverLife = Color.white;

        bool playing, paused, everPlayed;
        float startedAt, stoppedAt = float.NegativeInfinity;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>No particles are simulated: emission runs for its duration (for ever when looping), particles "live" up to their longest lifetime after.</summary>
        public bool isEmitting => playing && (loop || Time.time < startedAt + duration);
        public bool isPlaying => isEmitting || (!paused && everPlayed && Time.time < EmissionEnd + startLifetime.Max);
        public bool isPaused => paused;
        public bool isStopped => !isPlaying && !paused;
        public int particleCount => 0;
        float EmissionEnd => playing ? startedAt + duration : stoppedAt;

        /// <summary>
        /// withChildren is ignored here and in Stop, Pause and Clear, unlike Unity, which by
        /// default also plays, stops, pauses or clears the particle systems on child objects.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            paused = false;
            if (playing) return;
            playing = everPlayed = true;
            startedAt = Time.time;
            if (!loop && stopAction == ParticleSystemStopAction.Destroy) Object.Destroy(gameObject, duration + startLifetime.Max);
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (!playing && !paused) return;
            bool wasPlaying = playing;
            playing = paused = false;
            stoppedAt = stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear ? float.NegativeInfinity : Time.time;
            if (wasPlaying && everPlayed && stopAction == ParticleSystemStopAction.Destroy)
                Object.Destroy(gameObject, stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear ? 0f : startLifetime.Max);
        }

        public void Pause(bool withChildren = true) { if (playing) { playing = false; paused = true; } }
        public void Clear(bool withChildren = true) { }
        /// <summary>
        /// Clear and Emit do nothing and particleCount stays 0, since no particles exist here,
        /// unlike Unity, where Emit spawns that many particles at once and Clear removes the live
        /// ones.
        /// </summary>
        public void Emit(int count) { }

        internal override void EngineEnable() { if (playOnAwake && !everPlayed) Play(); }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem ps) { p = ps; }
            public float duration { get => p.duration; set => p.duration = value; }
            public bool loop { get => p.loop; set => p.loop = value; }
            public bool prewarm { get => p.prewarm; set => p.prewarm = value; }
            public bool playOnAwake { get => p.playOnAwake; set => p.playOnAwake = value; }
            public int maxParticles { get => p.maxParticles; set => p.maxParticles = value; }
            public float gravityModifierMultiplier { get => p.gravityModifier; set => p.gravityModifier = value; }
            /// <summary>
            /// Only the constant of the given curve is kept, so a curve or two-constant value set
            /// here reads back as a plain constant, unlike Unity, which keeps the whole
            /// MinMaxCurve; startDelay below works the same way.
            /// </summary>
            public MinMaxCurve gravityModifier { get => p.gravityModifier; set => p.gravityModifier = value.constant; }
            public MinMaxCurve startDelay { get => p.startDelay; set => p.startDelay = value.constant; }
            public MinMaxCurve startLifetime { get => p.startLifetime; set => p.startLifetime = value; }
            public MinMaxCurve startSpeed { get => p.startSpeed; set => p.startSpeed = value; }
            public MinMaxCurve startSize { get => p.startSize; set => p.startSize = value; }
            public MinMaxCurve startRotation { get => p.startRotation; set => p.startRotation = value; }
            public MinMaxGradient startColor { get => p.startColor; set => p.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.simulationSpace; set => p.simulationSpace = value; }
            public ParticleSystemStopAction stopAction { get => p.stopAction; set => p.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.emissionOn; set => p.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => p.rateOverTime; set => p.rateOverTime = value; }
            public int burstCount => p.bursts.Length;
            public void SetBursts(Burst[] bursts) => p.bursts = (Burst[])bursts.Clone();
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, p.bursts.Length); Array.Copy(p.bursts, bursts, n); return n; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.shapeOn; set => p.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => p.shapeType; set => p.shapeType = value; }
            public float radius { get => p.shapeRadius; set => p.shapeRadius = value; }
            public float angle { get => p.shapeAngle; set => p.shapeAngle = value; }
            public Vector3 position { get => p.shapePosition; set => p.shapePosition = value; }
            public Vector3 rotation { get => p.shapeRotation; set => p.shapeRotation = value; }
            public Vector3 scale { get => p.shapeScale; set => p.shapeScale = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem p;
            internal NoiseModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.noiseOn; set => p.noiseOn = value; }
            public MinMaxCurve strength { get => p.noiseStrength; set => p.noiseStrength = value; }
            public float frequency { get => p.noiseFrequency; set => p.noiseFrequency = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.colorOn; set => p.colorOn = value; }
            public MinMaxGradient color { get => p.colorOverLife; set => p.colorOverLife = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem ps) { p = ps; }
            public bool enabled { get => p.sizeOn; set => p.sizeOn = value; }
            public MinMaxCurve size { get => p.sizeCurve; set => p.sizeCurve = value; }
        }

        public struct Burst
        {
            public Burst(float time, short count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = constant = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            /// <summary>The value at a point of the lifetime (0..1); lerp picks between the two constants.</summary>
            public float Evaluate(float time, float lerpFactor = 1f) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerpFactor,
                ParticleSystemCurveMode.Curve => curve != null ? curve.Evaluate(time) * curveMultiplier : 0f,
                _ => constant,
            };
            internal float Max => mode == ParticleSystemCurveMode.TwoConstants ? MathF.Max(constantMin, constantMax) : mode == ParticleSystemCurveMode.Curve ? curveMultiplier : constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = color = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        Mesh[] meshes = new Mesh[0];
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get => meshes.Length > 0 ? meshes[0] : null; set => meshes = value == null ? new Mesh[0] : new[] { value }; }
        public int meshCount => meshes.Length;
        public void SetMeshes(Mesh[] meshes) => this.meshes = (Mesh[])meshes.Clone();
        public void SetMeshes(Mesh[] meshes, int size) => this.meshes = meshes[..size];
        public int GetMeshes(Mesh[] meshes) { int n = Math.Min(meshes.Length, this.meshes.Length); Array.Copy(this.meshes, meshes, n); return n; }
    }

    // ------------------------------------------------------------------ screen capture

    /// <summary>There is no renderer: a capture writes no picture; it logs the path.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename, int superSize = 1)
            => Debug.Log("ScreenCapture.CaptureScreenshot " + filename + " (no renderer here: no picture written)");

        /// <summary>The frame as a texture: nothing is drawn, so it is a blank (black) screen-sized texture.</summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1)
        {
            int s = Math.Max(1, superSize);
            var t = new Texture2D(Screen.width * s, Screen.height * s, TextureFormat.RGBA32, false);
            var px = new Color[t.width * t.height]; Array.Fill(px, Color.black); t.SetPixels(px);
            return t;
        }
    }
}
