/*
 * Builds and animates a clickable 3D menu button. Create assembles a root GameObject holding a
 * trigger BoxCollider and a child "Visual" transform that carries every mesh, the icon and both
 * labels. Outside code drives the button only through SetHover and Click. These set the hover flag
 * or push the spring state (scale, wobbleVel), and Update turns that state each frame into
 * Visual's scale, rotation and offset, the face emission and the icon motion. Because all motion
 * is applied to Visual, the collider on the root keeps a fixed pick area while the button squashes
 * and shifts. Update and Click use fields that only Create assigns, so buttons have to be made
 * through Create.
 */
using UnityEngine;

/// <summary>
/// Wobbly 3D button: slab body, chunky inset label, shiny specular face, little
/// icon on a floating holder and a socket behind. Hover = glow/dance/plop;
/// click = press + burst. BoxCollider for mouse picking.
/// </summary>
public class MenuButton3D : MonoBehaviour
{
    /// <summary>
    /// Invoked last in Click, after the sound and burst; a null value is allowed because of the ?.
    /// call.
    /// </summary>
    public System.Action onClick;

    Transform visual;
    Transform icon;
    Material faceMat;
    Color faceColor;
    /// <summary>
    /// Two damped springs: scale and scaleVel settle toward 1 (or 1.08 while hovered), and wobble
    /// and wobbleVel settle toward 0; SetHover and Click only push them.
    /// </summary>
    float scale = 1, wobble, wobbleVel, scaleVel;
    /// <summary>
    /// phase offsets the time base per button so several buttons don't animate in lockstep; glow
    /// stays in 0..1 via MoveTowards in Update.
    /// </summary>
    float phase, glow;
    bool hover;

