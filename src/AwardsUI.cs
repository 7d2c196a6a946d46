/*
 * Parses a packed list of round awards and shows them for 7.5 seconds as a row of cards that rise
 * into place one after another. Show replaces the list and stamps the time. Draw reads both on
 * every call, and because it uses Unity GUI calls it has to run inside OnGUI.
 */
using System.Collections.Generic;
using UnityEngine;

/// Round-end gala cards.
public static class AwardsUI
{
    struct Award { public string title, name, value; }
    static readonly List<Award> awards = new();
    /// <summary>
    /// Starts far in the past so that Draw shows nothing before the first call to Show.
    /// </summary>
    static float shownAt = -99;

    public static void Show(string packed)
    {
        awards.Clear();
        // Entries are separated by ';' and their fields by '|'. Any entry that does not have
        // exactly three fields is dropped.
        foreach (var part in packed.Split(';'))
        {
            var f = part.Split('|');
            if (f.Length == 3) awards.Add(new Award { title = f[0], name = f[1], value = f[2] });
        }
        shownAt = Time.time;
        if (awards.Count > 0) SoundFX.Play2D(SoundFX.Win, .6f);
    }

    public static void Draw()
    {
        const float dur = 7.5f;
        float age = Time.time - shownAt;
        if (age > dur || awards.Count == 0 || Lobby.CleanShots) return;
        UI.Init();
        float W = Screen.width, H = Screen.height;
        // With W=1280 and three awards, (1200/3)-16 gives 384, which is capped at 270. The row is
        // then 842 wide and starts at x=219.
        float cardW = Mathf.Min(270, (W - 80) / awards.Count - 16), cardH = 150;
        float totalW = awards.Count * (cardW + 16) - 16;
        float x0 = (W - totalW) / 2, y0 = H * .56f;

        var title = new GUIStyle(UI.CenterBig) { fontSize = 36 };
        title.normal.textColor = new Color(1f, .82f, .3f);
        UI.ShadowLabel(new Rect(0, y0 - 58, W, 50), "ROUND AWARDS", title);

        for (int i = 0; i < awards.Count; i++)
        {
            float t = Mathf.Clamp01((age - i * .35f) * 3f);
            if (t <= 0) continue;
            // Card i starts 0.35 s after the card before it. This curve overshoots and peaks at
            // about 1.41 when t is 2/3, so the card first lifts about 25 px above its resting
            // place and settles there at t=1.
            float rise = t < 1 ? Mathf.Sin(t * Mathf.PI * .75f) / Mathf.Sin(Mathf.PI * .75f) : 1;
            var r = new Rect(x0 + i * (cardW + 16), y0 + (1 - rise) * 60, cardW, cardH);
            UI.Panel(r);
            var sub = new GUIStyle(UI.Small) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            sub.normal.textColor = UI.Gold;
            GUI.Label(new Rect(r.x, r.y + 14, r.width, 22), awards[i].title.ToUpperInvariant(), sub);
            UI.ShadowLabel(new Rect(r.x + 6, r.y + 46, r.width - 12, 40), awards[i].name, new GUIStyle(UI.Center) { fontSize = 22 });
            var v = new GUIStyle(UI.Center) { fontSize = 16 };
            v.normal.textColor = new Color(.85f, .8f, 1);
            GUI.Label(new Rect(r.x, r.y + 96, r.width, 30), awards[i].value, v);
        }
    }
}
