using UnityEngine;

// Cartoon typography. Every TextMesh gets the title/body font and a per-font
// text material. The font comes from Resources, with the built-in legacy font
// as fallback.
public static class FontKit
{
    static Font title, body;
    static Shader shader;
    static readonly System.Collections.Generic.Dictionary<Font, Material> mats = new System.Collections.Generic.Dictionary<Font, Material>();

    public static Font Title { get { return title != null ? title : (title = Load()); } }
    /// <summary>
    /// Body returns the title font, so isTitle currently makes no difference to the font.
    /// </summary>
    public static Font Body { get { return Title; } }

    static Font Load()
    {
        var f = Resources.Load<Font>("Fonts/LilitaOne-Regular");
        if (f != null) return f;
        return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
    }

    // A per-font material on the Text3D shader, kept in sync when the font texture rebuilds.
    public static Material MaterialFor(Font f)
    {
        // A cached material that was destroyed compares equal to null, so it is rebuilt here.
        if (mats.TryGetValue(f, out var m) && m != null) return m;
        bool known = mats.ContainsKey(f);
        if (shader == null) shader = Resources.Load<Shader>("Text3D");
        if (shader == null) shader = Shader.Find("PotionDuels/Text3D");
        // If the Text3D shader cannot be found, this copies the font's own material instead.
        m = shader != null ? new Material(shader) : new Material(f.material);
        m.mainTexture = f.material.mainTexture;
        mats[f] = m;
        // The font texture is rebuilt when new glyphs are added. Each font registers one handler,
        // on its first material, that keeps the font's current material's texture current.
        if (!known) Font.textureRebuilt += (Font rebuilt) => { if (rebuilt == f && mats[f] != null) mats[f].mainTexture = f.material.mainTexture; };
        return m;
    }

    public static void Apply(TextMesh tm, bool isTitle)
    {
        tm.font = isTitle ? Title : Body;
        var r = tm.GetComponent<MeshRenderer>();
        if (r != null) r.sharedMaterial = MaterialFor(tm.font);
    }

    // Convert every TextMesh already in the scene (sign boards).
    public static void ApplyAll()
    {
        // Bold text or a size of 60 or more counts as title text.
        foreach (var tm in Object.FindObjectsByType<TextMesh>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            Apply(tm, tm.fontStyle == FontStyle.Bold || tm.fontSize >= 60);
    }
}