    public static MenuButton3D Create(Transform parent, Vector3 pos, Quaternion rot,
                                      string label, Color color, System.Action action,
                                      MenuIcon iconType = MenuIcon.None, float width = 2.8f)
    {
        var w = PotionWorld.I;
        var go = new GameObject("Button_" + label);
        go.transform.SetParent(parent, false);
        go.transform.SetPositionAndRotation(pos, rot);
        var b = go.AddComponent<MenuButton3D>();
        b.onClick = action;
        b.phase = Random.Range(0f, 10f);

        b.visual = new GameObject("Visual").transform;
        b.visual.SetParent(go.transform, false);
        var vis = b.visual;
        // Multiplying by 0.45 also scales alpha, so 0.55 alpha is added back; an opaque input
        // gives 0.45 + 0.55 = 1.
        var darkMat = w.Mat(color * 0.45f + new Color(0, 0, 0, 0.55f), 0);
        var bodyMat = w.Mat(color, 0f);

        // Body slab: core + dark outline -> reads as a strong candy slab
        LowPoly.Part("Back", LowPoly.Cube, darkMat, vis,
            new Vector3(0, -0.05f, 0.07f), new Vector3(width + 0.1f, 0.68f, 0.26f));
        LowPoly.Part("Slab", LowPoly.Cube, bodyMat, vis,
            Vector3.zero, new Vector3(width - 0.3f, 0.62f, 0.26f));
        // s takes -1 and 1, placing one cap at each end: with width 2.8 the caps sit at x = ±1.25,
        // which equals the slab's half width (2.8 - 0.3) / 2.
        for (int s = -1; s <= 1; s += 2)
            LowPoly.Part("Cap", LowPoly.Cyl8, bodyMat, vis,
                new Vector3(s * (width / 2 - 0.15f), 0, 0),
                new Vector3(0.31f, 0.13f, 0.31f), Quaternion.Euler(90, 0, 0));

        // Face: shiny pastel panel + highlight line on top (specular candy)
        b.faceColor = Color.Lerp(color, Color.white, 0.22f);
        // A separate Material instance so that the per-frame _EmissionColor change in Update
        // affects only this button's face.
        b.faceMat = new Material(w.Mat(b.faceColor, 0.2f));
        LowPoly.Part("Face", LowPoly.Cube, b.faceMat, vis,
            new Vector3(0.1f, 0.02f, -0.12f), new Vector3(width - 0.55f, 0.48f, 0.04f));
        LowPoly.Part("Shine", LowPoly.Cube,
            w.Mat(Color.Lerp(color, Color.white, 0.6f), 0.6f), vis,
            new Vector3(0.1f, 0.22f, -0.145f), new Vector3(width - 0.75f, 0.04f, 0.01f));

        // Left little icon on a floating holder
        float iconX = -width / 2 + 0.32f;
        // The icon column sits near the left edge: with width 2.8, iconX = -1.4 + 0.32 = -1.08.
        LowPoly.Part("Socket", LowPoly.Cyl8, darkMat, vis,
            new Vector3(iconX, 0, -0.1f), new Vector3(0.27f, 0.06f, 0.27f),
            Quaternion.Euler(90, 0, 0));
        b.icon = new GameObject("Icon").transform;
        b.icon.SetParent(vis, false);
        // z -0.24 is farther along -z than the socket (-0.1) and the face (-0.12).
        b.icon.localPosition = new Vector3(iconX, 0, -0.24f);
        // MenuIcon.None has no case in BuildIcon, so the icon transform stays empty but still
        // exists for Click and Update.
        BuildIcon(b.icon, iconType, color);

        // Chunky inset label: dark shadow behind + white text
        Label(vis, label, new Vector3(0.21f, -0.015f, -0.15f), new Color(0, 0, 0, 0.45f));
        Label(vis, label, new Vector3(0.18f, 0.01f, -0.16f), Color.white);

        var col = go.AddComponent<BoxCollider>();
        // The collider is sized to the full width and is unaffected by Visual's hover scale and
        // offset.
        col.size = new Vector3(width, 0.66f, 0.3f);
        col.isTrigger = true;
        // This also covers the MeshRenderers that the TextMesh labels render through.
        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>())
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return b;
    }

    /// <summary>
    /// Parts are parented to t, so the rotation and scale that Update applies to the icon move the
    /// whole icon as a unit.
    /// </summary>
    static void BuildIcon(Transform t, MenuIcon type, Color accent)
    {
        var w = PotionWorld.I;
        var white = w.Mat(new Color(1f, 0.97f, 0.92f), 0.4f);
        var gold = w.Mat(new Color(1f, 0.8f, 0.3f), 0.8f);
        switch (type)
        {
            case MenuIcon.Potion:
                var bot = w.MakeBottle(PotionType.Healing, t);
                bot.transform.localPosition = new Vector3(0, -0.15f, 0);
                bot.transform.localScale = Vector3.one * 0.32f;
                break;
            case MenuIcon.PartyHat:
                LowPoly.Part("Hat", LowPoly.Cone7,
                    w.Mat(new Color(1f, 0.4f, 0.6f), 0.5f), t, new Vector3(0, -0.14f, 0), new Vector3(0.13f, 0.3f, 0.13f));
                LowPoly.Part("Stripe", LowPoly.Cyl8, gold, t, new Vector3(0, -0.07f, 0), new Vector3(0.105f, 0.03f, 0.105f));
                LowPoly.Part("Pom", LowPoly.Gem, white, t, new Vector3(0, 0.17f, 0), Vector3.one * 0.08f);
                break;
            case MenuIcon.Arrow:
            case MenuIcon.ArrowBack:
            {
                // dir mirrors the arrow: for Arrow the shaft sits at x -0.04 and the cone head at
                // +0.04, rotated -90° about z; ArrowBack flips both.
                float dir = type == MenuIcon.Arrow ? 1f : -1f;
                LowPoly.Part("Shaft", LowPoly.Cube, white, t, new Vector3(-0.04f * dir, 0, 0), new Vector3(0.16f, 0.07f, 0.06f));
                LowPoly.Part("Head", LowPoly.Cone7, white, t, new Vector3(0.04f * dir, 0, 0),
                    new Vector3(0.1f, 0.12f, 0.06f), Quaternion.Euler(0, 0, -90f * dir));
                break;
            }
            case MenuIcon.Signal: // three rising bars
                // For i = 0, 1, 2 the bars step x by 0.08 (-0.08, 0, 0.08), y by 0.04 (-0.1,
                // -0.06, -0.02) and height by 0.08 (0.08, 0.16, 0.24).
                for (int i = 0; i < 3; i++)
                    LowPoly.Part("Bar", LowPoly.Cube, white, t, new Vector3(-0.08f + i * 0.08f, -0.1f + i * 0.04f, 0),
                        new Vector3(0.05f, 0.08f + i * 0.08f, 0.05f));
                break;
            case MenuIcon.Chat:
                LowPoly.Part("Bubble", LowPoly.Gem, white, t, new Vector3(0, 0.02f, 0), new Vector3(0.28f, 0.2f, 0.08f));
                LowPoly.Part("Tail", LowPoly.Cone7, white, t, new Vector3(-0.07f, -0.1f, 0), new Vector3(0.05f, 0.08f, 0.04f), Quaternion.Euler(0, 0, 160));
                for (int e = -1; e <= 1; e += 2)
                    LowPoly.Part("Eye", LowPoly.Gem, w.Mat(accent * 0.6f + new Color(0, 0, 0, 0.4f), 0), t,
                        new Vector3(e * 0.05f, 0.02f, -0.04f), Vector3.one * 0.045f);
                break;
            case MenuIcon.Cross:
                LowPoly.Part("A", LowPoly.Cube, white, t, Vector3.zero, new Vector3(0.24f, 0.06f, 0.05f), Quaternion.Euler(0, 0, 45));
                LowPoly.Part("B", LowPoly.Cube, white, t, Vector3.zero, new Vector3(0.24f, 0.06f, 0.05f), Quaternion.Euler(0, 0, -45));
                break;
            case MenuIcon.Fire:
                LowPoly.Part("Flame", LowPoly.Cone7, w.Mat(new Color(1f, 0.55f, 0.15f), 2f), t, new Vector3(0, -0.12f, 0), new Vector3(0.12f, 0.28f, 0.12f));
                LowPoly.Part("Core", LowPoly.Cone7, w.Mat(new Color(1f, 0.9f, 0.4f), 2f), t, new Vector3(0, -0.12f, -0.02f), new Vector3(0.06f, 0.16f, 0.06f));
                break;
            case MenuIcon.Wind:
                // i % 2 staggers x between -0.03 and 0.02, while the gusts step down in y (0.08,
                // 0, -0.08) and shrink in width (0.22, 0.18, 0.14).
                for (int i = 0; i < 3; i++)
                    LowPoly.Part("Gust", LowPoly.Cube, white, t,
                        new Vector3(-0.03f + (i % 2) * 0.05f, 0.08f - i * 0.08f, 0), new Vector3(0.22f - i * 0.04f, 0.04f, 0.04f));
                break;
            case MenuIcon.Tree:
                LowPoly.Part("Trunk", LowPoly.Cyl8, w.Mat(new Color(0.45f, 0.3f, 0.2f), 0), t, new Vector3(0, -0.15f, 0), new Vector3(0.03f, 0.1f, 0.03f));
                LowPoly.Part("Leaves", LowPoly.Cone7, w.Mat(new Color(0.35f, 0.75f, 0.35f), 0.4f), t, new Vector3(0, -0.07f, 0), new Vector3(0.13f, 0.25f, 0.13f));
                break;
            case MenuIcon.Copy:
                LowPoly.Part("Sheet1", LowPoly.Cube, white, t, new Vector3(-0.03f, 0.03f, 0.02f), new Vector3(0.14f, 0.18f, 0.02f));
                LowPoly.Part("Sheet2", LowPoly.Cube, gold, t, new Vector3(0.03f, -0.03f, -0.01f), new Vector3(0.14f, 0.18f, 0.02f));
                break;
            case MenuIcon.Key:
                LowPoly.Part("Ring", LowPoly.Cyl8, gold, t, new Vector3(-0.07f, 0, 0), new Vector3(0.07f, 0.03f, 0.07f), Quaternion.Euler(90, 0, 0));
                LowPoly.Part("Blade", LowPoly.Cube, gold, t, new Vector3(0.05f, 0, 0), new Vector3(0.16f, 0.04f, 0.03f));
                LowPoly.Part("Tooth", LowPoly.Cube, gold, t, new Vector3(0.1f, -0.04f, 0), new Vector3(0.03f, 0.06f, 0.03f));
                break;
        }
    }

    /// <summary>
    /// fontSize, characterSize, style, anchor and color are set after FontKit.Apply, so these
    /// values are the final ones on the TextMesh.
    /// </summary>
    static TextMesh Label(Transform parent, string text, Vector3 pos, Color c)
    {
        var go = new GameObject("Label");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        var tm = go.AddComponent<TextMesh>();
        tm.text = text;
        FontKit.Apply(tm, true);
        tm.fontSize = 90;
        tm.characterSize = 0.026f;
        tm.fontStyle = FontStyle.Normal;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.color = c;
        return tm;
    }

    public void SetHover(bool h)
    {
        // Only the false-to-true edge adds the +9 wobble kick and the plop sound, so calling
        // SetHover(true) every frame fires them once.
        if (h && !hover) { wobbleVel += 9f; SoundFX.Play2D(SoundFX.Plop, 0.35f); }
        hover = h;
    }

    public void Click()
    {
        // Press squash; Update springs the scale back up
        scale = 0.82f;
        // A negative kick, opposite to the hover kick, so a press tilts and squashes the other
        // way.
        wobbleVel -= 14f;
        SoundFX.Play2D(SoundFX.Pickup, 0.5f);
        PotionWorld.I.Burst(icon.position, faceColor, 18, 2.5f, 0.07f, 0.5f, 0.3f, true);
        // The icon field must be set, so calling Click on a button not made by Create throws
        // before onClick runs.
        onClick?.Invoke();
    }

    void Update()
    {
        // Caps the step at 0.05 s, so a 0.2 s hitch is integrated as 0.05 s and the explicit
        // spring steps stay stable.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        // Jelly wobble (spring)
        float wAccel = -wobble * 160f - wobbleVel * 7f;
        // Velocity is updated first and the new velocity moves the position. Stiffness 160 gives
        // about 12.6 rad/s (about 2 Hz), and damping 7 gives a damping ratio of about 0.28, so
        // several bounces show.
        wobbleVel += wAccel * dt; wobble += wobbleVel * dt;

        float target = hover ? 1.08f : 1f;
        // Stiffness 200 and damping 14 give a damping ratio of about 0.49. After Click drops scale
        // to 0.82, it springs back past the target before settling.
        float sAccel = (target - scale) * 200f - scaleVel * 14f;
        scaleVel += sAccel * dt; scale += scaleVel * dt;

        float t = Time.time + phase;
        float dance = hover ? Mathf.Sin(t * 9f) * 0.035f : 0f; // hover dance
        // Wobble widens x while shrinking y (squash and stretch), and the hover dance adds ±0.035
        // the same way; z follows only the spring scale.
        visual.localScale = new Vector3(scale * (1f + wobble * 0.05f + dance),
                                        scale * (1f - wobble * 0.07f - dance), scale);
        visual.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.3f) * 2f,
                                                Mathf.Sin(t * 0.9f) * 3f,
                                                wobble * 4f + (hover ? Mathf.Sin(t * 7f) * 3f : 0));
        // The hover offset switches instantly, with no easing; only the y bob is continuous.
        visual.localPosition = new Vector3(hover ? -0.12f : 0f,
                                           Mathf.Sin(t * 1.7f) * 0.03f,
                                           hover ? -0.15f : 0f);

        // Face glow ramps: pastel idle -> glowy hover
        glow = Mathf.MoveTowards(glow, hover ? 1f : 0f, dt * 5f);
        // Emission runs from faceColor × 0.2 when idle to × 1.3 at full glow; at a rate of 5 per
        // second the ramp takes 0.2 s.
        faceMat.SetColor("_EmissionColor", faceColor * (0.2f + glow * 1.1f));

        // Icon: sways when idle, spins on hover
        icon.localRotation = Quaternion.Euler(0,
            hover ? (t * 220f) % 360f : Mathf.Sin(t * 1.5f) * 20f,
            Mathf.Sin(t * 2.1f) * 8f);
        // Hovered, the icon spins at 220° per second and grows to 1.25× with glow; idle, it sways
        // ±20°.
        icon.localScale = Vector3.one * (1f + glow * 0.25f);
    }
}
