// Stands in for UnityEngine's Application, Screen, QualitySettings, Cursor, Debug, PlayerPrefs, JsonUtility, Resources, ScriptableObject and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

#pragma warning disable SYSLIB0050
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    public static partial class Application
    {
        internal static bool s_quitRequested;
        internal static int s_exitCode;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        /// <summary>
        /// These four values are fixed here, whereas Unity reports the real editor, play, focus and
        /// batch-mode state.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; internal set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string companyName { get; internal set; } = "DefaultCompany";
        public static string productName { get; internal set; } = "Game";
        public static string identifier => "com." + companyName + "." + productName;
        /// <summary>
        /// The language is always English in this stub, unlike Unity, which reports the operating
        /// system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;

        /// <summary>
        /// Only the three desktop player values can come back here; Unity also reports editor,
        /// mobile and web platforms.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        /// <summary>($XDG_CONFIG_HOME or ~/.config)/unity3d/companyName/productName, created on first use, as the Linux player.</summary>
        public static string persistentDataPath
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                string p = Path.Combine(root, "unity3d", companyName, productName);
                try { Directory.CreateDirectory(p); } catch (Exception) { }
                return p;
            }
        }
        /// <summary>
        /// This is the folder of the running assembly, not a separate data folder beside the
        /// executable as in a Unity player.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory;
        public static string temporaryCachePath => Path.GetTempPath();

        public static void Quit() => Quit(0);
        /// <summary>
        /// Quitting only records the request and the exit code in this stub; Unity ends the player
        /// itself.
        /// </summary>
        public static void Quit(int exitCode) { s_exitCode = exitCode; s_quitRequested = true; }

        /// <summary>There is no browser here: the address is printed.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void RaiseLog(string message, string stack, LogType type)
        {
            var h = logMessageReceived;
            if (h == null) return;
            try { h(message, stack, type); } catch (Exception) { }
        }

        internal static void ResetApp() { s_quitRequested = false; s_exitCode = 0; targetFrameRate = -1; }
    }

    public enum SystemLanguage { English = 10 }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static partial class Screen
    {
        static int s_width = 1280, s_height = 720;
        public static int width => s_width;
        public static int height => s_height;
        /// <summary>
        /// The density is a fixed 96 here, unlike Unity, which reads it from the display.
        /// </summary>
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static bool fullScreen
        {
            get { return fullScreenMode != FullScreenMode.Windowed; }
            set { fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }
        /// <summary>No display is attached: the current resolution is the window's.</summary>
        public static Resolution currentResolution => new Resolution { width = s_width, height = s_height, refreshRate = 60 };
        /// <summary>
        /// Only the current window size is listed, whereas Unity lists the display's supported
        /// modes.
        /// </summary>
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, FullScreenMode mode) { s_width = Math.Max(1, w); s_height = Math.Max(1, h); fullScreenMode = mode; }
        public static void SetResolution(int w, int h, bool full) => SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        internal static void ResetScreen() { s_width = 1280; s_height = 720; fullScreenMode = FullScreenMode.Windowed; }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static partial class Debug
    {
        static readonly object gate = new object();
        /// <summary>
        /// This is always false here, unlike Unity, where development builds report true.
        /// </summary>
        public static bool isDebugBuild => false;

        static void Write(string msg, string stack, LogType type)
        {
            lock (gate)
            {
                Console.Out.WriteLine(msg);
                Console.Out.Flush();
            }
            Application.RaiseLog(msg, stack ?? "", type);
        }
        static string Str(object o) => o == null ? "Null" : o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o.ToString();

        public static void Log(object message) => Write(Str(message), null, LogType.Log);
        /// <summary>
        /// The context object is ignored in this stub; Unity uses it to point at the object in the
        /// editor.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(Str(message), null, LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Write(Str(message), null, LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Write(e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace, e.StackTrace, LogType.Exception);
        }
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void Assert(bool condition) { if (!condition) Write("Assertion failed", null, LogType.Assert); }
        public static void Assert(bool condition, object message) { if (!condition) Write("Assertion failed: " + Str(message), null, LogType.Assert); }
        /// <summary>
        /// The drawing calls have empty bodies here, so nothing is drawn; Unity draws these lines
        /// in the editor views.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0f) { }
    }

    /// <summary>Key/value settings kept in a file ("prefs.json") in persistentDataPath.</summary>
    public static partial class PlayerPrefs
    {
        /// <summary>
        /// Values are kept as JSON in "prefs.json" here, unlike the Unity Linux player, which keeps
        /// them in an XML file named prefs.
        /// </summary>
        static Dictionary<string, object> s_values;
        static string s_path;
        static readonly object gate = new object();

        static Dictionary<string, object> Values
        {
            get
            {
                string path = Path.Combine(Application.persistentDataPath, "prefs.json");
                if (s_values != null && s_path == path) return s_values;
                s_path = path;
                s_values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(path))
                    {
                        var doc = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
                        if (doc != null)
                            foreach (var kv in doc)
                            {
                                if (!(kv.Value is JsonObject e)) continue;
                                string type = (string)e["type"];
                                JsonNode v = e["value"];
                                if (type == "int") s_values[kv.Key] = (int)v;
                                else if (type == "float") s_values[kv.Key] = (float)v;
                                else s_values[kv.Key] = (string)v ?? "";
                            }
                    }
                }
                catch (Exception ex) { Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + ex.Message); }
                return s_values;
            }
        }

        public static void SetInt(string key, int value) { lock (gate) Values[key] = value; }
        public static void SetFloat(string key, float value) { lock (gate) Values[key] = value; }
        public static void SetString(string key, string value) { lock (gate) Values[key] = value ?? ""; }
        public static int GetInt(string key, int defaultValue = 0) { lock (gate) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { lock (gate) return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (gate) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static bool HasKey(string key) { lock (gate) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (gate) Values.Remove(key); }
        public static void DeleteAll() { lock (gate) Values.Clear(); }

        public static void Save()
        {
            lock (gate)
            {
                if (s_values == null) return;
                var doc = new JsonObject();
                foreach (var kv in s_values)
                {
                    string type = kv.Value is int ? "int" : kv.Value is float ? "float" : "string";
                    JsonNode v = kv.Value is int i ? JsonValue.Create(i) : kv.Value is float f ? JsonValue.Create(float.IsFinite(f) ? f : 0f) : JsonValue.Create((string)kv.Value);
                    doc[kv.Key] = new JsonObject { ["type"] = type, ["value"] = v };
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(s_path));
                    string tmp = s_path + ".tmp";
                    File.WriteAllText(tmp, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                    File.Move(tmp, s_path, true);
                }
                catch (Exception ex) { Debug.LogWarning("PlayerPrefs: could not write " + s_path + ": " + ex.Message); }
            }
        }

        /// <summary>Forgets the values in memory (unsaved changes too); the next read loads the file.</summary>
        internal static void DropCache() { lock (gate) { s_values = null; s_path = null; } }
    }

    /// <summary>Unity's JSON: public and [SerializeField] fields, arrays, lists and [Serializable] classes.</summary>
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var node = Write(obj, obj.GetType(), 0);
            return node.ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            JsonObject root = Parse(json);
            object obj = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
            Fill(obj, root, 0);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            Fill(objectToOverwrite, Parse(json), 0);
        }

        static JsonObject Parse(string json)
        {
            try
            {
                return JsonNode.Parse(json, null, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }) as JsonObject
                    ?? throw new ArgumentException("JSON must represent an object type.");
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType) && b != typeof(Object) && b != typeof(Component) && b != typeof(Behaviour) && b != typeof(MonoBehaviour) && b != typeof(ScriptableObject); b = b.BaseType)
                chain.Insert(0, b);
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Object.IsSerializedField(f) && Supported(f.FieldType)) yield return f;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || IsList(t))
            {
                if (t.IsArray && t.GetArrayRank() != 1) return false;
                var e = ElementType(t);
                return !e.IsArray && !IsList(e) && Supported(e);
            }
            if (t.IsAbstract || t.IsInterface || t.IsGenericType || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        static JsonNode Write(object v, Type t, int depth)
        {
            if (t.IsEnum) return JsonValue.Create(Convert.ToInt64(v));
            if (t == typeof(string)) return JsonValue.Create((string)v ?? "");
            if (t == typeof(bool)) return JsonValue.Create((bool)v);
            if (t == typeof(float)) { float f = (float)v; return float.IsFinite(f) ? JsonValue.Create(f) : JsonValue.Create(0f); }
            if (t == typeof(double)) { double d = (double)v; return double.IsFinite(d) ? JsonValue.Create(d) : JsonValue.Create(0.0); }
            if (t == typeof(char)) return JsonValue.Create((int)(char)v);
            if (t.IsPrimitive) return JsonValue.Create(Convert.ToDecimal(v, CultureInfo.InvariantCulture));
            if (typeof(Object).IsAssignableFrom(t)) return new JsonObject { ["instanceID"] = v is Object o && o ? o.GetInstanceID() : 0 };
            if (t.IsArray || IsList(t))
            {
                var arr = new JsonArray();
                if (v != null && depth < 10)
                    foreach (var e in (IEnumerable)v) arr.Add(Write(e ?? DefaultOf(ElementType(t)), ElementType(t), depth + 1));
                return arr;
            }
            var obj = new JsonObject();
            if (depth >= 10) return obj;
            if (v == null) v = DefaultOf(t);
            if (v == null) return obj;
            foreach (var f in Fields(t)) obj[f.Name] = Write(f.GetValue(v), f.FieldType, depth + 1);
            return obj;
        }

        static object DefaultOf(Type t)
        {
            if (t == typeof(string)) return "";
            if (typeof(Object).IsAssignableFrom(t)) return null;
            try { return t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true); }
            catch (Exception) { return null; }
        }

        static void Fill(object obj, JsonObject json, int depth)
        {
            foreach (var f in Fields(obj.GetType()))
            {
                if (!json.TryGetPropertyValue(f.Name, out JsonNode n)) continue;
                try
                {
                    if (Read(n, f.FieldType, f.GetValue(obj), depth, out object v)) f.SetValue(obj, v);
                }
                catch (Exception) { }
            }
        }

        static bool Read(JsonNode n, Type t, object current, int depth, out object result)
        {
            result = null;
            if (depth > 10) return false;
            if (t == typeof(string)) { if (n is JsonValue sv && sv.TryGetValue(out string s)) { result = s; return true; } return false; }
            if (t.IsEnum) { result = Enum.ToObject(t, Number(n)); return true; }
            if (t == typeof(bool))
            {
                if (n is JsonValue bv && bv.TryGetValue(out bool b)) { result = b; return true; }
                result = Number(n) != 0; return true;
            }
            if (t.IsPrimitive) { result = Convert.ChangeType(Number(n), t, CultureInfo.InvariantCulture); return true; }
            if (typeof(Object).IsAssignableFrom(t)) return false;
            if (t.IsArray || IsList(t))
            {
                if (!(n is JsonArray a)) return false;
                Type et = ElementType(t);
                var items = new List<object>();
                foreach (var e in a) items.Add(e != null && Read(e, et, null, depth + 1, out object ev) ? ev : DefaultOf(et));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) if (items[i] != null) arr.SetValue(items[i], i);
                    result = arr;
                }
                else
                {
                    var l = (IList)Activator.CreateInstance(t);
                    foreach (var i in items) l.Add(i);
                    result = l;
                }
                return true;
            }
            if (!(n is JsonObject o)) return false;
            object target = current ?? DefaultOf(t);
            if (target == null) return false;
            Fill(target, o, depth + 1);
            result = target;
            return true;
        }

        static double Number(JsonNode n)
        {
            if (n is JsonValue v)
            {
                if (v.TryGetValue(out double d)) return d;
                if (v.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                if (v.TryGetValue(out bool b)) return b ? 1 : 0;
            }
            throw new FormatException("not a number");
        }
    }

    public static partial class Resources
    {
        // There are no assets here: loads find nothing.
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type type) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static Object[] LoadAll(string path) => new Object[0];

        /// <summary>The engine's built-in resources: a fresh object of the type, named by the path, if one can be made.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            try
            {
                var o = (T)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                return o;
            }
            catch (Exception) { return null; }
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Message(so, "Awake");
            Message(so, "OnEnable");
            return so;
        }
        static void Message(ScriptableObject so, string name)
        {
            for (Type t = so.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(so, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
        }
    }

    // ---------- attributes ----------
    [AttributeUsage(AttributeTargets.Method)]
    public partial class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public partial class PropertyAttribute : Attribute { }

    public partial class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    public partial class TooltipAttribute : PropertyAttribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    public partial class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public partial class SpaceAttribute : PropertyAttribute
    {
        public readonly float height;
        public SpaceAttribute() { height = 8f; }
        public SpaceAttribute(float height) { this.height = height; }
    }

    public partial class TextAreaAttribute : PropertyAttribute
    {
        public TextAreaAttribute() { }
        /// <summary>
        /// The line counts are ignored in this stub, whereas Unity keeps them in the attribute's
        /// minLines and maxLines fields.
        /// </summary>
        public TextAreaAttribute(int minLines, int maxLines) { }
    }
}

namespace UnityEngine.UI
{
    /// <summary>uGUI is not used by the game; its namespace only has to exist for a `using`.</summary>
    internal static class NamespaceMarker { }
}
