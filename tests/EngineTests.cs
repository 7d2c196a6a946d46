using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The engine stand-in's object model, player loop, coroutines, transforms and persistence.</summary>
[Collection("engine")]
public class EngineTests
{
    public static readonly List<string> Log = new List<string>();

    public class Probe : MonoBehaviour
    {
        public string tagName = "p";
        void Awake() => Log.Add(tagName + ".Awake");
        void OnEnable() => Log.Add(tagName + ".OnEnable");
        void Start() => Log.Add(tagName + ".Start");
        void Update() => Log.Add(tagName + ".Update@" + Time.frameCount);
        void OnDisable() => Log.Add(tagName + ".OnDisable");
        void OnDestroy() => Log.Add(tagName + ".OnDestroy");
    }

    public class Linked : MonoBehaviour
    {
        public Transform child;
        public GameObject outside;
        public List<Linked> peers = new List<Linked>();
        public int[] numbers = { 1, 2 };
        [SerializeField] float speed;
        float notSerialized = 7f;
        public float Speed { get => speed; set => speed = value; }
        public float NotSerialized { get => notSerialized; set => notSerialized = value; }
    }

    public class Waiter : MonoBehaviour
    {
        public bool flag;
        public IEnumerator Run()
        {
            Log.Add("begin@" + Time.frameCount);
            yield return null;
            Log.Add("null@" + Time.frameCount);
            yield return new WaitForSeconds(0.09f);
            Log.Add("secs@" + Time.frameCount);
            yield return new WaitUntil(() => flag);
            Log.Add("until@" + Time.frameCount);
            yield return StartCoroutine(Inner());
            Log.Add("end@" + Time.frameCount);
        }
        IEnumerator Inner() { yield return new WaitForEndOfFrame(); Log.Add("inner@" + Time.frameCount); }
        void Ping() => Log.Add("ping@" + Time.frameCount);
        void Update() { if (Time.frameCount == 3) throw new InvalidOperationException("boom"); }
    }

    [Serializable]
    public class Slot { public string name; public int count; }

    [Serializable]
    public class SaveData
    {
        public int gold = 150;
        public string look = "r0";
        public List<string> owned = new List<string>();
        public int[] mastery = new int[4];
        public Slot best;
        public List<Slot> slots = new List<Slot>();
        [SerializeField] float hidden;
        public float Hidden { get => hidden; set => hidden = value; }
        [NonSerialized] public int skipped = 3;
    }

    static void Fresh() { PlayerLoop.Reset(); Log.Clear(); }

    [Fact]
    public void DestroyedObjectIsUnityNullOnlyAfterTheFrameEnds()
    {
        Fresh();
        var go = new GameObject("a");
        var p = go.AddComponent<Probe>();
        GameObject none = null;
        Assert.True(none == null);
        Assert.True(go);
        Object.Destroy(go);
        Assert.False(go == null);
        PlayerLoop.Step();
        Assert.True(go == null);
        Assert.False(p);
        Assert.Equal(new[] { "p.Awake", "p.OnEnable", "p.Start", "p.Update@1", "p.OnDisable", "p.OnDestroy" }, Log);
    }

    [Fact]
    public void DelayedDestroyWaitsForItsTime()
    {
        Fresh();
        var go = new GameObject("a");
        Object.Destroy(go, 0.1f);
        PlayerLoop.Step(5);
        Assert.True(go);
        PlayerLoop.Step(2);
        Assert.False(go);
    }

    [Fact]
    public void MessagesFollowUnityOrderThroughActivation()
    {
        Fresh();
        var parent = new GameObject("parent");
        var child = new GameObject("child");
        child.transform.SetParent(parent.transform, false);
        parent.SetActive(false);
        var p = child.AddComponent<Probe>();
        Assert.Empty(Log);                       // inactive: no Awake yet
        parent.SetActive(true);
        Assert.Equal(new[] { "p.Awake", "p.OnEnable" }, Log);
        PlayerLoop.Step();
        Assert.Equal(new[] { "p.Awake", "p.OnEnable", "p.Start", "p.Update@1" }, Log);
        Log.Clear();
        parent.SetActive(false);
        PlayerLoop.Step();
        p.enabled = false;
        parent.SetActive(true);
        p.enabled = true;
        PlayerLoop.Step();
        Assert.Equal(new[] { "p.OnDisable", "p.OnEnable", "p.Update@3" }, Log);
        Assert.Single(Object.FindObjectsByType<Probe>(FindObjectsSortMode.None));
        parent.SetActive(false);
        Assert.Empty(Object.FindObjectsByType<Probe>(FindObjectsSortMode.None));
        Assert.Same(p, Object.FindFirstObjectByType<Probe>(FindObjectsInactive.Include));
    }

