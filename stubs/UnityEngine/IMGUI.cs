// Stands in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, GUIUtility, Event): draws nothing; buttons return false, fields their text, sliders their value.
using System;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextClipping { Overflow, Clip, Ellipsis }

    /// <summary>The GUI event being handled. Each frame's OnGUI pass runs a Layout event, then a MouseDown/KeyDown event for each press of that frame, then Repaint.</summary>
    public class Event
    {
        static Event cur;
        static readonly KeyCode[] keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

        static Event() { Hook(); }
        internal static void Hook() { PlayerLoop.guiRunner = Run; }

        public static Event current { get => cur ??= Make(EventType.Repaint); set { if (value != null) cur = value; } }
        public EventType type { get; set; }
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public void Use() { type = EventType.Used; }

        // GUI coordinates run from the top left; the mouse's from the bottom left.
        static Event Make(EventType t) => new Event { type = t, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };

        static void Run(Action pass)
        {
            cur = Make(EventType.Layout); pass();
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonDown(b)) { cur = Make(EventType.MouseDown); cur.button = b; pass(); }
            foreach (var k in keys)
                if (k != KeyCode.None && !(k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) && Input.GetKeyDown(k)) { cur = Make(EventType.KeyDown); cur.keyCode = k; pass(); }
            cur = Make(EventType.Repaint); pass();
            GUI.matrix = Matrix4x4.identity;
            GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white;
            GUI.enabled = true;
        }
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image) { this.image = image; }
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, scaledBackgrounds = scaledBackgrounds, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>A copy with its own states and offsets.</summary>
        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            contentOffset = other.contentOffset;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
        }
        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        public string name { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;
        public static GUIStyle none => new GUIStyle();

        /// <summary>An estimate without glyph metrics: 0.55 of the font size per character, 1.2 per line, plus padding (fixed sizes win).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f, w = 0f; int lines = 1;
            foreach (var line in (content?.text ?? "").Split('\n')) w = MathF.Max(w, line.Length * size * 0.55f);
            lines += (content?.text ?? "").Split('\n').Length - 1;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w + padding.horizontal, fixedHeight > 0f ? fixedHeight : lines * size * 1.2f + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, int controlID, bool on = false) { }
    }

    public class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f);
        public float cursorFlashSpeed { get; set; } = -1f;
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
    }

    public class GUISkin : ScriptableObject
    {
        static GUIStyle S(string name, int fontSize = 0) => new GUIStyle { name = name, fontSize = fontSize, normal = new GUIStyleState { textColor = Color.white } };
        public Font font { get; set; }
        public GUIStyle box { get; set; } = S("box");
        public GUIStyle label { get; set; } = S("label");
        public GUIStyle button { get; set; } = S("button");
        public GUIStyle textField { get; set; } = S("textfield");
        public GUIStyle textArea { get; set; } = S("textarea");
        public GUIStyle toggle { get; set; } = S("toggle");
        public GUIStyle window { get; set; } = S("window");
        public GUIStyle horizontalSlider { get; set; } = S("horizontalslider");
        public GUIStyle horizontalSliderThumb { get; set; } = S("horizontalsliderthumb");
        public GUIStyle verticalScrollbar { get; set; } = S("verticalscrollbar");
        public GUIStyle verticalScrollbarThumb { get; set; } = S("verticalscrollbarthumb");
        public GUIStyle verticalScrollbarUpButton { get; set; } = S("verticalscrollbarupbutton");
        public GUIStyle verticalScrollbarDownButton { get; set; } = S("verticalscrollbardownbutton");
        public GUIStyle scrollView { get; set; } = S("scrollview");
        public GUISettings settings { get; } = new GUISettings();
    }

    /// <summary>Draws nothing; controls hand back what they were given (a button is never pressed).</summary>
    public static class GUI
    {
        static GUISkin skinValue;
        static GUI() { Event.Hook(); }

        public static GUISkin skin { get => skinValue ??= ScriptableObject.CreateInstance<GUISkin>(); set => skinValue = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;
        public static string TextField(Rect position, string text) => text;
        public static string TextField(Rect position, string text, int maxLength) => text;
        public static string TextField(Rect position, string text, GUIStyle style) => text;
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => text;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => value;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        /// <summary>Kept in the process (there is no desktop clipboard here).</summary>
        public static string systemCopyBuffer { get; set; } = "";

        /// <summary>Turns GUI.matrix by angle degrees around pivot (screen coordinates), as Unity does.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.Translate(p) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-p) * GUI.matrix;
        }
    }
}
