// Stands in for Unity's legacy Input manager and KeyCode: no device is attached; tests press keys, type text and move the mouse through the Simulate* hooks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly bool[] mouseHeld = new bool[7], mouseDown = new bool[7], mouseUp = new bool[7];
        static readonly List<Action> pending = new List<Action>();
        static readonly object gate = new object();
        static Vector3 s_mouse, s_mouseNext, s_mouseDelta;
        static Vector2 s_scroll, s_scrollNext;
        static string s_typed = "";
        static readonly Dictionary<string, float> smoothed = new Dictionary<string, float>();
        /// <summary>Keys pressed this frame, in the order they went down (for the IMGUI events).</summary>
        internal static readonly List<KeyCode> downOrder = new List<KeyCode>();

        // ---------- test hooks: take effect at the next frame ----------
        public static void SimulateKey(KeyCode key, bool isDown)
        {
            lock (gate) pending.Add(() => SetKey(key, isDown));
        }
        public static void SimulateMouseButton(int button, bool isDown)
        {
            lock (gate) pending.Add(() => SetButton(button, isDown));
        }
        public static void SimulateMousePosition(Vector3 position)
        {
            lock (gate) s_mouseNext = position;
        }
        public static void SimulateMouseScroll(Vector2 delta)
        {
            lock (gate) s_scrollNext += delta;
        }
        /// <summary>Types the characters: the next frame's inputString, and a KeyDown event with each character in its OnGUI pass.</summary>
        public static void SimulateText(string text)
        {
            lock (gate) pending.Add(() => s_typed += text);
        }

        static void SetKey(KeyCode k, bool d)
        {
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) { SetButton(k - KeyCode.Mouse0, d); return; }
            if (d) { if (held.Add(k)) { down.Add(k); downOrder.Add(k); } }
            else if (held.Remove(k)) up.Add(k);
        }
        static void SetButton(int b, bool d)
        {
            if (b < 0 || b >= mouseHeld.Length) return;
            if (d && !mouseHeld[b]) { mouseHeld[b] = true; mouseDown[b] = true; }
            else if (!d && mouseHeld[b]) { mouseHeld[b] = false; mouseUp[b] = true; }
        }

        internal static void BeginFrame()
        {
            lock (gate)
            {
                down.Clear(); up.Clear(); downOrder.Clear();
                s_typed = "";
                Array.Clear(mouseDown, 0, mouseDown.Length); Array.Clear(mouseUp, 0, mouseUp.Length);
                foreach (var a in pending) a();
                pending.Clear();
                s_mouseDelta = s_mouseNext - s_mouse;
                s_mouse = s_mouseNext;
                s_scroll = s_scrollNext;
                s_scrollNext = Vector2.zero;
            }
            // Keyboard axes ease toward their raw value (sensitivity and gravity 3/s, snapping on reversal), as Unity's defaults.
            foreach (var axis in new[] { "Horizontal", "Vertical" })
            {
                float raw = GetAxisRaw(axis);
                smoothed.TryGetValue(axis, out float v);
                if (raw != 0 && Math.Sign(raw) != Math.Sign(v)) v = 0;
                v = Mathf.MoveTowards(v, raw, 3f * Time.unscaledDeltaTime);
                smoothed[axis] = v;
            }
        }

        internal static void ResetInput()
        {
            lock (gate)
            {
                held.Clear(); down.Clear(); up.Clear(); downOrder.Clear(); pending.Clear();
                s_typed = "";
                Array.Clear(mouseHeld, 0, 7); Array.Clear(mouseDown, 0, 7); Array.Clear(mouseUp, 0, 7);
                s_mouse = s_mouseNext = s_mouseDelta = Vector3.zero;
                s_scroll = s_scrollNext = Vector2.zero;
                smoothed.Clear();
            }
        }

        // ---------- Unity's API ----------
        public static bool GetKey(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? mouseHeld[key - KeyCode.Mouse0] : held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? mouseDown[key - KeyCode.Mouse0] : down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? mouseUp[key - KeyCode.Mouse0] : up.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 7 && mouseHeld[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 7 && mouseDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 7 && mouseUp[button];
        public static bool anyKey => held.Count > 0 || Array.IndexOf(mouseHeld, true) >= 0;
        public static bool anyKeyDown => down.Count > 0 || Array.IndexOf(mouseDown, true) >= 0;
        public static Vector3 mousePosition => s_mouse;
        public static Vector2 mouseScrollDelta => s_scroll;
        /// <summary>
        /// Always true in this stub; Unity reports whether a mouse device is actually present.
        /// </summary>
        public static bool mousePresent => true;
        public static string inputString => s_typed;

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return Pair(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
                case "Vertical": return Pair(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
                case "Mouse X": return s_mouseDelta.x * 0.1f;
                case "Mouse Y": return s_mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return s_scroll.y * 0.1f;
                // Any other axis name gives 0 here, whereas Unity throws an ArgumentException for
                // an axis that is not set up in its Input Manager.
                default: return 0f;
            }
        }
        public static float GetAxis(string axisName)
        {
            if (axisName == "Horizontal" || axisName == "Vertical") return smoothed.TryGetValue(axisName, out float v) ? v : 0f;
            return GetAxisRaw(axisName);
        }
        static float Pair(KeyCode p1, KeyCode p2, KeyCode n1, KeyCode n2)
        {
            float v = 0f;
            if (held.Contains(p1) || held.Contains(p2)) v += 1f;
            if (held.Contains(n1) || held.Contains(n2)) v -= 1f;
            return v;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }
}
