using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Procedural low-poly meshes, all flat-shaded (each triangle has its own three vertices carrying
/// the face normal), and the part builder the models are made of.
/// Units: Cube and Octa span -0.5..0.5 on each axis, Gem and Ico are spheres of diameter 1 about
/// the origin; Cyl8 and Cone7 stand on the origin with radius 1 and height 1 (a part's Y scale is
/// its length, its XZ scale its radius); a Lathe keeps its profile's (radius, height) as given.
/// Bottles stand on the origin with the neck ending under the cork at 0.86.
/// </summary>
public static class LowPoly
{
    static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

    public static Mesh Gem => Cached("Gem", () => Lathe(new[] {
        new Vector2(0f, -0.5f), new Vector2(0.35f, -0.35f), new Vector2(0.5f, 0f), new Vector2(0.35f, 0.35f), new Vector2(0f, 0.5f) }, 8));
    public static Mesh Cyl8 => Cached("Cyl8", () => Lathe(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) }, 8));
    public static Mesh Cone7 => Cached("Cone7", () => Lathe(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f) }, 7));
    public static Mesh Cork => Cached("Cork", () => Lathe(new[] {
        new Vector2(0f, -0.06f), new Vector2(0.075f, -0.06f), new Vector2(0.095f, 0.1f), new Vector2(0f, 0.1f) }, 8));
    public static Mesh BottleGlass => Cached("BottleGlass", () => Lathe(new[] {
        new Vector2(0f, 0f), new Vector2(0.24f, 0f), new Vector2(0.33f, 0.12f), new Vector2(0.35f, 0.3f), new Vector2(0.28f, 0.5f),
        new Vector2(0.12f, 0.62f), new Vector2(0.1f, 0.68f), new Vector2(0.1f, 0.86f), new Vector2(0.13f, 0.9f), new Vector2(0f, 0.9f) }, 9));
    // The liquid sits just inside the glass and fills it to the shoulder.
    public static Mesh BottleLiquid => Cached("BottleLiquid", () => Lathe(new[] {
        new Vector2(0f, 0.02f), new Vector2(0.22f, 0.02f), new Vector2(0.31f, 0.13f), new Vector2(0.33f, 0.3f), new Vector2(0.27f, 0.46f),
        new Vector2(0f, 0.46f) }, 9));

    public static Mesh Cube => Cached("Cube", () =>
    {
        var tris = new List<Vector3>();
        // Each face is a quad of two triangles, turned to face along its normal.
        foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            Vector3 u = new Vector3(n.y, n.z, n.x) * 0.5f, v = Vector3.Cross(n, u), c = n * 0.5f;
            Tri(tris, c - u - v, c - u + v, c + u + v, n); Tri(tris, c - u - v, c + u + v, c + u - v, n);
        }
        return Build("Cube", tris);
    });

    public static Mesh Octa => Cached("Octa", () =>
    {
        var tris = new List<Vector3>();
        for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    Tri(tris, new Vector3(sx * 0.5f, 0, 0), new Vector3(0, sy * 0.5f, 0), new Vector3(0, 0, sz * 0.5f), new Vector3(sx, sy, sz));
        return Build("Octa", tris);
    });

    /// <summary>A once-subdivided icosahedron of diameter 1 whose corners are pushed in or out by up to
    /// <paramref name="jitter"/> of the radius, the same way for the same <paramref name="seed"/>: a
    /// little jitter makes an orb, a lot a rock.</summary>
    public static Mesh Ico(float jitter, int seed)
    {
        return Cached("Ico_" + jitter.ToString("0.###") + "_" + seed, () =>
        {
            float p = (1f + Mathf.Sqrt(5f)) / 2f;
            var pts = new List<Vector3> {
                new Vector3(-1, p, 0), new Vector3(1, p, 0), new Vector3(-1, -p, 0), new Vector3(1, -p, 0),
                new Vector3(0, -1, p), new Vector3(0, 1, p), new Vector3(0, -1, -p), new Vector3(0, 1, -p),
                new Vector3(p, 0, -1), new Vector3(p, 0, 1), new Vector3(-p, 0, -1), new Vector3(-p, 0, 1) };
            int[] faces = { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            // Each edge gets one midpoint, shared by both faces beside it, so the jittered shell stays closed.
            var mids = new Dictionary<long, int>();
            int Mid(int a, int b)
            {
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (!mids.TryGetValue(key, out int m)) { m = pts.Count; pts.Add((pts[a] + pts[b]) * 0.5f); mids[key] = m; }
                return m;
            }
            var sub = new List<int>();
            for (int i = 0; i < faces.Length; i += 3)
            {
                int a = faces[i], b = faces[i + 1], c = faces[i + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                sub.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            var rng = new System.Random(seed);
            for (int i = 0; i < pts.Count; i++)
                pts[i] = pts[i].normalized * 0.5f * (1f + jitter * (float)(rng.NextDouble() * 2.0 - 1.0));
            var tris = new List<Vector3>();
            for (int i = 0; i < sub.Count; i += 3)
                Tri(tris, pts[sub[i]], pts[sub[i + 1]], pts[sub[i + 2]], pts[sub[i]] + pts[sub[i + 1]] + pts[sub[i + 2]]);
            return Build("Ico", tris);
        });
    }

    /// <summary>A surface of revolution about Y: each profile point is (radius, height), running from
    /// the bottom up; <paramref name="sides"/> facets around. A span touching the axis makes one
    /// triangle per side, any other span two.</summary>
    public static Mesh Lathe(Vector2[] profile, int sides)
    {
        var tris = new List<Vector3>();
        for (int i = 0; i + 1 < profile.Length; i++)
        {
            Vector2 p0 = profile[i], p1 = profile[i + 1];
            if (p0.x <= 0f && p1.x <= 0f) continue;
            for (int k = 0; k < sides; k++)
            {
                float a0 = k * Mathf.PI * 2f / sides, a1 = (k + 1) * Mathf.PI * 2f / sides;
                Vector3 a = Ring(p0, a0), b = Ring(p1, a0), c = Ring(p1, a1), d = Ring(p0, a1);
                if (p0.x > 0f) Tri(tris, a, c, d, Vector3.zero);
                if (p1.x > 0f) Tri(tris, a, b, c, Vector3.zero);
            }
        }
        return Build("Lathe", tris);
    }

    /// <summary>The mesh built once for <paramref name="key"/>; later calls with the key return it
    /// without calling <paramref name="build"/>.</summary>
    public static Mesh Cached(string key, System.Func<Mesh> build)
    {
        if (cache.TryGetValue(key, out var m) && m != null) return m;
        m = build();
        m.name = key;
        cache[key] = m;
        return m;
    }

    public static GameObject Part(string name, Mesh mesh, Material mat, Transform parent)
    {
        return Part(name, mesh, mat, parent, Vector3.zero, Vector3.one);
    }

    public static GameObject Part(string name, Mesh mesh, Material mat, Transform parent, Vector3 localPos)
    {
        return Part(name, mesh, mat, parent, localPos, Vector3.one);
    }

    /// <summary>A child of <paramref name="parent"/> at that local pose showing the mesh, with a trigger
    /// box around the mesh's bounds: found by the casts that take triggers (interaction, menu picks),
    /// passed through by the solid ones (bolts, blinks, footing).</summary>
    public static GameObject Part(string name, Mesh mesh, Material mat, Transform parent, Vector3 localPos, Vector3 localScale, Quaternion? localRot = null)
    {
        var go = new GameObject(name);
        var t = go.transform;
        t.SetParent(parent, false);
        t.localPosition = localPos;
        t.localRotation = localRot ?? Quaternion.identity;
        t.localScale = localScale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        var box = go.AddComponent<BoxCollider>();
        box.center = mesh.bounds.center;
        box.size = mesh.bounds.size;
        box.isTrigger = true;
        return go;
    }

    static Vector3 Ring(Vector2 p, float angle)
    {
        return new Vector3(Mathf.Cos(angle) * p.x, p.y, Mathf.Sin(angle) * p.x);
    }

    // Adds triangle a-b-c (clockwise seen from its front). A non-zero hint flips it to face along the hint.
    static void Tri(List<Vector3> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 hint)
    {
        if (hint != Vector3.zero && Vector3.Dot(Vector3.Cross(b - a, c - a), hint) < 0f) { var t = b; b = c; c = t; }
        tris.Add(a); tris.Add(b); tris.Add(c);
    }

    static Mesh Build(string name, List<Vector3> tris)
    {
        var verts = tris.ToArray();
        var idx = new int[verts.Length];
        var normals = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i += 3)
        {
            Vector3 n = Vector3.Cross(verts[i + 1] - verts[i], verts[i + 2] - verts[i]).normalized;
            for (int j = 0; j < 3; j++) { idx[i + j] = i + j; normals[i + j] = n; }
        }
        var mesh = new Mesh { name = name };
        mesh.vertices = verts;
        mesh.triangles = idx;
        mesh.normals = normals;
        mesh.RecalculateBounds();
        return mesh;
    }
}
