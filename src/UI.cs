/*
 * Builds one shared look for the game's immediate-mode GUI and offers drawing helpers that use it.
 * Init makes every public style and several private nine-slice styles from textures it paints
 * pixel by pixel, and it also edits the global GUI.skin text field, vertical scrollbar and
 * horizontal slider in place, so plain GUI controls change look too. Row, Card, Panel and Bar call
 * Init themselves. Fill, ShadowLabel, Slider, Toggle and Choice read fields that Init sets without
 * calling it, so Init must already have run.
 */
using Unity.Netcode;
using UnityEngine;

/// Shared look for every screen: 3D-looking purple card with a yellow rim, glowing tabs,
/// fun buttons. Styles are built once (GUI calls only work during OnGUI).
public static class UI {
    /// <summary>
    /// These stay null until Init runs; callers use them as ready-made styles.
    /// </summary>
    public static GUIStyle Title, Body, BodyRight, Small, Faint, Button, BigButton, Center, CenterBig, Field, Tab, TabOn, Pill, PillOn;
    public static readonly Color Gold = new Color(1f, 0.78f, 0.35f);
    static Texture2D white;
    static GUIStyle panelStyle, shadowStyle, barStyle, rowStyle, cardStyle;
    /// <summary>
    /// Set to true before the styles are built, so any later call to Init returns at once.
    /// </summary>
    static bool ready;

    public static void Init() {
        if (ready) return;
        ready = true;
        // Only Fill uses this; tinting it through GUI.color gives a flat rectangle of any colour.
        white = Texture2D.whiteTexture;
        Title = Make(24, FontStyle.Bold, new Color(1f, 0.93f, 0.8f));
        Body = Make(15, FontStyle.Normal, new Color(0.95f, 0.93f, 0.9f));
        Body.alignment = TextAnchor.MiddleLeft; Body.wordWrap = true;
        BodyRight = new GUIStyle(Body) { alignment = TextAnchor.MiddleRight };
        Small = Make(12, FontStyle.Bold, new Color(0.78f, 0.75f, 0.86f));
        Small.wordWrap = true;
        Faint = Make(14, FontStyle.Italic, new Color(1f, 1f, 1f, 0.35f));
        Faint.alignment = TextAnchor.MiddleLeft;
        Center = Make(15, FontStyle.Bold, Color.white); Center.alignment = TextAnchor.MiddleCenter;
        CenterBig = Make(30, FontStyle.Bold, Color.white); CenterBig.alignment = TextAnchor.MiddleCenter;

        // 3D-looking panel: soft shadow + rounded card + rim highlight
        panelStyle = Box(Rounded(64, 16f, new Color(0.19f, 0.13f, 0.28f, 0.95f), new Color(0.09f, 0.06f, 0.14f, 0.95f), new Color(1f, 0.72f, 0.35f, 0.75f), 2f, true), 18);
        // The shadow texture's 30 px border on a 64 px image leaves a 4 px centre that stretches,
        // so the soft falloff keeps its size at any rect size.
        shadowStyle = Box(Shadow(64, 22f), 30);
        cardStyle = Box(Rounded(32, 9f, new Color(1f, 1f, 1f, 0.09f), new Color(1f, 1f, 1f, 0.04f), new Color(1f, 1f, 1f, 0.1f), 1f, false), 10);
        // White on white with a clear rim makes a neutral shape whose colour comes entirely from
        // the tint passed to Draw; barStyle shares this same style.
        rowStyle = Box(Rounded(32, 8f, Color.white, Color.white, Color.clear, 0f, false), 9);
        barStyle = rowStyle;

        // Arguments are top colour, bottom colour, rim colour and font size.
        Button = MakeButton(new Color(0.42f, 0.31f, 0.62f), new Color(0.27f, 0.19f, 0.42f), new Color(1f, 1f, 1f, 0.22f), 15);
        BigButton = MakeButton(new Color(1f, 0.72f, 0.3f), new Color(0.88f, 0.42f, 0.14f), new Color(1f, 0.92f, 0.65f, 0.9f), 20);
        Tab = MakeButton(new Color(0.25f, 0.19f, 0.36f), new Color(0.18f, 0.13f, 0.27f), new Color(1f, 1f, 1f, 0.12f), 14);
        TabOn = MakeButton(new Color(1f, 0.72f, 0.3f), new Color(0.88f, 0.45f, 0.16f), new Color(1f, 0.92f, 0.65f, 0.9f), 14);
        Pill = MakeButton(new Color(0.3f, 0.26f, 0.36f), new Color(0.22f, 0.19f, 0.27f), new Color(1f, 1f, 1f, 0.15f), 14);
        PillOn = MakeButton(new Color(0.45f, 0.85f, 0.45f), new Color(0.25f, 0.6f, 0.3f), new Color(0.8f, 1f, 0.8f, 0.7f), 14);
        // Field = textField tuned: glossy rounded plate + gold cursor + readable size
        var ts = GUI.skin.textField;
        // This edits the skin's own textField style, so every unstyled GUI.TextField gets these
        // plates, not only fields drawn with Field.
        ts.normal.background = ts.active.background = Rounded(32, 8f, new Color(0.04f, 0.03f, 0.07f, 0.95f), new Color(0.08f, 0.06f, 0.12f, 0.95f), new Color(1f, 1f, 1f, 0.2f), 1.5f, false);
        ts.hover.background = Rounded(32, 8f, new Color(0.05f, 0.04f, 0.09f, 0.95f), new Color(0.1f, 0.07f, 0.15f, 0.95f), new Color(1f, 1f, 1f, 0.35f), 1.5f, false);
        ts.focused.background = Rounded(32, 8f, new Color(0.05f, 0.04f, 0.09f, 0.98f), new Color(0.1f, 0.07f, 0.15f, 0.98f), Gold, 2f, false);
        // A 9 px slice border covers the 8 px corner radius plus the rim, so corners don't
        // stretch.
        ts.border = new RectOffset(9, 9, 9, 9);
        ts.normal.textColor = ts.hover.textColor = ts.focused.textColor = ts.active.textColor = Color.white;
        ts.font = FontKit.Body;
        GUI.skin.settings.cursorColor = Gold;
        GUI.skin.settings.selectionColor = new Color(1f, 0.7f, 0.3f, 0.4f);
        // Copied after the skin edits above, so Field inherits those backgrounds and the body font
        // but uses its own size and padding.
        Field = new GUIStyle(ts) { fontSize = 18, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 4, 4) };

