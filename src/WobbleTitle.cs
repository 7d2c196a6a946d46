using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// The main menu's title in chunky block letters, one child per letter with a box collider, so a
/// mouse ray (Menu3D) or the scholar's spark (MenuActors) can poke a letter and set it wobbling on
/// a damped spring until it settles back where it was built.
/// </summary>
public class WobbleTitle : MonoBehaviour
{
    /// <summary>The title as the menu spells it; a space is a gap, not a letter.</summary>
    public const string Text = "WOBBLE WIZARDS";
    const float Cell = 0.2f, Depth = 0.25f, Gap = 0.2f;
    const float Stiffness = 160f, Damping = 7f, TiltKick = 250f, PopKick = 2.5f;

    // Glyphs on a 5-row grid, top row first; '#' is a block.
    static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
    {
        { 'W', new[] { "#...#", "#...#", "#.#.#", "#.#.#", ".#.#." } },
        { 'O', new[] { "###", "#.#", "#.#", "#.#", "###" } },
        { 'B', new[] { "##.", "#.#", "##.", "#.#", "##." } },
        { 'L', new[] { "#..", "#..", "#..", "#..", "###" } },
        { 'E', new[] { "###", "#..", "##.", "#..", "###" } },
        { 'I', new[] { "###", ".#.", ".#.", ".#.", "###" } },
        { 'Z', new[] { "###", "..#", ".#.", "#..", "###" } },
        { 'A', new[] { ".#.", "#.#", "###", "#.#", "#.#" } },
        { 'R', new[] { "##.", "#.#", "##.", "#.#", "#.#" } },
        { 'D', new[] { "##.", "#.#", "#.#", "#.#", "##." } },
        { 'S', new[] { ".##", "#..", ".#.", "..#", "##." } },
    };

    class Letter
    {
        public Transform t;
        public Vector3 restPos, restScale;
        public Quaternion restRot;
        public float angle, angleVel, pop, popVel;
        public bool moving;
    }
    readonly List<Letter> letters = new List<Letter>();

    public void Build()
    {
        var pw = PotionWorld.I;
        float width = 0f;
        foreach (char ch in Text) width += (ch == ' ' ? 3 : GlyphOf(ch)[0].Length) * Cell + Gap;
        width -= Gap;
        float x = -width / 2f;
        int n = 0;
        foreach (char ch in Text)
        {
            if (ch == ' ') { x += 3 * Cell + Gap; continue; }
            var rows = GlyphOf(ch);
            float w = rows[0].Length * Cell;
            var lt = new GameObject("Letter_" + ch).transform;
            lt.SetParent(transform, false);
            // The letter's origin is its bottom centre, so the wobble rocks it on its foot.
            lt.localPosition = new Vector3(x + w / 2f, 0f, 0f);
            // Warm golds shading letter by letter.
            var mat = pw.Mat(Color.Lerp(new Color(1f, 0.82f, 0.3f), new Color(1f, 0.55f, 0.25f), (n % 3) / 2f), 0.4f);
            // Each column's vertical runs of blocks become one cube each.
            for (int c = 0; c < rows[0].Length; c++)
                for (int r = 0; r < rows.Length; r++)
                {
                    if (rows[r][c] != '#') continue;
                    int end = r;
                    while (end + 1 < rows.Length && rows[end + 1][c] == '#') end++;
                    float top = (rows.Length - r) * Cell, bottom = (rows.Length - 1 - end) * Cell;
                    var part = LowPoly.Part("Block", LowPoly.Cube, mat, lt,
                        new Vector3((c + 0.5f) * Cell - w / 2f, (top + bottom) / 2f, 0f), new Vector3(Cell, top - bottom, Depth));
                    // Only the letter's own box answers rays, so a hit names the letter.
                    var pc = part.GetComponent<Collider>();
                    pc.enabled = false;
                    Destroy(pc);
                    r = end;
                }
            var box = lt.gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, rows.Length * Cell / 2f, 0f);
            box.size = new Vector3(w, rows.Length * Cell, Depth);
            letters.Add(new Letter { t = lt, restPos = lt.localPosition, restRot = lt.localRotation, restScale = lt.localScale });
            x += w + Gap;
            n++;
        }
    }

    /// <summary>Sets the letter rocking and popping. A letter still swinging wide ignores pokes, so a
    /// pointer resting on it (Menu3D pokes every frame) doesn't keep pumping it.</summary>
    public void Poke(Transform letter)
    {
        foreach (var l in letters)
        {
            if (l.t != letter) continue;
            if (l.moving && (Mathf.Abs(l.angle) > 3f || Mathf.Abs(l.angleVel) > TiltKick * 0.25f)) return;
            float dir = l.angleVel != 0f ? Mathf.Sign(l.angleVel) : (Random.value < 0.5f ? -1f : 1f);
            l.angleVel = dir * TiltKick;
            l.popVel = PopKick;
            l.moving = true;
            return;
        }
    }

    /// <summary>One of the letters, or null before Build.</summary>
    public Transform RandomLetter()
    {
        return letters.Count == 0 ? null : letters[Random.Range(0, letters.Count)].t;
    }

    void Update()
    {
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        foreach (var l in letters)
        {
            if (!l.moving || l.t == null) continue;
            // Damped springs: the tilt in degrees, the pop as a fraction of the letter's size.
            l.angleVel += (-Stiffness * l.angle - Damping * l.angleVel) * dt;
            l.angle += l.angleVel * dt;
            l.popVel += (-Stiffness * l.pop - Damping * l.popVel) * dt;
            l.pop += l.popVel * dt;
            if (Mathf.Abs(l.angle) < 0.05f && Mathf.Abs(l.angleVel) < 0.5f && Mathf.Abs(l.pop) < 0.001f && Mathf.Abs(l.popVel) < 0.01f)
            {
                l.angle = l.angleVel = l.pop = l.popVel = 0f;
                l.moving = false;
            }
            l.t.localRotation = l.restRot * Quaternion.Euler(0f, 0f, l.angle);
            l.t.localScale = new Vector3(l.restScale.x * (1f - l.pop * 0.5f), l.restScale.y * (1f + l.pop), l.restScale.z);
            l.t.localPosition = l.restPos + Vector3.up * Mathf.Max(0f, l.pop) * 0.5f;
        }
    }

    static string[] GlyphOf(char ch)
    {
        // Characters without a glyph show as a solid block.
        return Glyphs.TryGetValue(ch, out var g) ? g : new[] { "###", "###", "###", "###", "###" };
    }
}
