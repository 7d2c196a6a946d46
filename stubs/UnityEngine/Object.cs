// Stands in for UnityEngine.Object: Unity's null, instance ids, Destroy, Instantiate, FindObjectsByType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

#pragma warning disable SYSLIB0050
namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public partial class Object
    {
        static int nextId;
        internal int instanceId;
        internal bool m_destroyed;
        internal bool m_destroyQueued;
        string m_name = "";

        public Object() { instanceId = System.Threading.Interlocked.Increment(ref nextId); }

        public string name { get { return NameGet(); } set { NameSet(value); } }
        internal virtual string NameGet() => m_name;
        internal virtual void NameSet(string v) { m_name = v ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        internal static bool IsNull(Object o) => (object)o == null || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : (o == null && m_destroyed);
        public override int GetHashCode() => instanceId;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---------- Destroy ----------
        static readonly List<Object> destroyNow = new List<Object>();
        static readonly List<KeyValuePair<float, Object>> destroyLater = new List<KeyValuePair<float, Object>>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (t <= 0f)
            {
                if (obj.m_destroyQueued) return;
                obj.m_destroyQueued = true;
                destroyNow.Add(obj);
            }
            else destroyLater.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj) || obj is Transform) return;
            DestroyNow(obj);
            Compact();
        }

        /// <summary>
        /// Does nothing in this stub, so the call has no effect; in Unity the object is kept
        /// through scene loads by being moved into a separate scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>End of frame: runs the destroys that are due (and those they cause).</summary>
        internal static void ProcessDestroys()
        {
            bool any = false;
            for (int guard = 0; guard < 100; guard++)
            {
                var due = new List<Object>(destroyNow);
                destroyNow.Clear();
                for (int i = destroyLater.Count - 1; i >= 0; i--)
                    if (destroyLater[i].Key <= Time.time) { due.Add(destroyLater[i].Value); destroyLater.RemoveAt(i); }
                if (due.Count == 0) break;
                any = true;
                foreach (var o in due) DestroyNow(o);
            }
            if (any) Compact();
        }

        internal static void ClearDestroyQueues() { destroyNow.Clear(); destroyLater.Clear(); }

        static void DestroyNow(Object o)
        {
            if ((object)o == null || o.m_destroyed) return;
            if (o is GameObject go) DestroyGameObject(go);
            else if (o is Component c)
            {
                if (c is Transform) return;
                DestroyComponent(c);
            }
            else o.m_destroyed = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            // OnDisable for what was live, then OnDestroy (parents first), then detach.
            go.m_beingDestroyed = true;
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (var g in all) g.m_beingDestroyed = true;
            foreach (var g in all)
                foreach (var c in g.components.ToArray())
                    c.RefreshState();
            foreach (var g in all)
                foreach (var c in g.components.ToArray())
                {
                    if (c.m_destroyed) continue;
                    c.OnDestroyed();
                    c.m_destroyed = true;
                }
            foreach (var g in all) g.m_destroyed = true;
            var p = go.transform.m_parent;
            if (p != null) p.m_children.Remove(go.transform);
            go.transform.m_parent = null;
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var ch in go.transform.m_children.ToArray()) Collect(ch.gameObject, into);
        }

        static void DestroyComponent(Component c)
        {
            c.m_beingDestroyed = true;
            c.RefreshState();
            c.OnDestroyed();
            c.m_destroyed = true;
            c.m_gameObject?.components.Remove(c);
        }

        static void Compact()
        {
            GameObject.all.RemoveAll(g => g.m_destroyed);
            MonoBehaviour.all.RemoveAll(b => b.m_destroyed);
        }

        // ---------- Find ----------
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object
        {
            var r = FindObjectsByType<T>(inactive, FindObjectsSortMode.InstanceID);
            return r.Length > 0 ? r[0] : null;
        }
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.all)
            {
                if (go.m_destroyed || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T tg) found.Add(tg);
                foreach (var c in go.components)
                    if (!c.m_destroyed && c is T t) found.Add(t);
            }
            found.Sort((a, b) => a.instanceId.CompareTo(b.instanceId));
            return found.ToArray();
        }

        // ---------- Instantiate ----------
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // Any Object that is neither a GameObject nor a Component is copied here member by
                // member, so non-serialized fields keep their values and reference-type fields
                // point at the same instances as the original's. Unity instead builds the copy
                // from the object's serialized data.
                var copy = (Object)CloneShallow(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyTree(srcGo, null, map, pairs);
            root.name = srcGo.name + "(Clone)";
            Transform rt = root.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (pos.HasValue) rt.SetPositionAndRotation(pos.Value, rot.Value);
            else if (parent != null && worldStays) rt.SetPositionAndRotation(srcGo.transform.position, srcGo.transform.rotation);
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            if (srcGo.m_activeSelf) root.SetActive(true);
            return map[original];
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            // The root is built inactive and activated at the end, so Awake sees every field copied.
            var go = new GameObject(src.name, parent == null ? false : src.m_activeSelf);
            go.tag = src.tag; go.layer = src.layer; go.hideFlags = src.hideFlags;
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            map[st] = t;
            if (parent != null) { t.m_parent = parent; parent.m_children.Add(t); }
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_gameObject = go;
                go.components.Add(nc);
                if (nc is MonoBehaviour mb) MonoBehaviour.all.Add(mb);
                map[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (var ch in st.m_children) CopyTree(ch.gameObject, t, map, pairs);
            return go;
        }

        static readonly Assembly engineAssembly = typeof(Object).Assembly;

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).m_enabled = sb.m_enabled;
            dst.hideFlags = src.hideFlags;
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == engineAssembly;
                // Engine components (UnityEngine.*) copy all their state; other packages' bases keep fresh state.
                if (engine && (t.Namespace == null || !t.Namespace.StartsWith("UnityEngine"))) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral || f.IsNotSerialized) continue;
                    if (!engine && !IsSerializedField(f)) continue;
                    object v = f.GetValue(src);
                    if (CopyValue(v, f.FieldType, map, engine, 0, out object nv)) f.SetValue(dst, nv);
                }
            }
        }

        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (f.IsDefined(typeof(CompilerGeneratedAttribute), false)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false);
        }

        static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.Assembly == engineAssembly) return t.IsValueType;
            if (t.IsGenericType || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable;
        }

        // Copies a field value as Unity's serializer would; false means "leave the field as constructed".
        static bool CopyValue(object v, Type ft, Dictionary<Object, Object> map, bool engine, int depth, out object result)
        {
            result = v;
            if (v == null) return engine || IsSerializableType(ft);
            Type t = v.GetType();
            if (v is Object o) { result = map.TryGetValue(o, out var m) ? m : o; return true; }
            if (t.IsPrimitive || t.IsEnum || v is string) return true;
            if (!engine && !IsSerializableType(ft)) return false;
            if (depth > 8) return false;
            if (v is Array arr && t.GetArrayRank() == 1)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (CopyValue(arr.GetValue(i), t.GetElementType(), map, engine, depth + 1, out object e)) na.SetValue(e, i);
                result = na;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v)
                    nl.Add(CopyValue(e, et, map, engine, depth + 1, out object ne) ? ne : null);
                result = nl;
                return true;
            }
            if (t.Assembly == engineAssembly || engine) return true;   // engine structs by value, engine refs shared
            if (!t.IsSerializable) return false;
            object copy = RuntimeHelpers.GetUninitializedObject(t);
            for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    object fv = f.GetValue(v);
                    f.SetValue(copy, IsSerializedField(f) && CopyValue(fv, f.FieldType, map, false, depth + 1, out object nv) ? nv : fv);
                }
            result = copy;
            return true;
        }

        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object CloneShallow(Object o)
        {
            var c = (Object)memberwiseClone.Invoke(o, null);
            c.instanceId = System.Threading.Interlocked.Increment(ref nextId);
            c.m_destroyQueued = false;
            return c;
        }
    }
}
