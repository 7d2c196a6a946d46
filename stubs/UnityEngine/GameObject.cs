// Stands in for UnityEngine's GameObject, Component, Transform, Behaviour and MonoBehaviour (object model and lifecycle).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_beingDestroyed;
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool active)
        {
            this.name = name;
            m_activeSelf = active;
            all.Add(this);
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            this.components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.gameObject.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            m_activeSelf = value;
            Propagate(this);
        }

        /// <summary>Brings every component of the hierarchy in line with its active state (Awake/OnEnable/OnDisable).</summary>
        internal static void Propagate(GameObject go)
        {
            bool active = go.activeInHierarchy;
            foreach (var c in go.components.ToArray())
            {
                if (c.m_destroyed) continue;
                c.RefreshState();
                if (!active && c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (var ch in go.transform.m_children.ToArray())
                if (ch.gameObject.m_activeSelf) Propagate(ch.gameObject);
        }

        // ---------- components ----------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) { Debug.LogError("AddComponent: cannot add " + type.Name); return null; }
            if (type == typeof(Transform)) return m_transform;
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            // No DisallowMultipleComponent check is made here. A second copy of such a component
            // is still added, whereas Unity logs an error and adds none.
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.all.Add(mb);
            c.RefreshState();
            return c;
        }

        public T GetComponent<T>() => Comps.First<T>(this);
        public Component GetComponent(Type t) => (Component)Comps.First(this, t);
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); Comps.Collect(this, l); return l.ToArray(); }
        public void GetComponents<T>(List<T> into) { into.Clear(); Comps.Collect(this, into); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Comps.InChildren<T>(this, includeInactive);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Comps.AllInChildren(this, includeInactive, l); return l.ToArray(); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Comps.InParent<T>(this, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy) Comps.Collect(t.gameObject, l);
            return l.ToArray();
        }

        public static GameObject Find(string name)
        {
            // Only each object's own name is compared, so a name containing '/' never matches in
            // this stub. Unity reads such a name as a path down the hierarchy.
            foreach (var g in all)
                if (!g.m_destroyed && g.activeInHierarchy && g.name == name) return g;
            return null;
        }
        public static GameObject FindWithTag(string tag)
        {
            // There is no list of defined tags, so a tag that is not defined gives null in this
            // stub, unlike Unity, which throws.
            foreach (var g in all)
                if (!g.m_destroyed && g.activeInHierarchy && g.tag == tag) return g;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var l = new List<GameObject>();
            // A tag that is not defined gives an empty array here, while Unity throws for it.
            foreach (var g in all)
                if (!g.m_destroyed && g.activeInHierarchy && g.tag == tag) l.Add(g);
            return l.ToArray();
        }

        public void SendMessage(string method, object value = null) => PlayerLoop.SendMessage(this, method, value);
    }

    static class Comps
    {
        internal static T First<T>(GameObject go)
        {
            foreach (var c in go.components)
                if (!c.m_destroyed && c is T t) return t;
            return default(T);
        }
        internal static object First(GameObject go, Type type)
        {
            foreach (var c in go.components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        internal static void Collect<T>(GameObject go, List<T> into)
        {
            foreach (var c in go.components)
                if (!c.m_destroyed && c is T t) into.Add(t);
        }
        internal static T InChildren<T>(GameObject go, bool inactive)
        {
            if (!inactive && !go.activeInHierarchy) return default(T);
            var r = First<T>(go);
            if (r != null) return r;
            foreach (var ch in go.transform.m_children)
            {
                r = InChildren<T>(ch.gameObject, inactive);
                if (r != null) return r;
            }
            return default(T);
        }
        internal static void AllInChildren<T>(GameObject go, bool inactive, List<T> into)
        {
            if (!inactive && !go.activeInHierarchy) return;
            Collect(go, into);
            foreach (var ch in go.transform.m_children) AllInChildren(ch.gameObject, inactive, into);
        }
        internal static T InParent<T>(GameObject go, bool inactive)
        {
            for (Transform t = go.transform; t != null; t = t.m_parent)
            {
                if (!inactive && !t.gameObject.activeInHierarchy) continue;
                var r = First<T>(t.gameObject);
                if (r != null) return r;
            }
            return default(T);
        }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException(string m) : base(m) { }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_beingDestroyed;
        internal bool m_engineOn;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        internal override string NameGet() => m_gameObject != null ? m_gameObject.name : "";
        internal override void NameSet(string v) { if (m_gameObject != null) m_gameObject.name = v; }
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        public bool CompareTag(string t) => m_gameObject.tag == t;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => m_gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => m_gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> into) => m_gameObject.GetComponents(into);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null) => PlayerLoop.SendMessage(m_gameObject, method, value);

        // Hooks for engine components (colliders, cameras...): on when active and enabled, off otherwise.
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }
        internal virtual void EngineDestroy() { }
        /// <summary>The component's own switch (Behaviour.enabled, Collider.enabled); override and call RefreshState on change.</summary>
        internal virtual bool EngineEnabledSelf => true;

        /// <summary>Calls the hooks/messages that the current active/enabled state calls for.</summary>
        internal virtual void RefreshState()
        {
            bool want = !m_destroyed && GoLive && EngineEnabledSelf;
            if (want == m_engineOn) return;
            m_engineOn = want;
            try { if (want) EngineEnable(); else EngineDisable(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>The GameObject is active in the hierarchy and neither it nor this component is being destroyed.</summary>
        internal bool GoLive => !m_beingDestroyed && m_gameObject != null && !m_gameObject.m_beingDestroyed && m_gameObject.activeInHierarchy;

        internal virtual void OnDestroyed()
        {
            try { EngineDestroy(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get { return m_enabled; }
            set { if (m_enabled == value) return; m_enabled = value; if (!m_destroyed) RefreshState(); }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
        internal override bool EngineEnabledSelf => m_enabled;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        internal bool m_awoken, m_started, m_live, m_startQueued;
        public bool useGUILayout { get; set; } = true;

        public static void print(object message) => Debug.Log(message);

        internal override void RefreshState()
        {
            if (m_destroyed) return;
            bool active = GoLive;
            if (active && !m_awoken)
            {
                m_awoken = true;
                PlayerLoop.Call(this, "Awake");
                if (m_destroyed || !GoLive) return;
            }
            bool want = active && m_enabled;
            if (want == m_live) return;
            m_live = want;
            if (want)
            {
                PlayerLoop.Call(this, "OnEnable");
                if (!m_started && !m_startQueued && m_live) { m_startQueued = true; PlayerLoop.QueueStart(this); }
            }
            else PlayerLoop.Call(this, "OnDisable");
        }

        internal override void OnDestroyed()
        {
            StopAllCoroutines();
            CancelInvoke();
            if (m_awoken) PlayerLoop.Call(this, "OnDestroy");
            base.OnDestroyed();
        }

        // ---------- coroutines and Invoke (run by PlayerLoop) ----------
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine);
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = PlayerLoop.FindMethod(GetType(), methodName, 0);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { PlayerLoop.StopCoroutines(this, routine); }
        public void StopAllCoroutines() { PlayerLoop.StopCoroutines(this, null); }

        public void Invoke(string methodName, float time) => PlayerLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => PlayerLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => PlayerLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => PlayerLoop.IsInvoking(this, methodName);
    }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            // A root transform has no sibling order in this stub: this call does nothing for it
            // and GetSiblingIndex gives 0. Unity orders root objects within their scene.
            if (m_parent == null) return;
            var l = m_parent.m_children; l.Remove(this); l.Insert(Math.Max(0, Math.Min(i, l.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value.normalized; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }
        public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { m_localRotation = Quaternion.Euler(value); } }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).normalized; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale
        {
            // Scales are multiplied axis by axis and rotation is ignored. Under a rotated parent
            // with non-uniform scale this differs from Unity, which takes the value from the world
            // matrix and so shows the skew.
            get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { m_localPosition = p; localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

        public Vector3 TransformPoint(Vector3 p)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                p = t.m_localPosition + t.m_localRotation * Vector3.Scale(t.m_localScale, p);
            return p;
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale) : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null;
            if (ReferenceEquals(p, m_parent)) return;
            for (Transform t = p; t != null; t = t.m_parent)
                if (t == this) { Debug.LogError("Cannot parent a transform to itself or its child."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (!gameObject.m_destroyed && !gameObject.m_beingDestroyed && gameObject.m_activeSelf) GameObject.Propagate(gameObject);
        }
        public void DetachChildren() { foreach (var c in m_children.ToArray()) c.SetParent(null, true); }

        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.m_children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        public bool IsChildOf(Transform p)
        {
            if (p == null) return false;
            for (Transform t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public void Translate(Vector3 v) => Translate(v, Space.Self);
        public void Translate(Vector3 v, Space s) { position += s == Space.Self ? TransformDirection(v) : v; }
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space s)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (s == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space s) => Rotate(new Vector3(x, y, z), s);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space s)
        {
            if (s == Space.Self) localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }
}
