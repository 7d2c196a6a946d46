/*
 * Tests LowPoly's mesh builders, its build-once cache and its Part helper. Most mesh checks go
 * through AssertClosedAndFlat, which expects unindexed meshes with one vertex per triangle corner.
 * It requires each corner's normal to be its face's normal and each directed edge to meet its
 * reverse exactly once. AssertBounds compares bounds within 1e-3. The Part test builds real
 * objects and fires physics rays at them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

[Collection("engine")]
public class LowPolyTests
{
    // Every edge of a closed surface is shared by two triangles running it in opposite directions.
    static void AssertClosedAndFlat(Mesh m, bool convex = false)
    {
        Vector3[] v = m.vertices; int[] t = m.triangles; Vector3[] n = m.normals;
        // Flat shading needs every triangle corner to own its vertex and normal, so the index,
        // vertex and normal counts must all match.
        Assert.Equal(v.Length, t.Length);
        Assert.Equal(v.Length, n.Length);
        // Positions are rounded to 4 decimals so that corners from neighbouring triangles get the
        // same key. Adding 0 turns -0 into +0, so "-0" and "0" cannot split one point into two
        // keys.
        string K(Vector3 p) => $"{Math.Round(p.x, 4) + 0}/{Math.Round(p.y, 4) + 0}/{Math.Round(p.z, 4) + 0}";
        var edges = new Dictionary<string, int>();
        for (int i = 0; i < t.Length; i += 3)
        {
            // The cross product of the two edges from the first corner, so the normal's direction
            // follows the triangle's winding.
            Vector3 face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).normalized;
            for (int j = 0; j < 3; j++)
            {
                Assert.True((n[t[i + j]] - face).magnitude < 1e-4f, "normal is not the face normal");
                // A convex shape's faces all look away from its middle.
                if (convex) Assert.True(Vector3.Dot(face, v[t[i + j]] - m.bounds.center) > 0f, m.name + " face turned inward");
                string a = K(v[t[i + j]]), b = K(v[t[i + (j + 1) % 3]]);
                // Triangle A,B,C records A>B, B>C and C>A; a neighbour sharing edge AB with the
                // same winding sense must record B>A.
                edges[a + ">" + b] = edges.TryGetValue(a + ">" + b, out int c) ? c + 1 : 1;
            }
        }
        foreach (var e in edges)
        {
            var parts = e.Key.Split('>');
            // A count of 2 means two triangles run the same edge the same way: either one of them
            // is flipped or it is a duplicate.
            Assert.Equal(1, e.Value);
            // With no reverse entry, only one triangle borders this edge, so the surface has a
            // hole.
            Assert.True(edges.ContainsKey(parts[1] + ">" + parts[0]), "open edge " + e.Key);
        }
    }

    static void AssertBounds(Mesh m, Vector3 center, Vector3 size)
    {
        Assert.True((m.bounds.center - center).magnitude < 1e-3f, m.name + " center " + m.bounds.center);
        Assert.True((m.bounds.size - size).magnitude < 1e-3f, m.name + " size " + m.bounds.size);
    }

    [Fact]
    public void LatheRevolvesItsProfile()
    {
        var m = LowPoly.Lathe(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 2), new Vector2(0, 2) }, 6);
        // Two spans touching the axis make one triangle per side, the middle span two.
        Assert.Equal(6 * 4, m.triangles.Length / 3);
        // 24 triangles times 3 corners each gives 72 vertices.
        Assert.Equal(6 * 4 * 3, m.vertices.Length);
        foreach (var p in m.vertices)
        {
            float r = new Vector2(p.x, p.z).magnitude;
            // Every vertex must come from a profile point swept round the axis: radius 0 or 1 at
            // height 0, and radius 0 or 0.5 at height 2.
            if (Math.Abs(p.y) < 1e-5f) Assert.True(r < 1e-5f || Math.Abs(r - 1f) < 1e-5f);
            else { Assert.Equal(2f, p.y, 5); Assert.True(r < 1e-5f || Math.Abs(r - 0.5f) < 1e-5f); }
        }
        AssertClosedAndFlat(m);
        // Facing outward: the bottom cap down, the top cap up.
        Assert.Contains(m.normals, n => (n - Vector3.down).magnitude < 1e-4f);
        Assert.Contains(m.normals, n => (n - Vector3.up).magnitude < 1e-4f);
    }

    [Fact]
    public void UnitMeshesAreClosedAndSizedForTheirCallers()
    {
        foreach (var m in new[] { LowPoly.Cube, LowPoly.Octa, LowPoly.Gem, LowPoly.Cyl8, LowPoly.Cone7, LowPoly.Cork, LowPoly.Ico(0f, 1) })
            AssertClosedAndFlat(m, true);
        // The bottle parts and the jittered icosahedra are not required to be convex, so only
        // closure and flat normals are checked.
        foreach (var m in new[] { LowPoly.BottleGlass, LowPoly.BottleLiquid, LowPoly.Ico(0.05f, 3), LowPoly.Ico(0.3f, 5) })
            AssertClosedAndFlat(m);
        AssertBounds(LowPoly.Cube, Vector3.zero, Vector3.one);
        AssertBounds(LowPoly.Octa, Vector3.zero, Vector3.one);
        Assert.Equal(1f, LowPoly.Gem.bounds.size.y, 4);
        Assert.Equal(0f, LowPoly.Gem.bounds.center.y, 4);
        AssertBounds(LowPoly.Cyl8, new Vector3(0, 0.5f, 0), new Vector3(2, 1, 2));
        Assert.Equal(0f, LowPoly.Cone7.bounds.min.y, 4);
        Assert.Equal(1f, LowPoly.Cone7.bounds.max.y, 4);
        // Bottle: the liquid inside the glass, the neck ending where the cork sits.
        Assert.True(LowPoly.BottleLiquid.bounds.max.y < LowPoly.BottleGlass.bounds.max.y);
        Assert.True(LowPoly.BottleLiquid.bounds.size.x < LowPoly.BottleGlass.bounds.size.x);
        Assert.InRange(LowPoly.BottleGlass.bounds.max.y, 0.86f, 0.95f);
        Assert.Equal(0f, LowPoly.BottleGlass.bounds.min.y, 4);
        // Ico: jitter moves the corners around radius 0.5, differently for another seed.
        Assert.All(LowPoly.Ico(0f, 1).vertices, p => Assert.Equal(0.5f, p.magnitude, 4));
        // The 1e-4 slack on both ends allows for float rounding at the extremes.
        Assert.All(LowPoly.Ico(0.3f, 5).vertices, p => Assert.InRange(p.magnitude, 0.35f - 1e-4f, 0.65f + 1e-4f));
        Assert.NotEqual(LowPoly.Ico(0.3f, 5).vertices, LowPoly.Ico(0.3f, 6).vertices);
    }

    [Fact]
    public void CachedBuildsOncePerKey()
    {
        int builds = 0;
        Mesh Make() { builds++; return LowPoly.Lathe(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1) }, 5); }
        // The Guid keeps the key unseen by earlier runs, so the first call must build and the
        // count starts from zero.
        string key = "test" + Guid.NewGuid();
        var a = LowPoly.Cached(key, Make);
        Assert.Same(a, LowPoly.Cached(key, Make));
        Assert.Equal(1, builds);
        Assert.NotSame(a, LowPoly.Cached(key + "b", Make));
        Assert.Equal(2, builds);
    }

    [Fact]
    public void PartIsAPosedChildWithMeshMaterialAndFittedCollider()
    {
        UnityEngine.PlayerLoop.Reset();
        var parent = new GameObject("P").transform;
        parent.position = new Vector3(10, 0, 0);
        var mat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        var go = LowPoly.Part("Leg", LowPoly.Cyl8, mat, parent, new Vector3(0, 1, 0), new Vector3(0.5f, 2, 0.5f), Quaternion.Euler(0, 90, 0));
        Assert.Equal("Leg", go.name);
        Assert.Same(parent, go.transform.parent);
        Assert.Equal(new Vector3(0, 1, 0), go.transform.localPosition);
        Assert.Equal(new Vector3(0.5f, 2, 0.5f), go.transform.localScale);
        Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), go.transform.localRotation) < 0.01f);
        Assert.Same(LowPoly.Cyl8, go.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(mat, go.GetComponent<MeshRenderer>().sharedMaterial);
        var box = go.GetComponent<BoxCollider>();
        Assert.Equal(LowPoly.Cyl8.bounds.center, box.center);
        Assert.Equal(LowPoly.Cyl8.bounds.size, box.size);
        // The collider answers rays where the scaled mesh is: 2 high from 1 above the parent.
        Assert.True(Physics.Raycast(new Vector3(10, 2.5f, -5), Vector3.forward, 10f, Physics.AllLayers, QueryTriggerInteraction.Collide));
        // At y 3.5 the ray passes over the top at 3. Collide makes trigger colliders count too, so
        // a miss cannot come from the collider being a trigger.
        Assert.False(Physics.Raycast(new Vector3(10, 3.5f, -5), Vector3.forward, 10f, Physics.AllLayers, QueryTriggerInteraction.Collide));
        // With no pose given, Part leaves the child at the parent's origin, unscaled and
        // unrotated.
        var plain = LowPoly.Part("Plain", LowPoly.Cube, mat, parent);
        Assert.Equal(Vector3.zero, plain.transform.localPosition);
        Assert.Equal(Vector3.one, plain.transform.localScale);
        Assert.Equal(Quaternion.identity, plain.transform.localRotation);
    }
}
