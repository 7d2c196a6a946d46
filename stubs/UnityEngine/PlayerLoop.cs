// Stands in for Unity's player loop: frames, messages, coroutines, Invoke, Time, [RuntimeInitializeOnLoadMethod].
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static partial class PlayerLoop
    {
        /// <summary>Set by the physics stand-in; run in each fixed step right after FixedUpdate.</summary>
        internal static Action<float> physicsStep;
        /// <summary>Other parts clear their own state here on Reset.</summary>
        internal static Action resetHooks;
        /// <summary>If set (by the IMGUI stand-in), runs the OnGUI pass: it calls the given action once per GUI event.</summary>
        internal static Action<Action> guiRunner;

        static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<InvokeRec> invokes = new List<InvokeRec>();
        static readonly MainThreadContext context = new MainThreadContext();
        static int fixedCount;
        static bool inEndOfFrame;
        internal static Assembly gameAssembly;
        internal static string[] commandLine = new string[0];

        public static int Run(Assembly game, string[] args)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                commandLine = args ?? new string[0];
                BootInner(game);
                var sw = Stopwatch.StartNew();
                // Frames are paced at a fixed 60 per second in this stub, while Unity's player
                // follows Application.targetFrameRate and the vSync setting.
                const double frame = 1.0 / 60.0;
                double last = 0, next = 0;
                bool first = true;
                while (!Application.s_quitRequested)
                {
                    double now = sw.Elapsed.TotalSeconds;
                    float dt = first ? (float)frame : (float)(now - last);
                    first = false;
                    last = now;
                    try { Frame(dt); }
                    catch (Exception e) { Debug.LogException(e); }
                    if (Application.s_quitRequested) break;
                    next += frame;
                    double wait = next - sw.Elapsed.TotalSeconds;
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                    else if (wait < -0.25) next = sw.Elapsed.TotalSeconds;
                }
                Shutdown();
                return Application.s_exitCode;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                Console.Out.Flush();
            }
        }

        /// <summary>For in-process tests: runs the game's init methods, no frames.</summary>
        public static void Boot(Assembly game)
        {
            WithContext(() => BootInner(game));
        }

        /// <summary>For in-process tests: runs frames unpaced, Time advancing by 1/60 s each.
        /// A frame that calls Application.Quit ends the stepping and quits as the player does (OnApplicationQuit, objects destroyed).</summary>
        public static void Step(int frames = 1)
        {
            WithContext(() =>
            {
                for (int i = 0; i < frames && !Application.s_quitRequested; i++)
                {
                    Frame(1f / 60f);
                    if (Application.s_quitRequested) Shutdown();
                }
            });
        }

        /// <summary>True once Application.Quit was called (until Reset).</summary>
        public static bool quitRequested => Application.s_quitRequested;

        /// <summary>Destroys every object and clears engine state (time, input, quit flag...).</summary>
        public static void Reset()
        {
            WithContext(() =>
            {
                // Game code may make objects in OnDisable/OnDestroy: a few passes, then whatever is left is dropped as destroyed.
                for (int pass = 0; pass < 4 && GameObject.all.Count > 0; pass++)
                    foreach (var go in GameObject.all.ToArray())
                        if (!go.m_destroyed && go.transform.m_parent == null) Object.DestroyImmediate(go);
                foreach (var go in GameObject.all)
                {
                    go.m_destroyed = true;
                    foreach (var c in go.components) c.m_destroyed = true;
                }
                GameObject.all.Clear();
                MonoBehaviour.all.Clear();
                startQueue.Clear();
                coroutines.Clear();
                invokes.Clear();
                Object.ClearDestroyQueues();
                while (context.queue.TryDequeue(out _)) { }
                Time.ResetTime();
                fixedCount = 0;
                Input.ResetInput();
                Application.ResetApp();
                Screen.ResetScreen();
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                GUIUtility.keyboardControl = 0;
                PlayerPrefs.DropCache();
                try { resetHooks?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            });
        }

        static void WithContext(Action a)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            context.mainThread = Thread.CurrentThread.ManagedThreadId;
            try { a(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        static void BootInner(Assembly game)
        {
            gameAssembly = game;
            context.mainThread = Thread.CurrentThread.ManagedThreadId;
            Time.StartClock();
            var found = new List<KeyValuePair<int, MethodInfo>>();
            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || m.GetParameters().Length != 0) continue;
                    found.Add(new KeyValuePair<int, MethodInfo>(LoadOrder(a.loadType), m));
                }
            foreach (var kv in found.OrderBy(k => k.Key))
            {
                try { kv.Value.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static int LoadOrder(RuntimeInitializeLoadType t)
        {
            switch (t)
            {
                case RuntimeInitializeLoadType.SubsystemRegistration: return 0;
                case RuntimeInitializeLoadType.AfterAssembliesLoaded: return 1;
                case RuntimeInitializeLoadType.BeforeSplashScreen: return 2;
                case RuntimeInitializeLoadType.BeforeSceneLoad: return 3;
                default: return 4;
            }
        }

        static void Frame(float realDelta)
        {
            Time.BeginFrame(realDelta);
            Input.BeginFrame();
            // Fixed steps.
            for (int guard = 0; guard < 50 && Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-5f; guard++)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                fixedCount++;
                Time.s_inFixed = true;
                try
                {
                    Broadcast("FixedUpdate");
                    try { physicsStep?.Invoke(Time.fixedDeltaTime); }
                    catch (Exception e) { Debug.LogException(e); }
                    RunCoroutines(WaitKind.Fixed);
                }
                finally { Time.s_inFixed = false; }
            }
            RunStarts();
            Broadcast("Update");
            RunPosted();
            RunInvokes();
            RunCoroutines(WaitKind.Frame);
            Broadcast("LateUpdate");
            RunGUI();
            inEndOfFrame = true;
            try { RunCoroutines(WaitKind.EndOfFrame); }
            finally { inEndOfFrame = false; }
            try { Object.ProcessDestroys(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void Shutdown()
        {
            foreach (var mb in MonoBehaviour.all.ToArray())
                if (!mb.m_destroyed && mb.m_awoken && mb.gameObject.activeInHierarchy) Call(mb, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var go in GameObject.all.ToArray())
                if (!go.m_destroyed && go.transform.m_parent == null) Object.DestroyImmediate(go);
            PlayerPrefs.Save();
        }

        internal static void QueueStart(MonoBehaviour mb) => startQueue.Add(mb);

        static void RunStarts()
        {
            for (int guard = 0; guard < 100 && startQueue.Count > 0; guard++)
            {
                var q = startQueue.ToArray();
                startQueue.Clear();
                foreach (var mb in q)
                {
                    mb.m_startQueued = false;
                    if (mb.m_destroyed || mb.m_started || !mb.m_live) continue;
                    mb.m_started = true;
                    Call(mb, "Start");
                }
            }
        }

        /// <summary>Per-frame messages reach the newest behaviours first, as Unity does for behaviours of the same execution order.</summary>
        static void Broadcast(string message)
        {
            var live = MonoBehaviour.all.ToArray();
            Array.Reverse(live);
            foreach (var mb in live)
                if (mb.m_live && mb.m_started && !mb.m_destroyed) Call(mb, message);
        }

        static void RunGUI()
        {
            var list = MonoBehaviour.all.Where(mb => mb.m_live && mb.m_started && !mb.m_destroyed && FindMethod(mb.GetType(), "OnGUI", 0) != null).ToArray();
            if (list.Length == 0) return;
            Action pass = () => { foreach (var mb in list) if (mb.m_live && !mb.m_destroyed) Call(mb, "OnGUI"); };
            try
            {
                if (guiRunner != null) guiRunner(pass);
                else pass();
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---------- messages ----------
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>A message method by name: any visibility, declared on the type or a base below MonoBehaviour.</summary>
        internal static MethodInfo FindMethod(Type type, string name, int args)
        {
            var key = (type, name, args);
            lock (methods)
            {
                if (methods.TryGetValue(key, out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length == args && !mi.IsGenericMethodDefinition) { m = mi; break; }
                    if (m != null) break;
                }
                methods[key] = m;
                return m;
            }
        }

        internal static void Call(MonoBehaviour mb, string message)
        {
            var m = FindMethod(mb.GetType(), message, 0);
            if (m != null) Invoke(mb, m, null);
        }

        static void Invoke(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try
            {
                object r = m.Invoke(mb, args);
                if (r is IEnumerator e && !mb.m_destroyed && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Calls a message on every enabled MonoBehaviour of go, with arg if the method takes one.</summary>
        internal static void SendMessage(GameObject go, string method, object arg)
        {
            // When no component on the object has the method, nothing happens here. Unity's
            // SendMessage, by default, logs an error when it finds no receiver.
            if (Object.IsNull(go)) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed || !mb.m_enabled || !mb.m_awoken) continue;
                var m1 = FindMethod(mb.GetType(), method, 1);
                if (m1 != null && (arg == null ? !m1.GetParameters()[0].ParameterType.IsValueType : m1.GetParameters()[0].ParameterType.IsInstanceOfType(arg)))
                {
                    Invoke(mb, m1, new[] { arg });
                    continue;
                }
                var m0 = FindMethod(mb.GetType(), method, 0);
                if (m0 != null) Invoke(mb, m0, null);
            }
        }

        // ---------- coroutines ----------
        internal enum WaitKind { Frame, Fixed, EndOfFrame, Coroutine }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines)
                if (co.owner == owner && (routine == null || co.root == routine)) co.done = true;
        }

        static void Advance(Coroutine co)
        {
            for (int guard = 0; guard < 100000 && !co.done; guard++)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (co.done) return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; return; }
                    continue;
                }
                object y = top.Current;
                co.kind = WaitKind.Frame;
                co.readyFrame = Time.frameCount + 1;
                co.until = float.NegativeInfinity;
                co.waitFor = null;
                switch (y)
                {
                    case WaitForSeconds w: co.until = Time.time + w.m_Seconds; break;
                    case WaitForFixedUpdate _: co.kind = WaitKind.Fixed; co.readyFrame = fixedCount + 1; break;
                    case WaitForEndOfFrame _: co.kind = WaitKind.EndOfFrame; co.readyFrame = inEndOfFrame ? Time.frameCount + 1 : Time.frameCount; break;
                    case Coroutine c: if (!c.done) { co.kind = WaitKind.Coroutine; co.waitFor = c; } break;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                }
                return;
            }
        }

        static void RunCoroutines(WaitKind phase)
        {
            if (coroutines.Count == 0) return;
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.m_destroyed || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                bool ready;
                switch (co.kind)
                {
                    case WaitKind.Fixed: ready = phase == WaitKind.Fixed && fixedCount >= co.readyFrame; break;
                    case WaitKind.EndOfFrame: ready = phase == WaitKind.EndOfFrame && Time.frameCount >= co.readyFrame; break;
                    case WaitKind.Coroutine: ready = phase == WaitKind.Frame && co.waitFor.done; break;
                    default: ready = phase == WaitKind.Frame && Time.frameCount >= co.readyFrame && Time.time >= co.until; break;
                }
                if (ready) Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // ---------- Invoke ----------
        sealed class InvokeRec
        {
            public MonoBehaviour mb; public string name; public MethodInfo method; public float time, repeat; public bool cancelled;
        }

        internal static void AddInvoke(MonoBehaviour mb, string name, float delay, float repeat)
        {
            var m = FindMethod(mb.GetType(), name, 0);
            if (m == null) { Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + name + " couldn't be called."); return; }
            invokes.Add(new InvokeRec { mb = mb, name = name, method = m, time = Time.time + Math.Max(0f, delay), repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour mb, string name)
        {
            foreach (var r in invokes) if (r.mb == mb && (name == null || r.name == name)) r.cancelled = true;
        }

        internal static bool IsInvoking(MonoBehaviour mb, string name)
        {
            foreach (var r in invokes) if (!r.cancelled && r.mb == mb && (name == null || r.name == name)) return true;
            return false;
        }

        static void RunInvokes()
        {
            if (invokes.Count == 0) return;
            foreach (var r in invokes.ToArray())
            {
                if (r.cancelled || r.mb.m_destroyed) { r.cancelled = true; continue; }
                if (Time.time < r.time) continue;
                if (r.repeat > 0f) r.time += r.repeat; else r.cancelled = true;
                Invoke(r.mb, r.method, null);
            }
            invokes.RemoveAll(r => r.cancelled);
        }

        // ---------- main-thread continuations (as Unity's synchronization context) ----------
        sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();
            internal int mainThread = -1;
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == mainThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        static void RunPosted()
        {
            int n = context.queue.Count;
            for (int i = 0; i < n && context.queue.TryDequeue(out var item); i++)
            {
                try { item.Key(item.Value); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal PlayerLoop.WaitKind kind;
        internal int readyFrame;
        internal float until;
        internal Coroutine waitFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }
        internal void Stop() { done = true; }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.unscaledTime + waitTime;
                bool wait = Time.unscaledTime < m_until;
                if (!wait) m_until = -1f;
                return wait;
            }
        }
        public override void Reset() { m_until = -1f; }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public static partial class Time
    {
        internal static float s_time, s_fixedTime, s_delta, s_unscaledTime, s_unscaledDelta;
        internal static bool s_inFixed;
        static int s_frameCount;
        static float s_timeScale = 1f;
        static Stopwatch s_clock = Stopwatch.StartNew();

        public static float time => s_inFixed ? s_fixedTime : s_time;
        /// <summary>
        /// This stub returns the same value as time, so it does not restart when a scene loads,
        /// unlike Unity, where it counts from the last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_delta;
        /// <summary>
        /// This stub returns the raw frame delta with no smoothing, unlike Unity, which smooths
        /// deltaTime across recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_delta;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float fixedTime => s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount => s_frameCount;
        public static bool inFixedTimeStep => s_inFixed;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;
        public static double timeAsDouble => time;
        public static float timeScale
        {
            get { return s_timeScale; }
            // This stub rejects only negative values and keeps any value above 100, although the
            // message names the 0 to 100 range that Unity enforces.
            set { if (value < 0f) { Debug.LogError("Time.timeScale is out of range. Needs to be between 0 and 100."); return; } s_timeScale = value; }
        }
        public static int captureFramerate { get; set; }
        public static float captureDeltaTime
        {
            get { return captureFramerate > 0 ? 1f / captureFramerate : 0f; }
            // Only the rounded whole frame rate is stored here, so setting 0.03 gives
            // captureFramerate 33 and then reads back as about 0.0303, unlike Unity, which keeps
            // the float that was set.
            set { captureFramerate = value > 0f ? (int)Math.Round(1f / value) : 0; }
        }

        internal static void StartClock() { }

        internal static void BeginFrame(float realDelta)
        {
            float ud = captureFramerate > 0 ? 1f / captureFramerate : realDelta;
            s_frameCount++;
            s_unscaledDelta = ud;
            s_unscaledTime += ud;
            s_delta = Math.Min(ud, maximumDeltaTime) * s_timeScale;
            s_time += s_delta;
        }

        internal static void ResetTime()
        {
            s_time = s_fixedTime = s_delta = s_unscaledTime = s_unscaledDelta = 0f;
            s_inFixed = false;
            s_frameCount = 0;
            s_timeScale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 1f / 3f;
            captureFramerate = 0;
        }
    }
}
