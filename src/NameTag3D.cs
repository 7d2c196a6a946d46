using UnityEngine;

/// <summary>
/// A name floating over a fighter, the way a Minecraft nametag does: a dark
/// plate behind the name and a shadow beneath it so it stays readable against
/// a bright sky, an amethyst gem pinned to the plate, and a slim health bar
/// under it.
///
/// These are 3D objects made of the same low-poly parts as the world, turned
/// to face the camera.
/// </summary>
public class NameTag3D : MonoBehaviour
{
    Combatant target;
    Transform plate, fill, fillBack, gem;
    TextMesh nameText, nameShadow, titleLine;
    Material fillMat;

    /// <summary>
    /// The tag isn't parented to the fighter; it follows in LateUpdate and destroys itself once the
    /// fighter is gone.
    /// </summary>
    public static void Create(Combatant c)
    {
        var go = new GameObject("NameTag_" + c.name);
        var tag = go.AddComponent<NameTag3D>();
        tag.target = c;
        tag.Build();
    }

    Transform[] voiceBars = new Transform[3];

    void Build()
    {
        var pw = PotionWorld.I;
        var col = Color.white;
        var pn = target.GetComponent<PlayerNet>();
        // Colour is chosen once; a player tagged before spawning keeps white.
        if (pn != null && target.IsSpawned) col = pn.RobeColor;
        else if (!target.isPlayer) col = new Color(0.95f, 0.75f, 0.35f); // opponents read gold

        plate = LowPoly.Part("Plate", LowPoly.Cube, pw.Mat(new Color(0.10f, 0.07f, 0.16f), 0.15f), transform,
            new Vector3(0, 0.07f, 0.02f), new Vector3(1.2f, 0.34f, 0.02f)).transform;
        // Trim on the plate's edge picks up the fighter's colour.
        LowPoly.Part("PlateEdge", LowPoly.Cube, pw.Mat(col, 0.6f), transform,
            new Vector3(0, -0.105f, 0.025f), new Vector3(1.2f, 0.025f, 0.02f));
        // The relabel step finds "PlateEdge" by name, so that part's name must stay as it is.
        gem = LowPoly.Part("Gem", LowPoly.Gem, pw.Mat(col, 1.6f), transform,
            new Vector3(-0.5f, 0.12f, -0.01f), Vector3.one * 0.11f).transform;

        nameShadow = MakeText(new Vector3(0.012f, 0.108f, 0.005f), new Color(0, 0, 0, 0.6f));
        nameText = MakeText(new Vector3(0f, 0.12f, 0f), Color.white);
        titleLine = MakeText(new Vector3(0f, 0.36f, 0f), new Color(1f, 0.82f, 0.45f));
        titleLine.characterSize = 0.018f;

        // Health bar.
        fillBack = LowPoly.Part("BarBack", LowPoly.Cube, pw.Mat(new Color(0.05f, 0.03f, 0.08f), 0f), transform,
            new Vector3(0, -0.03f, 0.005f), new Vector3(1f, 0.07f, 0.01f)).transform;
        // A copied material, so recolouring this bar tints no other user of the base.
        fillMat = new Material(pw.Mat(new Color(0.4f, 0.9f, 0.4f), 0.8f));
        fill = LowPoly.Part("BarFill", LowPoly.Cube, fillMat, transform,
            new Vector3(0, -0.03f, 0f), new Vector3(0.96f, 0.05f, 0.012f)).transform;

        // Voice: little rising bars while this person is talking,
        // so "who is talking" reads without opening any chat UI.
        for (int i = 0; i < 3; i++)
            voiceBars[i] = LowPoly.Part("Voice", LowPoly.Cube, pw.Mat(new Color(0.5f, 1f, 0.6f), 1.5f), transform,
                new Vector3(0.52f + i * 0.05f, 0.12f, -0.01f), new Vector3(0.03f, 0.1f, 0.01f)).transform;

        // Labels cast no shadow.
        foreach (var r in GetComponentsInChildren<Renderer>())
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // The bar's copied material is this tag's own, so it goes with the tag.
    void OnDestroy() { if (fillMat != null) Destroy(fillMat); }

    TextMesh MakeText(Vector3 pos, Color c)
    {
        var go = new GameObject("Name");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = pos;
        var t = go.AddComponent<TextMesh>();
        FontKit.Apply(t, true);
        t.fontSize = 64;
        t.characterSize = 0.028f;
        t.anchor = TextAnchor.MiddleCenter;
        t.color = c;
        return t;
    }

    void LateUpdate()
    {
        if (target == null) { Destroy(gameObject); return; }
        var cam = Camera.main;
        // The local player never sees their own tag.
        bool show = cam != null && target.IsSpawned && !target.Dead && !target.HiddenFromOthers
                    && !(target.IsOwner && target.isPlayer);
        float dist = cam != null ? Vector3.Distance(cam.transform.position, target.transform.position) : 0f;
        if (dist > 40f) show = false;

        var rag = target.GetComponent<PlayerRagdoll>();
        if (rag != null && rag.Active) show = false; // the name goes when they do

        // TextMesh labels and quads ignore layers and camera masks, so the only
        // way to make a tag vanish for one player is to not render it.
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SetActive(show);
        if (!show) return;

        float scale = target.transform.localScale.y;
        // With scale 1 the tag sits 2.4 above the fighter's pivot.
        transform.position = target.transform.position + Vector3.up * (2.25f * scale + 0.15f);
        // Face the camera, growing a little with distance so it stays readable.
        transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        // 10 m gives 1.0; nearer than about 1 m clamps to 0.6, beyond 30 m to 1.9.
        transform.localScale = Vector3.one * Mathf.Clamp(0.55f + dist * 0.045f, 0.6f, 1.9f);

        var pn = target.GetComponent<PlayerNet>();
        string nameLine = "";
        if (pn != null && pn.IsSpawned) nameLine = "[" + pn.Level + "] " + target.Name;
        else nameLine = target.Name;
        // Level, then the title you've earned and the league your rating puts
        // you in, for networked players.
        if (pn != null && pn.IsSpawned)
        {
            string custom = pn.Title;
            string sub = (string.IsNullOrEmpty(custom) ? "" : "\"" + custom + "\"   ") + Profile.League(pn.Elo);
            // Text and colour are written only on change, as each text write rebuilds the mesh.
            if (titleLine.text != sub)
            {
                titleLine.text = sub;
                titleLine.color = Profile.LeagueColor(pn.Elo);
            }
        }
        else if (titleLine.text != "")
        {
            titleLine.text = "";
        }

        if (nameLine != shownName)
        {
            shownName = nameLine;
            nameText.text = nameLine;
            nameShadow.text = nameLine;

            // Ten characters give 1.55; names of 22 or more hit the 2.8 cap.
            float width = Mathf.Clamp(0.5f + nameLine.Length * 0.105f, 0.9f, 2.8f);
            plate.localScale = new Vector3(width, 0.34f, 0.02f);
            transform.Find("PlateEdge").localScale = new Vector3(width, 0.025f, 0.02f);
            // Name centred, gem pinned near the left edge (Minecraft puts an
            // icon at the start of the name tag).
            gem.localPosition = new Vector3(-width / 2 + 0.11f, 0.12f, -0.01f);
            nameText.transform.localPosition = new Vector3(0.02f, 0.12f, 0f);
            nameShadow.transform.localPosition = new Vector3(0.032f, 0.108f, 0.005f);
            fillBack.localScale = new Vector3(width - 0.2f, 0.07f, 0.01f);
            for (int i = 0; i < 3; i++)
                voiceBars[i].localPosition = new Vector3(width / 2 - 0.16f + i * 0.05f, 0.12f, -0.01f);
            // Forces a bar redraw at the new width; the negative value makes it snap to current
            // health instead of easing up from empty.
            shownHealth = -1f;
        }

        // Bar: eases toward the real value and shifts from green to red.
        float hp = Mathf.Clamp01(target.Health / target.maxHealth);
        if (Mathf.Abs(hp - shownHealth) > 0.001f)
        {
            // Moves 1.5 of the bar per second, so full to empty takes about 0.67 s.
            shownHealth = Mathf.MoveTowards(shownHealth < 0 ? hp : shownHealth, hp, Time.deltaTime * 1.5f);
            float w = fillBack.localScale.x - 0.04f;
            fill.localScale = new Vector3(w * shownHealth, 0.05f, 0.012f);
            // Keeps the fill's left edge at -w/2 so it shrinks toward the left.
            fill.localPosition = new Vector3(-w / 2 + w * shownHealth / 2, -0.03f, 0f);
            var c = Color.Lerp(new Color(0.95f, 0.25f, 0.25f), new Color(0.4f, 0.9f, 0.4f), shownHealth);
            fillMat.SetColor("_BaseColor", c);
            fillMat.SetColor("_EmissionColor", c * 0.8f);
        }

        // Voice beside the name, when they are talking.
        var vc = target.GetComponent<VoiceChat>();
        bool speaking = vc != null && vc.Speaking;
        for (int i = 0; i < 3; i++)
        {
            voiceBars[i].gameObject.SetActive(speaking);
            if (speaking)
                voiceBars[i].localScale = new Vector3(0.03f, 0.04f + Mathf.Abs(Mathf.Sin(Time.time * 12f + i * 1.7f)) * 0.12f, 0.01f);
        }

        // The gem turns.
        gem.localRotation = Quaternion.Euler(0f, Time.time * 90f, 0f);
    }

    /// <summary>
    /// An empty name never differs from this, so such a tag keeps its creation layout.
    /// </summary>
    string shownName = "";
    float shownHealth = -1f;
}
