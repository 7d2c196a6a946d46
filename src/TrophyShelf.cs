using UnityEngine;

// A trophy shelf: mastered potions glow on it, with a cup in the wizard's league colour on top
// and a lit plaque, all drawn from the wizard's own record.
public class TrophyShelf : MonoBehaviour
{
    int builtVersion = -1;
    Transform content;
    TextMesh sign;

    void Update()
    {
        // Rebuilds only when the profile version changes. The initial -1 forces one build as soon
        // as profile data exists.
        if (Profile.Data == null || Profile.Version == builtVersion) return;
        builtVersion = Profile.Version;
        Rebuild();
    }

    void Rebuild()
    {
        var pw = PotionWorld.I;
        // Destroy is deferred to the end of the frame, so the old and new content both exist for
        // that frame. The whole display is always replaced, never patched.
        if (content != null) Destroy(content.gameObject);
        content = new GameObject("Trophies").transform;
        content.SetParent(transform, false);
        var data = Profile.Data;

        // ---- the cup: a glowing goblet in the wizard's league colour, with a star per achievement (up to 12) ----
        var cupCol = Profile.LeagueColor(data.elo);
        var cupMat = pw.Mat(cupCol, 0.8f);
        LowPoly.Part("CupBase", LowPoly.Cyl8, cupMat, content, new Vector3(-1.1f, 0.07f, 0f), new Vector3(0.12f, 0.05f, 0.12f));
        LowPoly.Part("CupStem", LowPoly.Cyl8, cupMat, content, new Vector3(-1.1f, 0.12f, 0f), new Vector3(0.03f, 0.12f, 0.03f));
        var cupMesh = LowPoly.Cached("Cup", () => LowPoly.Lathe(new[] {
            new Vector2(0f, 0f), new Vector2(0.4f, 0.05f), new Vector2(1.0f, 0.7f), new Vector2(0.9f, 1f), new Vector2(0f, 1f) }, 8));
        LowPoly.Part("Cup", cupMesh, cupMat, content, new Vector3(-1.1f, 0.24f, 0f), new Vector3(0.15f, 0.2f, 0.15f));
        int badges = data.achievements.Count;
        // At most 12 stars, in two rows of 6. For example, b = 7 gives column 1, row 1, at x =
        // -0.58, y = 0.32.
        for (int b = 0; b < Mathf.Min(badges, 12); b++)
            LowPoly.Part("Star", LowPoly.Octa, pw.Mat(new Color(1f, 0.85f, 0.3f), 1.5f), content,
                new Vector3(-0.8f + (b % 6) * 0.22f, 0.12f + (b / 6) * 0.2f, 0f), new Vector3(0.14f, 0.14f, 0.04f),
                Quaternion.Euler(0f, 0f, 45f));

        // ---- one glowing bottle per fully-mastered potion (tier 5) ----
        int idx = 0;
        foreach (var p in PotionLibrary.Potions)
        {
            if (Profile.MasteryTier(p.type) < 5) continue;
            var b = pw.MakeBottle(p.type, content);
            // Bottles sit on one row at y = -0.62. The x slot repeats every 10 bottles.
            b.transform.localPosition = new Vector3(-1.2f + (idx % 10) * 0.26f, -0.62f, 0f);
            b.transform.localScale = Vector3.one * 0.3f;
            // Only renderers named exactly "Cork" get the gold material.
            foreach (var r in b.GetComponentsInChildren<MeshRenderer>())   // make the corks gleam like trophies
                if (r.name == "Cork") r.sharedMaterial = pw.Mat(new Color(1f, 0.8f, 0.25f), 1.2f);
            idx++;
        }

        // ---- a lit plaque with the wizard's level, league and counts ----
        var sgo = new GameObject("Sign"); sgo.transform.SetParent(content, false);
        sgo.transform.localPosition = new Vector3(0f, 0.75f, -0.05f);
        sgo.transform.localRotation = Quaternion.identity;
        sign = sgo.AddComponent<TextMesh>();
        FontKit.Apply(sign, true);
        sign.fontSize = 64; sign.characterSize = 0.025f;
        sign.anchor = TextAnchor.MiddleCenter; sign.color = new Color(1f, 0.9f, 0.6f);
        // badges counts every achievement, even past the 12 stars drawn. idx is the number of
        // tier-5 bottles placed above.
        sign.text = $"YOUR TROPHIES  -  Level {data.level}  -  {Profile.League(data.elo)}\n{badges} achievements   {idx} mastered potions";
    }
}
