// Stands in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, GUIUtility, Event): draws nothing; buttons, sliders and text fields take the pointer and typing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextClipping { Overflow, Clip, Ellipsis }

    /// <summary>The GUI event being handled. Each frame's OnGUI pass runs a Layout event, then a MouseDown/KeyDown event for each press
    /// of that frame, a KeyDown event with each typed character (KeyCode.None), then Repaint.</summary>
    public class Event
    {
        static Event cur;
        static readonly KeyCode[] keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

        static Event() { Hook(); }
        internal static void Hook() { PlayerLoop.guiRunner = Run; }

        /// <summary>
        /// Outside a GUI pass this stub makes and keeps a Repaint event, whereas Unity's
        /// Event.current is null there.
        /// </summary>
        public static Event current { get => cur ??= Make(EventType.Repaint); set { if (value != null) cur = value; } }
        public EventType type { get; set; }
        public EventType rawType => type;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        /// <summary>The pointer in the current GUI space: taken back through GUI.matrix and the open scroll views, as in Unity.</summary>
        public Vector2 mousePosition { get => GUI.Local(screenMouse, out _); set => screenMouse = value; }
        internal Vector2 screenMouse;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public void Use() { type = EventType.Used; }

        // GUI coordinates run from the top left; the mouse's from the bottom left.
        static Event Make(EventType t) => new Event { type = t, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };

        static void Run(Action pass)
        {
            void Pass(Event e) { cur = e; GUI.BeginPass(); pass(); }
            Pass(Make(EventType.Layout));
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonDown(b))
                {
                    var e = Make(EventType.MouseDown); e.button = b; Pass(e);
                    if (e.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;   // a click on no control takes the focus away
                }
            foreach (var k in keys)
                if (k != KeyCode.None && !(k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) && Input.GetKeyDown(k)) { var e = Make(EventType.KeyDown); e.keyCode = k; Pass(e); }
            foreach (char c in Input.inputString) { var e = Make(EventType.KeyDown); e.character = c; Pass(e); }
            Pass(Make(EventType.Repaint));
            GUI.EndFrame();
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
        /// <summary>
        /// The width is ignored, so word-wrapped text never gains lines in this stub, unlike Unity,
        /// which wraps it to that width.
        /// </summary>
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

    /// <summary>Draws nothing. Buttons, sliders and text fields take the pointer and typing from the frame's events, in GUI
    /// coordinates taken back through GUI.matrix and the open scroll views.</summary>
    public static class GUI
    {
        static GUISkin skinValue;
        static GUI() { Event.Hook(); }

        static List<(Rect rect, string text)> drawing = new List<(Rect, string)>(), drawn = new List<(Rect, string)>();
        static readonly Stack<(Vector2 offset, Rect clip)> views = new Stack<(Vector2, Rect)>();
        static int fieldCount;
        /// <summary>The buttons, text fields and sliders (with no text) drawn in the last frame, in drawing order: their screen rects
        /// (from the top left, as GUI coordinates) and texts, as a player finds them on screen.</summary>
        public static IReadOnlyList<(Rect rect, string text)> Drawn => drawn;

        internal static void BeginPass() { fieldCount = 0; views.Clear(); changed = false; }
        internal static void EndFrame() { drawn = drawing; drawing = new List<(Rect, string)>(); }

        static void Record(Rect r, string text)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (views.Count > 0) r.position += views.Peek().offset;
            Vector2 a = matrix.MultiplyPoint3x4(r.min), b = matrix.MultiplyPoint3x4(r.max);
            drawing.Add((new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y)), text ?? ""));
        }

        /// <summary>A screen point (from the top left) taken back through GUI.matrix and the innermost scroll view; inView is false outside that view.</summary>
        internal static Vector2 Local(Vector2 s, out bool inView)
        {
            var m = matrix;
            float x = s.x - m.m03, y = s.y - m.m13, det = m.m00 * m.m11 - m.m01 * m.m10;
            var p = new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det);
            inView = views.Count == 0 || views.Peek().clip.Contains(p);
            return views.Count > 0 ? p - views.Peek().offset : p;
        }

        /// <summary>True in a MouseDown event whose pointer lies inside r (and the innermost scroll view) while GUI is enabled; p is the pointer in r's space.</summary>
        static bool Hit(Rect r, out Vector2 p)
        {
            p = default;
            var e = Event.current;
            if (!enabled || e.type != EventType.MouseDown) return false;
            p = Local(e.screenMouse, out bool inView);
            return inView && r.Contains(p);
        }

        static bool Press(Rect r, string text)
        {
            Record(r, text);
            // The button fires on the MouseDown itself, unlike Unity, which fires on a MouseUp
            // over a button that was pressed inside.
            if (!Hit(r, out _)) return false;
            Event.current.Use();
            changed = true;
            return true;
        }

        /// <summary>A click inside takes the keyboard; while it has it, typed characters (up to maxLength) and Backspace edit the text.</summary>
        static string Field(Rect r, string text, int maxLength)
        {
            int id = ++fieldCount;
            text = text ?? "";
            Record(r, text);
            var e = Event.current;
            if (Hit(r, out _)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (enabled && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Only typing at the end and Backspace are handled here, with no cursor movement,
                // selection or Delete as in Unity's text field.
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ' && (maxLength < 0 || text.Length < maxLength)) text += e.character;
                else return text;
                e.Use();
                changed = true;
            }
            return text;
        }

        /// <summary>A click inside takes the value under the pointer.</summary>
        static float Slide(Rect r, float value, float left, float right)
        {
            Record(r, "");
            // Only a MouseDown moves the value in this stub; Unity also follows the pointer
            // through MouseDrag while the slider holds the hot control.
            if (!Hit(r, out var p)) return value;
            Event.current.Use();
            changed = true;
            return left + (right - left) * Math.Clamp((p.x - r.x) / r.width, 0f, 1f);
        }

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
        public static bool Button(Rect position, string text) => Press(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => Press(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Press(position, content?.text);
        public static string TextField(Rect position, string text) => Field(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength) => Field(position, text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => Field(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field(position, text, maxLength);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => Slide(position, value, leftValue, rightValue);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => Slide(position, value, leftValue, rightValue);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>Controls inside are placed at position's corner less scrollPosition, and take the pointer only within position.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            var outer = views.Count > 0 ? views.Peek().offset : Vector2.zero;
            views.Push((outer + position.position - scrollPosition, new Rect(outer + position.position, position.size)));
            // The scroll position comes back unchanged in this stub, whereas in Unity the
            // scrollbars and the scroll wheel move it.
            return scrollPosition;
        }
        public static void EndScrollView() { if (views.Count > 0) views.Pop(); }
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