    [Fact]
    public void ComponentAddedBetweenFramesStartsBeforeItsFirstUpdate()
    {
        Fresh();
        var go = new GameObject("a");
        PlayerLoop.Step();
        go.AddComponent<Probe>();
        Assert.Equal(new[] { "p.Awake", "p.OnEnable" }, Log);
        PlayerLoop.Step();
        Assert.Equal(new[] { "p.Awake", "p.OnEnable", "p.Start", "p.Update@2" }, Log);
    }

    [Fact]
    public void CoroutinesWaitAndInvokeFiresAndExceptionsAreLogged()
    {
        Fresh();
        var lines = new List<string>();
        Application.LogCallback cb = (m, s, t) => { if (t == LogType.Exception) lines.Add(m); };
        Application.logMessageReceived += cb;
        try
        {
            var w = new GameObject("w").AddComponent<Waiter>();
            w.StartCoroutine(w.Run());
            w.Invoke("Ping", 0.04f);
            PlayerLoop.Step(10);
            w.flag = true;
            PlayerLoop.Step(2);
            Assert.Equal(new[] { "begin@0", "null@1", "ping@3", "secs@7", "until@11", "inner@11", "end@12" }, Log);
            Assert.Single(lines);
            Assert.StartsWith("InvalidOperationException: boom", lines[0]);
        }
        finally { Application.logMessageReceived -= cb; }
    }

    [Fact]
    public void DeactivationStopsCoroutines()
    {
        Fresh();
        var w = new GameObject("w").AddComponent<Waiter>();
        w.StartCoroutine(w.Run());
        w.gameObject.SetActive(false);
        w.gameObject.SetActive(true);
        PlayerLoop.Step(3);
        Assert.Equal(new[] { "begin@0" }, Log);
    }

    [Fact]
    public void InstantiateCopiesHierarchyAndRemapsInnerReferences()
    {
        Fresh();
        var other = new GameObject("other");
        var root = new GameObject("root");
        var kid = new GameObject("kid");
        kid.transform.SetParent(root.transform, false);
        kid.transform.localPosition = new Vector3(1, 2, 3);
        var l = root.AddComponent<Linked>();
        var kl = kid.AddComponent<Linked>();
        l.child = kid.transform; l.outside = other; l.peers.Add(kl); l.Speed = 4f; l.NotSerialized = 9f;
        root.SetActive(false);

        var copy = Object.Instantiate(root);
        Assert.Equal("root(Clone)", copy.name);
        Assert.False(copy.activeSelf);
        var cl = copy.GetComponent<Linked>();
        var ckid = copy.transform.Find("kid");
        Assert.NotSame(kid.transform, ckid);
        Assert.Same(ckid, cl.child);
        Assert.Same(other, cl.outside);
        Assert.Same(ckid.GetComponent<Linked>(), cl.peers[0]);
        Assert.NotSame(l.numbers, cl.numbers);
        Assert.Equal(4f, cl.Speed);
        Assert.Equal(7f, cl.NotSerialized);
        Assert.Equal(new Vector3(1, 2, 3), ckid.localPosition);

        var placed = Object.Instantiate(kid, new Vector3(5, 0, 0), Quaternion.identity);
        Assert.Equal(new Vector3(5, 0, 0), placed.transform.position);
        Assert.True(placed.activeInHierarchy);
    }

    [Fact]
    public void TransformHierarchyMathRoundTrips()
    {
        Fresh();
        var a = new GameObject("a").transform;
        var b = new GameObject("b").transform;
        a.position = new Vector3(10, 0, 0);
        a.rotation = Quaternion.Euler(0, 90, 0);
        a.localScale = new Vector3(2, 2, 2);
        b.SetParent(a, false);
        b.localPosition = new Vector3(0, 0, 1);
        Assert.True(Vector3.Distance(new Vector3(12, 0, 0), b.position) < 1e-4f);
        Assert.True(Vector3.Distance(Vector3.right, b.forward) < 1e-4f);
        Assert.True(Vector3.Distance(new Vector3(0, 0, 1), a.InverseTransformPoint(b.position)) < 1e-4f);
        Assert.True(Vector3.Distance(Vector3.forward, a.InverseTransformDirection(Vector3.right)) < 1e-4f);
        b.SetParent(null, true);
        Assert.True(Vector3.Distance(new Vector3(12, 0, 0), b.position) < 1e-4f);
        Assert.True(Vector3.Distance(new Vector3(2, 2, 2), b.localScale) < 1e-4f);
        b.SetParent(a, true);
        Assert.True(b.IsChildOf(a) && !a.IsChildOf(b));
        Assert.Same(b, a.GetChild(0));
        Assert.Same(b, a.Find("b"));
        var e = Quaternion.Euler(30, 45, 60).eulerAngles;
        Assert.True(Vector3.Distance(new Vector3(30, 45, 60), e) < 1e-3f);
        a.rotation = Quaternion.identity;
        a.Rotate(0, 90, 0);
        Assert.True(Vector3.Distance(Vector3.right, a.forward) < 1e-4f);
    }