        // Styled scrollbars for every long list (console, shop, level picker): glowing gold
        // thumb, soft rounded groove, no arrow buttons
        var sb = GUI.skin.verticalScrollbar;
        sb.normal.background = Rounded(16, 5f, new Color(0f, 0f, 0f, 0.35f), new Color(0f, 0f, 0f, 0.35f), Color.clear, 0f, false);
        sb.border = new RectOffset(6, 6, 6, 6); sb.fixedWidth = 10f; sb.margin = new RectOffset(4, 2, 2, 2);
        var thumb = GUI.skin.verticalScrollbarThumb;
        thumb.normal.background = Rounded(16, 5f, new Color(1f, 0.8f, 0.5f, 0.8f), new Color(0.9f, 0.55f, 0.25f, 0.8f), Color.clear, 0f, false);
        thumb.border = new RectOffset(6, 6, 6, 6); thumb.fixedWidth = 10f;
        GUI.skin.verticalScrollbarUpButton.fixedHeight = 0f;
        GUI.skin.verticalScrollbarDownButton.fixedHeight = 0f;

        // Styled horizontal sliders: rounded glowing track + round knob
        var sl = GUI.skin.horizontalSlider;
        sl.normal.background = Rounded(16, 4f, new Color(0f, 0f, 0f, 0.5f), new Color(0.1f, 0.08f, 0.15f, 0.6f), new Color(1f, 1f, 1f, 0.15f), 1f, false);
        sl.border = new RectOffset(5, 5, 5, 5); sl.fixedHeight = 10f; sl.margin = new RectOffset(0, 0, 8, 8);
        var knob = GUI.skin.horizontalSliderThumb;
        knob.normal.background = knob.hover.background = knob.active.background = Circle(32, Gold, new Color(0.9f, 0.5f, 0.2f));
        // The negative top margin lifts the 20 px knob by 5 px, which is half of 20 minus the 10
        // px track height, so it sits centred on the groove.
        knob.fixedWidth = 20f; knob.fixedHeight = 20f; knob.margin = new RectOffset(0, 0, -5, 0);

