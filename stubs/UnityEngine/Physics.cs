// Stands in for Unity's physics (PhysX): colliders, Rigidbody, CharacterController and the Physics queries, plain but real.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        internal Collider col;
        public Collider collider => col;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Rigidbody rigidbody => col != null ? col.attachedRigidbody : null;
        public Transform transform => col != null ? col.transform : null;
    }

    public struct ContactPoint
    {
        internal Vector3 p, n; internal Collider self, other; internal float sep;
        public Vector3 point => p;
        public Vector3 normal => n;
        public Collider thisCollider => self;
        public Collider otherCollider => other;
        public float separation => sep;
    }

    public class Collision
    {
        internal ContactPoint[] pts;
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts => (ContactPoint[])pts.Clone();
        public int contactCount => pts.Length;
        public ContactPoint GetContact(int index) => pts[index];
    }

    public class ControllerColliderHit
    {
        public CharacterController controller { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
        public float moveLength { get; internal set; }
    }

    /// <summary>A collider's shape in world space: a swept sphere (segment a..b, radius r; a sphere when a == b) or an oriented box.</summary>
    internal struct Shape
    {
        public bool box;
        public Vector3 a, b; public float r;        // round shapes
        public Vector3 c, h; public Quaternion q;    // boxes: centre, half extents, rotation

        public void Aabb(out Vector3 min, out Vector3 max)
        {
            if (!box)
            {
                min = new Vector3(MathF.Min(a.x, b.x) - r, MathF.Min(a.y, b.y) - r, MathF.Min(a.z, b.z) - r);
                max = new Vector3(MathF.Max(a.x, b.x) + r, MathF.Max(a.y, b.y) + r, MathF.Max(a.z, b.z) + r);
                return;
            }
            Vector3 ax = q * new Vector3(h.x, 0, 0), ay = q * new Vector3(0, h.y, 0), az = q * new Vector3(0, 0, h.z);
            var e = new Vector3(MathF.Abs(ax.x) + MathF.Abs(ay.x) + MathF.Abs(az.x),
                                MathF.Abs(ax.y) + MathF.Abs(ay.y) + MathF.Abs(az.y),
                                MathF.Abs(ax.z) + MathF.Abs(ay.z) + MathF.Abs(az.z));
            min = c - e; max = c + e;
        }
    }

    public class Collider : Component
    {
        static Collider() { PhysicsWorld.Hook(); }
        bool on = true;
        public bool enabled { get => on; set { if (on == value) return; on = value; if (!m_destroyed) RefreshState(); } }
        internal override bool EngineEnabledSelf => on;
        public bool isTrigger { get; set; }
        /// <summary>The nearest Rigidbody on this object or above it.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                if (this == null) return null;
                for (var t = transform; t != null; t = t.m_parent)
                    foreach (var c in t.gameObject.components)
                        if (c is Rigidbody rb && !rb.m_destroyed) return rb;
                return null;
            }
        }
        public Bounds bounds
        {
            get { var e = PhysicsWorld.Get(this); return new Bounds((e.min + e.max) * 0.5f, e.max - e.min); }
        }
        public Vector3 ClosestPoint(Vector3 position)
        {
            float d = PhysicsWorld.SD(PhysicsWorld.Get(this).s, position, out var n);
            return d <= 0f ? position : position - n * d;
        }
        internal virtual Shape WorldShape() => new Shape { a = transform.position, b = transform.position };

        /// <summary>The world pose of a local point, the world rotation and the lossy scale, in one walk up the hierarchy.</summary>
        internal void Pose(Vector3 local, out Vector3 point, out Quaternion rotation, out Vector3 scale)
        {
            point = local; rotation = Quaternion.identity; scale = Vector3.one;
            for (var t = transform; t != null; t = t.m_parent)
            {
                point = t.m_localPosition + t.m_localRotation * Vector3.Scale(t.m_localScale, point);
                rotation = t.m_localRotation * rotation;
                scale = Vector3.Scale(t.m_localScale, scale);
            }
        }
        internal void Changed() => PhysicsWorld.Moved(this);
        internal override void EngineEnable() { PhysicsWorld.Add(this); }
        internal override void EngineDisable() { PhysicsWorld.Remove(this); }
        internal override void EngineDestroy() { PhysicsWorld.Remove(this); PhysicsWorld.Forget(this); }

        internal static float MaxAbs(float x, float y) => MathF.Max(MathF.Abs(x), MathF.Abs(y));
    }

    public class BoxCollider : Collider
    {
        Vector3 m_center, m_size = Vector3.one;
        public Vector3 center { get => m_center; set { m_center = value; Changed(); } }
        public Vector3 size { get => m_size; set { m_size = value; Changed(); } }
        internal override Shape WorldShape()
        {
            Pose(center, out var c, out var q, out var s);
            return new Shape
            {
                box = true, c = c, q = q,
                h = new Vector3(MathF.Abs(size.x * s.x), MathF.Abs(size.y * s.y), MathF.Abs(size.z * s.z)) * 0.5f,
            };
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_center; float m_radius = 0.5f;
        public Vector3 center { get => m_center; set { m_center = value; Changed(); } }
        public float radius { get => m_radius; set { m_radius = value; Changed(); } }
        internal override Shape WorldShape()
        {
            Pose(center, out var c, out _, out var s);
            return new Shape { a = c, b = c, r = radius * MathF.Max(MaxAbs(s.x, s.y), MathF.Abs(s.z)) };
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_center; float m_radius = 0.5f, m_height = 2f; int m_direction = 1;
        public Vector3 center { get => m_center; set { m_center = value; Changed(); } }
        public float radius { get => m_radius; set { m_radius = value; Changed(); } }
        public float height { get => m_height; set { m_height = value; Changed(); } }
        /// <summary>The axis: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get => m_direction; set { m_direction = value; Changed(); } }
        internal override Shape WorldShape()
        {
            Pose(center, out var c, out var q, out var s);
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float r = radius * (direction == 0 ? MaxAbs(s.y, s.z) : direction == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z));
            float half = MathF.Max(0f, height * MathF.Abs(along) * 0.5f - r);
            var axis = q * (direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up);
            return new Shape { a = c - axis * half, b = c + axis * half, r = r };
        }
    }

    public class CharacterController : Collider
    {
        static CharacterController() { PhysicsWorld.Hook(); }
        Vector3 m_center; float m_radius = 0.5f, m_height = 2f;
        public Vector3 center { get => m_center; set { m_center = value; Changed(); } }
        public float radius { get => m_radius; set { m_radius = value; Changed(); } }
        public float height { get => m_height; set { m_height = value; Changed(); } }
        public float slopeLimit { get; set; } = 45f;
        /// <summary>
        /// The stepOffset, skinWidth and minMoveDistance values are only stored; MoveController
        /// never reads them. Unlike Unity's controller, Move therefore neither steps up ledges nor
        /// keeps a skin gap. It also still moves when the motion is shorter than minMoveDistance,
        /// where Unity would not move at all.
        /// </summary>
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        /// <summary>
        /// Only stored in this stub: rigidbodies still collide with the controller when it is
        /// false, unlike Unity.
        /// </summary>
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded { get; internal set; }
        public Vector3 velocity { get; internal set; }
        public CollisionFlags collisionFlags { get; internal set; }

        /// <summary>Moves by motion, sliding out of solid colliders; reports what was touched.</summary>
        public CollisionFlags Move(Vector3 motion) => PhysicsWorld.MoveController(this, motion);

        internal override Shape WorldShape()
        {
            // The controller's capsule stays upright whatever the rotation.
            Pose(center, out var c, out _, out var s);
            float r = radius * MaxAbs(s.x, s.z);
            float half = MathF.Max(0f, height * MathF.Abs(s.y) * 0.5f - r);
            return new Shape { a = c - Vector3.up * half, b = c + Vector3.up * half, r = r };
        }
    }

    public class Rigidbody : Component
    {
        static Rigidbody() { PhysicsWorld.Hook(); }
        float m = 1f;
        internal Vector3 dv, dw;    // velocity changes waiting for the next step
        public float mass { get => m; set => m = MathF.Max(value, 1e-7f); }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 50f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }
        public bool detectCollisions { get; set; } = true;
        /// <summary>
        /// Only stored: neither the step nor any query reads collisionDetectionMode or
        /// interpolation, so the continuous modes and interpolation that Unity offers have no
        /// effect here.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        // The body's pose is the transform's; setting it reaches the physics scene at once.
        public Vector3 position { get => transform.position; set { transform.position = value; PhysicsWorld.Moved(this); } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; PhysicsWorld.Moved(this); } }

        /// <summary>
        /// MovePosition and MoveRotation teleport at once in this stub. Unity applies them during
        /// the next physics step, and for a kinematic body it travels there so that it pushes other
        /// bodies on the way.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rot) => rotation = rot;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) dv += Change(force, mode);
        }

        // The body is treated as a unit inertia scaled by mass: plain, but spins the right way.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) dw += Change(torque, mode);
        }

        // The velocity change a push makes in one step, by its mode.
        Vector3 Change(Vector3 push, ForceMode mode) => mode switch
        {
            ForceMode.Force => push * (Time.fixedDeltaTime / m),
            ForceMode.Acceleration => push * Time.fixedDeltaTime,
            ForceMode.Impulse => push / m,
            _ => push,
        };

        internal override void EngineEnable() { PhysicsWorld.AddBody(this); }
        internal override void EngineDisable() { PhysicsWorld.RemoveBody(this); }
        internal override void EngineDestroy() { PhysicsWorld.RemoveBody(this); }
    }

    /// <summary>A 2D body holder: keeps its position; MovePosition sets it.</summary>
    public class Rigidbody2D : Component
    {
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public Vector2 linearVelocity { get; set; }
        /// <summary>
        /// Nothing simulates this body: linearVelocity is only stored and never moves it, unlike a
        /// dynamic Rigidbody2D in Unity. MovePosition sets the transform at once rather than in the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector2 position) { this.position = position; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) => PhysicsWorld.Ignore(collider1, collider2, ignore);
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => PhysicsWorld.Ignored(collider1, collider2);
        /// <summary>As in Unity (autoSyncTransforms off), queries see transforms as of the last step or sync; this syncs now.</summary>
        public static void SyncTransforms() => PhysicsWorld.Sync();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Nearest(PhysicsWorld.Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>Colliders the sphere overlaps at the start are not reported (as in Unity).</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Nearest(PhysicsWorld.Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>Colliders overlapping at the start come back with distance 0, point zero and the normal against the sweep (as in Unity).</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in PhysicsWorld.Queryable(layerMask, queryTriggerInteraction))
                if (PhysicsWorld.SD(PhysicsWorld.Get(c).s, position, out _) <= radius) list.Add(c);
            return list.ToArray();
        }
    }

    /// <summary>The registry of colliders and bodies, the geometry, the queries and the fixed step.</summary>
    internal static class PhysicsWorld
    {
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<Pair> ignored = new HashSet<Pair>();
        static Dictionary<Pair, Touch> touching = new Dictionary<Pair, Touch>();
        static HashSet<Pair> inTrigger = new HashSet<Pair>();
        const float Slop = 0.005f;

        struct Touch { public Collider a, b; public Vector3 point, normal, va, vb; }

        readonly struct Pair : IEquatable<Pair>
        {
            readonly Collider a, b;
            public Pair(Collider x, Collider y) { a = x; b = y; }
            public Collider A => a;
            public Collider B => b;
            public bool Equals(Pair o) => (ReferenceEquals(a, o.a) && ReferenceEquals(b, o.b)) || (ReferenceEquals(a, o.b) && ReferenceEquals(b, o.a));
            public override bool Equals(object o) => o is Pair p && Equals(p);
            public override int GetHashCode() => RuntimeHelpers.GetHashCode(a) ^ RuntimeHelpers.GetHashCode(b);
        }

        static bool hooked;
        internal static void Hook()
        {
            PlayerLoop.physicsStep = Step;
            if (hooked) return;
            hooked = true;
            PlayerLoop.resetHooks += () =>
            {
                colliders.Clear(); bodies.Clear(); ignored.Clear(); touching.Clear(); inTrigger.Clear(); cache.Clear();
                Physics.gravity = new Vector3(0f, -9.81f, 0f);
            };
        }
        internal static void Add(Collider c) { if (!colliders.Contains(c)) colliders.Add(c); cache.Remove(c); }
        internal static void Remove(Collider c) { colliders.Remove(c); cache.Remove(c); }
        internal static void AddBody(Rigidbody b) { if (!bodies.Contains(b)) bodies.Add(b); cache.Clear(); }
        internal static void RemoveBody(Rigidbody b) { bodies.Remove(b); cache.Clear(); }

        // Collider poses as the physics scene holds them: taken from the transforms at each step or sync (lazily),
        // and at once for what moves through physics (controllers, bodies' poses, collider sizes).
        internal struct Entry { public Shape s; public Vector3 min, max; public Rigidbody body; }
        static readonly Dictionary<Collider, Entry> cache = new Dictionary<Collider, Entry>();
        internal static Entry Get(Collider c)
        {
            if (cache.TryGetValue(c, out var e)) return e;
            e.s = c.WorldShape(); e.s.Aabb(out e.min, out e.max); e.body = c.attachedRigidbody;
            if (c.m_engineOn) cache[c] = e;
            return e;
        }
        internal static void Sync() => cache.Clear();
        internal static void Moved(Collider c) => cache.Remove(c);
        internal static void Moved(Rigidbody b)
        {
            var stale = new List<Collider>();
            foreach (var kv in cache) if (kv.Value.body == b) stale.Add(kv.Key);
            foreach (var c in stale) cache.Remove(c);
        }
        internal static void Forget(Collider c) { ignored.RemoveWhere(p => ReferenceEquals(p.A, c) || ReferenceEquals(p.B, c)); }
        internal static void Ignore(Collider a, Collider b, bool on)
        {
            if (a == null || b == null) return;
            if (on) ignored.Add(new Pair(a, b)); else ignored.Remove(new Pair(a, b));
        }
        internal static bool Ignored(Collider a, Collider b) => ignored.Count > 0 && ignored.Contains(new Pair(a, b));

        static bool Live(Collider c) => c != null && c.enabled;
        static bool Related(Transform a, Transform b) => a.IsChildOf(b) || b.IsChildOf(a);

        internal static IEnumerable<Collider> Queryable(int mask, QueryTriggerInteraction q)
        {
            // Every object sits on the Default layer (0).
            if ((mask & 1) == 0) yield break;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);
            foreach (var c in colliders.ToArray())
                if (Live(c) && (triggers || !c.isTrigger)) yield return c;
        }

        // ---------------------------------------------------------------- geometry

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = Vector3.Dot(ab, ab);
            if (l < 1e-12f) return a;
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f);
            return a + ab * t;
        }

        /// <summary>Signed distance from p to the shape's surface (negative inside); n is the outward direction at p.</summary>
        internal static float SD(in Shape s, Vector3 p, out Vector3 n)
        {
            if (!s.box)
            {
                var d = p - OnSegment(s.a, s.b, p); float len = d.magnitude;
                n = len > 1e-6f ? d / len : Vector3.up;
                return len - s.r;
            }
            var l = Quaternion.Inverse(s.q) * (p - s.c);
            float qx = MathF.Abs(l.x) - s.h.x, qy = MathF.Abs(l.y) - s.h.y, qz = MathF.Abs(l.z) - s.h.z;
            if (qx > 0f || qy > 0f || qz > 0f)
            {
                var cl = new Vector3(Math.Clamp(l.x, -s.h.x, s.h.x), Math.Clamp(l.y, -s.h.y, s.h.y), Math.Clamp(l.z, -s.h.z, s.h.z));
                var d = l - cl; float len = d.magnitude;
                n = s.q * (d / len);
                return len;
            }
            if (qx >= qy && qx >= qz) { n = s.q * new Vector3(l.x >= 0f ? 1f : -1f, 0f, 0f); return qx; }
            if (qy >= qz) { n = s.q * new Vector3(0f, l.y >= 0f ? 1f : -1f, 0f); return qy; }
            n = s.q * new Vector3(0f, 0f, l.z >= 0f ? 1f : -1f); return qz;
        }

        /// <summary>The point of segment a..b nearest to (or deepest in) shape s: the signed distance is convex along it.</summary>
        static Vector3 Deepest(Vector3 a, Vector3 b, in Shape s)
        {
            if ((b - a).sqrMagnitude < 1e-12f) return a;
            if (!s.box) return SegmentsClosest(a, b, s.a, s.b);
            // In the box's frame the distance is cheap: search along the segment (it is convex there).
            var inv = Quaternion.Inverse(s.q);
            Vector3 la = inv * (a - s.c), lb = inv * (b - s.c), h = s.h;
            float F(float t)
            {
                float x = MathF.Abs(la.x + (lb.x - la.x) * t) - h.x, y = MathF.Abs(la.y + (lb.y - la.y) * t) - h.y, z = MathF.Abs(la.z + (lb.z - la.z) * t) - h.z;
                float ox = MathF.Max(x, 0f), oy = MathF.Max(y, 0f), oz = MathF.Max(z, 0f);
                return MathF.Sqrt(ox * ox + oy * oy + oz * oz) + MathF.Min(MathF.Max(x, MathF.Max(y, z)), 0f);
            }
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 32; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (F(m1) <= F(m2) + 1e-7f) hi = m2; else lo = m1;
            }
            return Vector3.Lerp(a, b, (lo + hi) * 0.5f);
        }

        /// <summary>The point of segment a..b closest to segment c..d.</summary>
        static Vector3 SegmentsClosest(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 u = b - a, v = d - c, w = a - c;
            float uu = Vector3.Dot(u, u), uv = Vector3.Dot(u, v), vv = Vector3.Dot(v, v), uw = Vector3.Dot(u, w), vw = Vector3.Dot(v, w);
            float den = uu * vv - uv * uv, s = 0f, t;
            if (vv < 1e-12f) return OnSegment(a, b, c);
            if (den > 1e-12f) s = Math.Clamp((uv * vw - vv * uw) / den, 0f, 1f);
            t = Math.Clamp((uv * s + vw) / vv, 0f, 1f);
            s = Math.Clamp((uv * t - uw) / uu, 0f, 1f);
            return a + u * s;
        }

        /// <summary>Separation of A from B (negative when they overlap); n is the way to push A out, point lies on the contact.</summary>
        internal static float Contact(in Shape A, in Shape B, out Vector3 n, out Vector3 point)
        {
            if (!A.box)
            {
                var p = Deepest(A.a, A.b, B);
                float d = SD(B, p, out n);
                point = p - n * d;
                return d - A.r;
            }
            if (!B.box)
            {
                var p = Deepest(B.a, B.b, A);
                float d = SD(A, p, out var nb);
                n = -nb; point = p - nb * d;
                return d - B.r;
            }
            return BoxBox(A, B, out n, out point);
        }

        static float BoxBox(in Shape A, in Shape B, out Vector3 n, out Vector3 point)
        {
            var ua = new[] { A.q * Vector3.right, A.q * Vector3.up, A.q * Vector3.forward };
            var ub = new[] { B.q * Vector3.right, B.q * Vector3.up, B.q * Vector3.forward };
            var axes = new List<Vector3>(15);
            axes.AddRange(ua); axes.AddRange(ub);
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
                {
                    var x = Vector3.Cross(ua[i], ub[j]);
                    if (x.sqrMagnitude > 1e-8f) axes.Add(x.normalized);
                }
            var ab = B.c - A.c;
            float best = float.MaxValue, worstGap = float.MinValue; n = Vector3.up;
            foreach (var L in axes)
            {
                float ra = MathF.Abs(Vector3.Dot(ua[0], L)) * A.h.x + MathF.Abs(Vector3.Dot(ua[1], L)) * A.h.y + MathF.Abs(Vector3.Dot(ua[2], L)) * A.h.z;
                float rb = MathF.Abs(Vector3.Dot(ub[0], L)) * B.h.x + MathF.Abs(Vector3.Dot(ub[1], L)) * B.h.y + MathF.Abs(Vector3.Dot(ub[2], L)) * B.h.z;
                float dist = Vector3.Dot(ab, L);
                float overlap = ra + rb - MathF.Abs(dist);
                if (-overlap > worstGap) worstGap = -overlap;
                if (overlap < best) { best = overlap; n = dist > 0f ? -L : L; }
            }
            // The contact: A's corners deepest along -n, averaged.
            float min = float.MaxValue; var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                var loc = new Vector3((i & 1) != 0 ? A.h.x : -A.h.x, (i & 2) != 0 ? A.h.y : -A.h.y, (i & 4) != 0 ? A.h.z : -A.h.z);
                corners[i] = A.c + A.q * loc;
                min = MathF.Min(min, Vector3.Dot(corners[i], n));
            }
            var sum = Vector3.zero; int k = 0;
            foreach (var v in corners) if (Vector3.Dot(v, n) <= min + 0.01f) { sum += v; k++; }
            point = sum / k;
            return best >= 0f ? -best : worstGap;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, out float t)
        {
            var oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - R * R, disc = b * b - cc;
            t = disc >= 0f ? -b - MathF.Sqrt(disc) : -1f;
            return t >= 0f;
        }

        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R, out float t)
        {
            bool hit = false; t = float.MaxValue;
            if (RaySphere(o, d, a, R, out var ta)) { t = ta; hit = true; }
            if (RaySphere(o, d, b, R, out var tb) && tb < t) { t = tb; hit = true; }
            var ba = b - a; var oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float A = baba - bard * bard, B = baba * rdoa - baoa * bard, C = baba * oaoa - baoa * baoa - R * R * baba;
            if (baba > 1e-12f && A > 1e-9f)
            {
                float h = B * B - A * C;
                if (h >= 0f)
                {
                    float tc = (-B - MathF.Sqrt(h)) / A, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba && tc < t) { t = tc; hit = true; }
                }
            }
            return hit;
        }

        static bool RayBox(Vector3 o, Vector3 d, Vector3 c, Quaternion q, Vector3 h, out float t)
        {
            var inv = Quaternion.Inverse(q);
            var lo = inv * (o - c); var ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; t = -1f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, di = i == 0 ? ld.x : i == 1 ? ld.y : ld.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (MathF.Abs(di) < 1e-9f) { if (MathF.Abs(oi) > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = MathF.Max(tmin, t1); tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            t = tmin;
            return tmin >= 0f;
        }

        /// <summary>Where a ray (d of unit length) first meets the shape grown by r (a box grows into a rounded box).</summary>
        static bool RayShape(in Shape s, Vector3 o, Vector3 d, float r, out float t)
        {
            if (!s.box) return RayCapsule(o, d, s.a, s.b, s.r + r, out t);
            if (r <= 0f) return RayBox(o, d, s.c, s.q, s.h, out t);
            bool hit = false; t = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                var h = s.h + (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward) * r;
                if (RayBox(o, d, s.c, s.q, h, out var ti) && ti < t) { t = ti; hit = true; }
            }
            for (int axis = 0; axis < 3; axis++)
                for (int k = 0; k < 4; k++)
                {
                    float u = (k & 1) != 0 ? 1f : -1f, v = (k & 2) != 0 ? 1f : -1f;
                    Vector3 p0, p1;
                    if (axis == 0) { p0 = new Vector3(-s.h.x, u * s.h.y, v * s.h.z); p1 = new Vector3(s.h.x, u * s.h.y, v * s.h.z); }
                    else if (axis == 1) { p0 = new Vector3(u * s.h.x, -s.h.y, v * s.h.z); p1 = new Vector3(u * s.h.x, s.h.y, v * s.h.z); }
                    else { p0 = new Vector3(u * s.h.x, v * s.h.y, -s.h.z); p1 = new Vector3(u * s.h.x, v * s.h.y, s.h.z); }
                    if (RayCapsule(o, d, s.c + s.q * p0, s.c + s.q * p1, r, out var ti) && ti < t) { t = ti; hit = true; }
                }
            return hit;
        }

        // ---------------------------------------------------------------- queries

        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, bool startOverlaps)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            var d = len > 1e-9f ? direction / len : Vector3.zero;
            var end = origin + d * MathF.Min(maxDistance, 1e6f);
            var lo = Vector3.Min(origin, end) - Vector3.one * radius; var hi = Vector3.Max(origin, end) + Vector3.one * radius;
            foreach (var c in Queryable(mask, q))
            {
                var e = Get(c);
                if (e.min.x > hi.x || e.min.y > hi.y || e.min.z > hi.z || e.max.x < lo.x || e.max.y < lo.y || e.max.z < lo.z) continue;
                var s = e.s;
                if (SD(s, origin, out _) - radius < 0f)
                {
                    // A ray from inside a collider doesn't hit it; a sphere sweep reports it at distance 0 when asked.
                    if (startOverlaps) hits.Add(new RaycastHit { col = c, point = Vector3.zero, normal = -d, distance = 0f });
                    continue;
                }
                if (len <= 1e-9f || !RayShape(s, origin, d, radius, out float t) || t > maxDistance) continue;
                var centre = origin + d * t;
                SD(s, centre - d * 1e-4f, out var n);
                hits.Add(new RaycastHit { col = c, point = centre - n * radius, normal = n, distance = t });
            }
            return hits;
        }

        internal static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            if (hits.Count == 0) return false;
            hit = hits[0];
            foreach (var h in hits) if (h.distance < hit.distance) hit = h;
            return true;
        }

        // ---------------------------------------------------------------- character controller

        internal static CollisionFlags MoveController(CharacterController cc, Vector3 motion)
        {
            if (cc == null || !cc.enabled || !cc.gameObject.activeInHierarchy)
            {
                Debug.LogWarning("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }
            var tr = cc.transform;
            var start = tr.position;
            var flags = CollisionFlags.None;
            var hits = new List<ControllerColliderHit>();
            float walkable = MathF.Cos(cc.slopeLimit * MathF.PI / 180f);
            var self = cc.WorldShape();
            int steps = Math.Clamp((int)MathF.Ceiling(motion.magnitude / MathF.Max(self.r * 0.5f, 0.02f)), 1, 64);
            // Broad phase: what lies near the capsule along the motion.
            self.Aabb(out var lo, out var hi);
            lo = Vector3.Min(lo, lo + motion) - Vector3.one * 0.1f; hi = Vector3.Max(hi, hi + motion) + Vector3.one * 0.1f;
            var others = new List<KeyValuePair<Collider, Entry>>();
            foreach (var c in colliders)
            {
                if (!Live(c) || c.isTrigger || c == cc) continue;
                var e = Get(c);
                if (Overlap(e, lo, hi) && !Related(tr, c.transform) && !Ignored(cc, c)) others.Add(new KeyValuePair<Collider, Entry>(c, e));
            }
            for (int s = 0; s < steps; s++)
            {
                tr.position += motion / steps;
                for (int iter = 0; iter < 4; iter++)
                {
                    bool pushed = false;
                    foreach (var kv in others)
                    {
                        var o = kv.Key; var os = kv.Value.s;
                        self = cc.WorldShape();
                        self.Aabb(out var smin, out var smax);
                        if (!Overlap(kv.Value, smin - Vector3.one * Slop, smax + Vector3.one * Slop)) continue;
                        float sd = Contact(self, os, out var n, out var pt);
                        if (sd >= 0f) continue;
                        if (n.y > 0.05f) flags |= CollisionFlags.Below; else if (n.y < -0.05f) flags |= CollisionFlags.Above; else flags |= CollisionFlags.Sides;
                        // Standing on walkable ground pushes straight up, so the controller doesn't creep down slopes.
                        tr.position += n.y >= walkable ? Vector3.up * (-sd / n.y) : n * -sd;
                        pushed = true;
                        if (!hits.Exists(h => h.collider == o))
                            hits.Add(new ControllerColliderHit { controller = cc, collider = o, point = pt, normal = n, moveDirection = motion.normalized, moveLength = motion.magnitude });
                    }
                    if (!pushed) break;
                }
            }
            Moved(cc);
            float dt = Time.deltaTime;
            cc.velocity = dt > 0f ? (tr.position - start) / dt : Vector3.zero;
            cc.collisionFlags = flags;
            cc.isGrounded = (flags & CollisionFlags.Below) != 0;
            foreach (var h in hits) PlayerLoop.SendMessage(cc.gameObject, "OnControllerColliderHit", h);
            return flags;
        }

        // ---------------------------------------------------------------- the fixed step

        internal static void Step(float dt)
        {
            var now = new Dictionary<Pair, Touch>();
            Sync();
            // Who belongs to which body, once per step.
            var attached = new Dictionary<Collider, Rigidbody>();
            var groups = new Dictionary<Rigidbody, List<Collider>>();
            var statics = new List<Collider>();
            foreach (var c in colliders.ToArray())
            {
                if (!Live(c)) continue;
                var rb = Get(c).body;
                attached[c] = rb;
                if (rb == null) { statics.Add(c); continue; }
                if (!groups.TryGetValue(rb, out var l)) groups[rb] = l = new List<Collider>();
                l.Add(c);
            }
            var boxes = new Dictionary<Rigidbody, Entry>();
            foreach (var g in groups) boxes[g.Key] = Union(g.Value);
            foreach (var body in bodies.ToArray())
            {
                if (body == null) continue;
                var dv = body.dv; var dw = body.dw; body.dv = body.dw = Vector3.zero;
                if (body.isKinematic) continue;
                var v = body.linearVelocity + dv + (body.useGravity ? Physics.gravity * dt : Vector3.zero);
                if (body.linearDamping > 0f) v *= MathF.Max(0f, 1f - body.linearDamping * dt);
                body.linearVelocity = v;
                var mine = groups.TryGetValue(body, out var g) ? g : new List<Collider>();
                if (!body.freezeRotation)
                {
                    var w = (body.angularVelocity + dw) * MathF.Max(0f, 1f - body.angularDamping * dt);
                    if (w.magnitude > body.maxAngularVelocity) w = w.normalized * body.maxAngularVelocity;
                    body.angularVelocity = w;
                    float ang = w.magnitude * dt;
                    if (ang > 1e-7f)
                    {
                        body.transform.rotation = Quaternion.AngleAxis(ang * 180f / MathF.PI, w / w.magnitude) * body.transform.rotation;
                        foreach (var c in mine) cache.Remove(c);
                    }
                }
                var p0 = body.transform.position;
                MoveBody(body, mine, statics, groups, boxes, now, dt);
                Shift(mine, body.transform.position - p0);
                if (groups.ContainsKey(body)) boxes[body] = Union(mine);
            }
            // OnCollisionEnter once per pair that started touching in this step, on both sides.
            foreach (var kv in now)
            {
                // Only OnCollisionEnter is ever sent. Pairs that keep touching or come apart get
                // no OnCollisionStay or OnCollisionExit, which Unity sends.
                if (touching.ContainsKey(kv.Key)) continue;
                var t = kv.Value;
                if (t.a == null || t.b == null) continue;
                SendCollision(t.a, t.b, t.point, t.normal, t.vb - t.va);
                SendCollision(t.b, t.a, t.point, -t.normal, t.va - t.vb);
            }
            touching = now;
            Triggers(attached, groups, statics);
        }

        static void SendCollision(Collider self, Collider other, Vector3 point, Vector3 normal, Vector3 rel)
        {
            var col = new Collision
            {
                collider = other, relativeVelocity = rel,
                pts = new[] { new ContactPoint { p = point, n = normal, self = self, other = other } },
            };
            Deliver(self, "OnCollisionEnter", col);
        }

        // A message goes to the collider's object and to its body's object when that is another one.
        static void Deliver(Collider c, string message, object arg)
        {
            if (c == null) return;
            var go = c.gameObject;
            PlayerLoop.SendMessage(go, message, arg);
            var rb = c.attachedRigidbody;
            if (rb != null && rb.gameObject != go) PlayerLoop.SendMessage(rb.gameObject, message, arg);
        }

        static Shape Moved(Shape s, Vector3 d) { s.a += d; s.b += d; s.c += d; return s; }

        // A body that only translated keeps its colliders' cached poses, shifted.
        static void Shift(List<Collider> cols, Vector3 d)
        {
            if (d == Vector3.zero) return;
            foreach (var c in cols)
                if (cache.TryGetValue(c, out var e)) { e.s = Moved(e.s, d); e.min += d; e.max += d; cache[c] = e; }
        }

        static Entry Union(List<Collider> cols)
        {
            var u = new Entry { min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue };
            foreach (var c in cols) { var e = Get(c); u.min = Vector3.Min(u.min, e.min); u.max = Vector3.Max(u.max, e.max); }
            return u;
        }

        static void MoveBody(Rigidbody body, List<Collider> mine, List<Collider> statics, Dictionary<Rigidbody, List<Collider>> groups, Dictionary<Rigidbody, Entry> boxes, Dictionary<Pair, Touch> now, float dt)
        {
            var tr = body.transform;
            var disp = body.linearVelocity * dt;
            // The body's own solid shapes, posed now; it only translates from here on.
            var own = new List<Collider>(); var shapes = new List<Entry>();
            Vector3 lo = Vector3.one * float.MaxValue, hi = -lo;
            float size = 0f; bool round = true;
            foreach (var c in mine)
            {
                if (c.isTrigger) continue;
                var e = Get(c); var s = e.s;
                own.Add(c); shapes.Add(e);
                lo = Vector3.Min(lo, e.min); hi = Vector3.Max(hi, e.max);
                size = MathF.Max(size, s.box ? MathF.Min(s.h.x, MathF.Min(s.h.y, s.h.z)) : s.r);
                round &= !s.box && (s.a - s.b).sqrMagnitude < 1e-10f;
            }
            if (own.Count == 0 || !body.detectCollisions) { tr.position += disp; return; }
            // Broad phase: what lies near the body's box along this step's path.
            var pad = Vector3.one * 0.1f;
            lo = Vector3.Min(lo, lo + disp) - pad; hi = Vector3.Max(hi, hi + disp) + pad;
            var others = new List<KeyValuePair<Collider, Rigidbody>>();
            foreach (var o in statics)
                if (!o.isTrigger && Overlap(Get(o), lo, hi) && !Related(tr, o.transform)) others.Add(new KeyValuePair<Collider, Rigidbody>(o, null));
            foreach (var g in groups)
            {
                if (g.Key == body || g.Key == null || !Overlap(boxes[g.Key], lo - pad, hi + pad) || Related(tr, g.Key.transform)) continue;
                foreach (var o in g.Value)
                    if (!o.isTrigger && Overlap(Get(o), lo, hi) && !Related(tr, o.transform)) others.Add(new KeyValuePair<Collider, Rigidbody>(o, g.Key));
            }
            if (others.Count == 0) { tr.position += disp; return; }
            // Only own shapes that come near one of those take part.
            var near = Union(others.ConvertAll(kv => kv.Key));
            near.min -= pad; near.max += pad;
            for (int k = own.Count - 1; k >= 0; k--)
                if (!Overlap(near, Vector3.Min(shapes[k].min, shapes[k].min + disp), Vector3.Max(shapes[k].max, shapes[k].max + disp)))
                { own.RemoveAt(k); shapes.RemoveAt(k); }
            var start = tr.position;
            float mu = round ? 0.05f : 0.6f;
            int steps = Math.Clamp((int)MathF.Ceiling(disp.magnitude / MathF.Max(size * 0.5f, 0.01f)), 1, 64);
            for (int st = 0; st < steps; st++)
            {
                tr.position += disp / steps;
                for (int iter = 0; iter < 3; iter++)
                {
                    bool pushed = false;
                    for (int k = 0; k < own.Count; k++)
                    {
                        var off = tr.position - start;
                        var A = Moved(shapes[k].s, off);
                        Vector3 amin = shapes[k].min + off, amax = shapes[k].max + off;
                        foreach (var kv in others)
                        {
                            var o = kv.Key; var ob = kv.Value;
                            bool dyn = ob != null && !ob.isKinematic;
                            var eb = Get(o);
                            if (!Overlap(eb, amin - Vector3.one * Slop, amax + Vector3.one * Slop) || Ignored(own[k], o)) continue;
                            float sd = Contact(A, eb.s, out var n, out var pt);
                            if (sd >= Slop) continue;
                            var vb = dyn ? ob.linearVelocity : o is CharacterController occ ? occ.velocity : Vector3.zero;
                            var key = new Pair(own[k], o);
                            if (!now.ContainsKey(key)) now[key] = new Touch { a = own[k], b = o, point = pt, normal = n, va = body.linearVelocity, vb = vb };
                            if (sd >= -1e-5f) continue;
                            float ia = 1f / body.mass, ib = dyn ? 1f / ob.mass : 0f, share = ia / (ia + ib);
                            tr.position += n * (-sd * share);
                            if (dyn)
                            {
                                ob.transform.position -= n * (-sd * (1f - share));
                                if (groups.TryGetValue(ob, out var og)) foreach (var c in og) cache.Remove(c);
                            }
                            off = tr.position - start;
                            A = Moved(shapes[k].s, off); amin = shapes[k].min + off; amax = shapes[k].max + off;
                            pushed = true;
                            // An inelastic contact: the approach along n stops, and friction takes from the slide.
                            var vrel = body.linearVelocity - vb; float vn = Vector3.Dot(vrel, n);
                            if (vn >= 0f) continue;
                            var j = n * (-vn / (ia + ib));
                            var vt = vrel - n * vn; float vtl = vt.magnitude;
                            var f = vtl > 1e-6f ? vt / vtl * (MathF.Min(vtl, mu * -vn) / (ia + ib)) : Vector3.zero;
                            // A contact changes only linear velocities, never angularVelocity, so
                            // a body struck away from its centre does not start spinning here as
                            // it would under Unity's physics.
                            body.linearVelocity += (j - f) * ia;
                            if (dyn) ob.linearVelocity -= (j - f) * ib;
                        }
                    }
                    if (!pushed) break;
                }
            }
        }

        static bool Overlap(in Entry e, Vector3 lo, Vector3 hi)
            => e.min.x <= hi.x && e.min.y <= hi.y && e.min.z <= hi.z && e.max.x >= lo.x && e.max.y >= lo.y && e.max.z >= lo.z;

        // OnTriggerEnter/Stay/Exit for triggers overlapping a collider, where one side has a body or is a controller.
        static void Triggers(Dictionary<Collider, Rigidbody> attached, Dictionary<Rigidbody, List<Collider>> groups, List<Collider> all)
        {
            var now = new HashSet<Pair>();
            var boxes = new Dictionary<Rigidbody, Entry>();
            foreach (var g in groups)
            {
                var u = new Entry { min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue };
                foreach (var c in g.Value) { var e = Get(c); u.min = Vector3.Min(u.min, e.min); u.max = Vector3.Max(u.max, e.max); }
                boxes[g.Key] = u;
            }
            var statics = new List<Collider>(); var controllers = new List<Collider>();
            foreach (var o in all) (o is CharacterController ? controllers : statics).Add(o);
            foreach (var t in attached)
            {
                if (!t.Key.isTrigger || !Live(t.Key)) continue;
                var te = Get(t.Key);
                void Test(Collider o)
                {
                    if (o == t.Key || !Live(o) || Ignored(t.Key, o)) return;
                    var oe = Get(o);
                    if (Overlap(oe, te.min, te.max) && Contact(te.s, oe.s, out _, out _) <= 0f) now.Add(new Pair(t.Key, o));
                }
                // Bodies' colliders (by their body's box first), controllers, and for a trigger on a body everything static.
                foreach (var g in groups)
                    if (g.Key != t.Value && Overlap(boxes[g.Key], te.min, te.max)) foreach (var o in g.Value) Test(o);
                foreach (var o in controllers) Test(o);
                if (t.Value != null) foreach (var o in statics) Test(o);
            }
            var before = inTrigger;
            inTrigger = now;
            foreach (var p in now)
            {
                string msg = before.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter";
                Deliver(p.A, msg, p.B);
                if (p.A != null && p.B != null) Deliver(p.B, msg, p.A);
            }
            foreach (var p in before)
                if (!now.Contains(p) && Live(p.A) && Live(p.B) && p.A.gameObject.activeInHierarchy && p.B.gameObject.activeInHierarchy)
                {
                    Deliver(p.A, "OnTriggerExit", p.B);
                    Deliver(p.B, "OnTriggerExit", p.A);
                }
        }
    }
}