    [Fact]
    public void GetComponentFindsInterfacesParentsAndRequiredComponents()
    {
        Fresh();
        var root = new GameObject("root");
        var kid = new GameObject("kid");
        kid.transform.SetParent(root.transform);
        var s = root.AddComponent<Needy>();
        Assert.NotNull(root.GetComponent<Probe>());
        Assert.Same(s, kid.GetComponentInParent<IFace>());
        Assert.Same(s, root.GetComponentInChildren<IFace>());
        kid.AddComponent<Needy>();
        kid.SetActive(false);
        Assert.Single(root.GetComponentsInChildren<Needy>());
        Assert.Equal(2, root.GetComponentsInChildren<Needy>(true).Length);
    }

    public interface IFace { }
    [RequireComponent(typeof(Probe))]
    public class Needy : MonoBehaviour, IFace { }

    [Fact]
    public void PlayerPrefsAndJsonUtilityRoundTrip()
    {
        Fresh();
        string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string dir = Path.Combine(Path.GetTempPath(), "enginetest-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            PlayerPrefs.SetInt("i", 3); PlayerPrefs.SetFloat("f", 0.5f); PlayerPrefs.SetString("s", "hé");
            PlayerPrefs.Save();
            PlayerLoop.Reset();
            Assert.Equal(3, PlayerPrefs.GetInt("i", 0));
            Assert.Equal(0.5f, PlayerPrefs.GetFloat("f", 0f));
            Assert.Equal("hé", PlayerPrefs.GetString("s", ""));
            Assert.Equal(7, PlayerPrefs.GetInt("missing", 7));
            Assert.Equal(1, PlayerPrefs.GetInt("f", 1));   // wrong type reads the default
            Assert.StartsWith(dir, Application.persistentDataPath);

            var d = new SaveData { gold = 42, best = new Slot { name = "x", count = 2 }, skipped = 9 };
            d.owned.Add("hat"); d.mastery[2] = 5; d.slots.Add(new Slot { name = "y", count = 1 }); d.Hidden = 1.25f;
            string json = JsonUtility.ToJson(d);
            Assert.DoesNotContain("skipped", json);
            var r = JsonUtility.FromJson<SaveData>(json);
            Assert.Equal(42, r.gold); Assert.Equal("r0", r.look); Assert.Equal(new[] { "hat" }, r.owned);
            Assert.Equal(new[] { 0, 0, 5, 0 }, r.mastery); Assert.Equal("x", r.best.name); Assert.Equal(1, r.slots[0].count);
            Assert.Equal(1.25f, r.Hidden); Assert.Equal(3, r.skipped);
            var partial = JsonUtility.FromJson<SaveData>("{\"gold\":7}");
            Assert.Equal(7, partial.gold); Assert.Equal("r0", partial.look);
            Assert.Throws<ArgumentException>(() => JsonUtility.FromJson<SaveData>("{oops"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            PlayerLoop.Reset();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void InputSimulationLastsOneFrameForDown()
    {
        Fresh();
        Input.SimulateKey(KeyCode.W, true);
        Assert.False(Input.GetKey(KeyCode.W));
        PlayerLoop.Step();
        Assert.True(Input.GetKeyDown(KeyCode.W));
        Assert.Equal(1f, Input.GetAxisRaw("Vertical"));
        PlayerLoop.Step();
        Assert.False(Input.GetKeyDown(KeyCode.W));
        Assert.True(Input.GetKey(KeyCode.W));
        Input.SimulateKey(KeyCode.W, false);
        PlayerLoop.Step();
        Assert.True(Input.GetKeyUp(KeyCode.W));
        Assert.Equal(0f, Input.GetAxisRaw("Vertical"));
    }

    [Fact]
    public void QuitEndsRunWithExitCodeZero()
    {
        Fresh();
        Assert.Equal(0, PlayerLoop.Run(typeof(EngineTests).Assembly, new string[0]));
        Assert.Contains("boot", Log);
        Assert.Contains("quit", Log);
    }

    public class Quitter : MonoBehaviour
    {
        void Update() { if (Time.frameCount == 2) Application.Quit(); }
        void OnApplicationQuit() => Log.Add("quit");
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void BootHook()
    {
        // Only the Run test boots this assembly.
        Log.Add("boot");
        new GameObject("q").AddComponent<Quitter>();
    }
}