        // Runs last so it overrides the fonts Make and MakeButton inherited; Field isn't listed,
        // so it keeps FontKit.Body.
        foreach (var s in new[] { Title, Body, BodyRight, Small, Faint, Center, CenterBig, Button, BigButton, Tab, TabOn, Pill, PillOn }) {
            s.font = FontKit.Title;
            if (s.fontStyle == FontStyle.Bold) s.fontStyle = FontStyle.Normal;   // chunky font is bold already
        }
    }

    /// <summary>
    /// Hover brightens top and bottom toward white and switches to a gold rim. Active starts from
    /// the bottom colour, darkens it and drops the shine, which makes the button look pressed.
    /// Focused reuses the normal plate.
    /// </summary>
    static GUIStyle MakeButton(Color top, Color bottom, Color rim, int size) {
        var b = new GUIStyle(GUI.skin.button) { fontSize = size, alignment = TextAnchor.MiddleCenter };
        b.normal.background = Rounded(32, 9f, top, bottom, rim, 1.5f, true);
        b.hover.background = Rounded(32, 9f, Color.Lerp(top, Color.white, 0.18f), Color.Lerp(bottom, Color.white, 0.12f), Gold, 2f, true);
        b.active.background = Rounded(32, 9f, bottom, Color.Lerp(bottom, Color.black, 0.2f), Gold, 2f, false);
        b.focused.background = b.normal.background;
        b.normal.textColor = b.hover.textColor = b.active.textColor = b.focused.textColor = Color.white;
        b.border = new RectOffset(10, 10, 10, 10);
        b.padding = new RectOffset(8, 8, 3, 5);
        return b;
    }
    /// <summary>
    /// Wraps a texture in a nine-slice style: the border pixels on each side keep their size and
    /// only the middle stretches.
    /// </summary>
    static GUIStyle Box(Texture2D t, int border) { return new GUIStyle { normal = { background = t }, border = new RectOffset(border, border, border, border) }; }

    // 9-slice rounded rect with vertical gradient; optional bright rim band along the edge
    static Texture2D Rounded(int size, float radius, Color top, Color bottom, Color rim, float rimWidth, bool shine) {
        // Each pixel gets d, a signed distance to a rounded box, which is negative inside. For
        // size 64 and radius 16, the centre pixel gives d = -31.5, so it is fully opaque. Corner
        // pixel (0,0) gives about 21.9 - 16 = 5.9, so it is fully clear.
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color[size * size];
        float c = size / 2f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) {
                float dx = x + 0.5f - c, dy = y + 0.5f - c;
                float qx = Mathf.Abs(dx) - (c - radius), qy = Mathf.Abs(dy) - (c - radius);
                float d = new Vector2(Mathf.Max(qx, 0), Mathf.Max(qy, 0)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0) - radius;
                // Coverage ramps over one pixel around d = 0, which antialiases the edge.
                float a = Mathf.Clamp01(0.5f - d);
                float grad = 1f - (y + 0.5f) / size;                   // 1 top .. 0 bottom
                // grad is 1 at row 0, which takes the bottom colour, and 0 at the last row, which
                // takes the top colour.
                Color col = Color.Lerp(top, bottom, grad);
                // In the half of the rows where grad is below 0.5, the colour is pushed toward
                // white by up to (0.5 - 0) * 0.12 = 6%.
                if (shine && grad < 0.5f) col = Color.Lerp(col, new Color(1, 1, 1, col.a), (0.5f - grad) * 0.12f);
                // rim glow sits inside the edge (never outside, that would antialias to black)
                float rimBlend = rimWidth > 0f ? Mathf.Clamp01(rimWidth + 0.5f + d) : 0f;
                // rimBlend goes from 0 at d = -rimWidth - 0.5 to 1 at d = 0.5 - rimWidth. With
                // rimWidth 2, the band runs from -2.5 to -1.5 and stays full out to the edge. It
                // is scaled by rim.a, and alpha is kept at least rim.a.
                col = Color.Lerp(col, new Color(rim.r, rim.g, rim.b, Mathf.Max(col.a, rim.a)), rimBlend * rim.a);
                // Coverage is applied last so the rim fades out with the edge.
                col.a *= a;
                px[y * size + x] = col;
            }
        t.SetPixels(px); t.Apply(); return t;
    }
    static Texture2D Shadow(int size, float radius) {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        var px = new Color[size * size];
        float c = size / 2f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) {
                float qx = Mathf.Abs(x + 0.5f - c) - (c - radius), qy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                // Unlike Rounded, the radius isn't subtracted here, so d is measured from the
                // inner square of half-size c - radius.
                float d = new Vector2(Mathf.Max(qx, 0), Mathf.Max(qy, 0)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0);
                // Alpha is 1 up to d = -0.35r and falls to 0 at d = 0.65r. It is then squared and
                // capped at 0.55. For radius 22 the centre has d = -9.5, which clamps to 1 and
                // gives alpha 0.55.
                float a = Mathf.Clamp01(1f - (d + radius * 0.35f) / radius);
                px[y * size + x] = new Color(0, 0, 0.02f, a * a * 0.55f);
            }
        t.SetPixels(px); t.Apply(); return t;
    }
    // Round knob for the slider: vertical gradient body with a light rim.
    static Texture2D Circle(int size, Color top, Color bottom) {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        var px = new Color[size * size];
        float c = size / 2f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) {
                float d = new Vector2(x + 0.5f - c, y + 0.5f - c).magnitude;
                // Row 0 takes the bottom colour, the same as the gradient in Rounded.
                Color col = Color.Lerp(bottom, top, (y + 0.5f) / size);
                if (d > c - 2.5f) col = Color.Lerp(col, new Color(1f, 0.95f, 0.8f), 0.6f);   // gold rim
                // For size 32 (c = 16), the rim band starts at d > 13.5 and the edge fades from d
                // = 14.5 to 15.5.
                col.a = Mathf.Clamp01(c - 0.5f - d);
                px[y * size + x] = col;
            }
        t.SetPixels(px); t.Apply(); return t;
    }
    /// <summary>
    /// Label-based style, so it inherits the skin label's padding and has no background.
    /// </summary>
    static GUIStyle Make(int size, FontStyle fs, Color c) { return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fs, normal = { textColor = c } }; }
    /// <summary>
    /// Draws only on Repaint events, so layout and input passes don't draw. GUI.color tints the
    /// texture and is restored afterwards.
    /// </summary>
    static void Draw(GUIStyle s, Rect r, Color tint) { if (Event.current.type != EventType.Repaint) return; var o = GUI.color; GUI.color = tint; s.Draw(r, GUIContent.none, false, false, false, false); GUI.color = o; }

    public static void Fill(Rect r, Color c) { var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, white); GUI.color = o; }
    public static void Row(Rect r, Color c) { Init(); Draw(rowStyle, r, c); }
    public static void Card(Rect r) { Init(); Draw(cardStyle, r, Color.white); }
    /// <summary>
    /// The shadow extends 14 px past each side, 8 px above and 22 px below, so it reads as cast
    /// downward.
    /// </summary>
    public static void Panel(Rect r) {
        Init();
        Draw(shadowStyle, new Rect(r.x - 14, r.y - 8, r.width + 28, r.height + 30), Color.white);
        Draw(panelStyle, r, Color.white);
    }
    /// Colour preview chip with a dark rim so it reads on any background
    public static void Swatch(Rect r, Color c, float alpha) {
        // A 2 px dark frame underneath; its alpha is scaled by the same alpha as the chip.
        Row(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(0, 0, 0, 0.5f * alpha));
        c.a = alpha;
        Row(r, c);
    }
    /// Horizontal progress bar: dark glowing groove + gradient fill + soft gloss band + centred label
    public static void Bar(Rect r, float t, Color c, string label) {
        Init();
        Draw(barStyle, r, new Color(0, 0, 0, 0.55f));
        // Fill width is measured inside a 2 px inset. For example, width 204 and t 0.5 give w =
        // 100; t outside 0..1 is clamped.
        float w = (r.width - 4f) * Mathf.Clamp01(t);
        // Fills of 2 px or less are skipped.
        if (w > 2f) {
            Draw(barStyle, new Rect(r.x + 2, r.y + 2, w, r.height - 4f), c);
            // A gloss band covering the top 35% of the fill.
            Draw(barStyle, new Rect(r.x + 3, r.y + 3, Mathf.Max(w - 2f, 1f), (r.height - 4f) * 0.35f), new Color(1, 1, 1, 0.22f));
        }
        if (!string.IsNullOrEmpty(label)) {
            // A new style is made on each call. The font scales with height: height 20 gives 11,
            // and height 40 gives 22, which is clamped to 18.
            var st = new GUIStyle(Center) { fontSize = Mathf.Clamp((int)(r.height * 0.55f), 10, 18) };
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), label, Shadow(st));
            GUI.Label(r, label, st);
        }
    }
    /// <summary>
    /// A copy with 70% black text, drawn offset under the real label to form a drop shadow.
    /// </summary>
    static GUIStyle Shadow(GUIStyle s) { return new GUIStyle(s) { normal = { textColor = new Color(0, 0, 0, 0.7f) } }; }
    public static void ShadowLabel(Rect r, string text, GUIStyle s) {
        GUI.Label(new Rect(r.x + 1, r.y + 2, r.width, r.height), text, Shadow(s));
        GUI.Label(r, text, s);
    }

    /// <summary>
    /// Label takes 0–40% of the width, the slider 42–86% and the value text 88–100%. The caller
    /// must store the returned value, or the drag is lost.
    /// </summary>
    public static float Slider(Rect r, string label, float v, float min, float max, string valueText) {
        GUI.Label(new Rect(r.x, r.y, r.width * 0.4f, r.height), label, Body);
        v = GUI.HorizontalSlider(new Rect(r.x + r.width * 0.42f, r.y + r.height / 2 - 5f, r.width * 0.44f, 10f), v, min, max);
        GUI.Label(new Rect(r.x + r.width * 0.88f, r.y, r.width * 0.12f, r.height), valueText, BodyRight);
        return v;
    }
    public static bool Toggle(Rect r, string label, bool on) {
        GUI.Label(new Rect(r.x, r.y, r.width - 90f, r.height), label, Body);
        // A click flips the returned state and plays a quiet plop sound.
        if (GUI.Button(new Rect(r.xMax - 84f, r.y + r.height / 2 - 14f, 84f, 28f), on ? "ON" : "OFF", on ? PillOn : Pill)) { on = !on; SoundFX.Play2D(SoundFX.Plop, 0.3f); }
        return on;
    }
    public static int Choice(Rect r, string label, int index, string[] options) {
        GUI.Label(new Rect(r.x, r.y, r.width * 0.4f, r.height), label, Body);
        float bx = r.x + r.width * 0.42f, bw = r.width * 0.58f;
        // Adding Length before subtracting keeps the modulo from going negative, so 0 with 3
        // options wraps to 2. options must not be empty, and index must be in range, or
        // options[index] fails.
        if (GUI.Button(new Rect(bx, r.y + r.height / 2 - 14f, 34f, 28f), "<", Pill)) { index = (index + options.Length - 1) % options.Length; SoundFX.Play2D(SoundFX.Plop, 0.3f); }
        GUI.Label(new Rect(bx + 36f, r.y, bw - 72f, r.height), options[index], new GUIStyle(Center) { fontSize = 16 });
        if (GUI.Button(new Rect(bx + bw - 34f, r.y + r.height / 2 - 14f, 34f, 28f), ">", Pill)) { index = (index + 1) % options.Length; SoundFX.Play2D(SoundFX.Plop, 0.3f); }
        return index;
    }
}
