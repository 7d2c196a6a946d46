/*
 * Covers the screen with whipped-cream splats while the local combatant has the Creamed effect.
 * Draw must run inside an OnGUI pass. On the first repaint of an effect it rolls eleven random
 * splats, and on every later repaint it draws each splat and a drip below it, all sliding down and
 * fading as the effect runs out. The blob texture is built once and cached. startedFor returns to
 * -1 when the effect ends, so the next hit rolls new splats.
 */
using UnityEngine;

/// <summary>
/// The "Impractical Jokers" pie in the face: whip cream splatters over the screen and slowly slides off while
/// you're creamed. Purely cosmetic.
/// </summary>
public static class CreamScreen
{
    static Texture2D blob;
    static float startedFor = -1f;
    /// <summary>
    /// Per splat: x and y as fractions of screen width and height, size as a fraction of the
    /// shorter side, and slide in screen heights per second.
    /// </summary>
    static readonly Vector4[] splats = new Vector4[11];   // x, y, size, slide

    static Texture2D Blob()
    {
        if (blob != null) return blob;
        blob = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        // A fixed seed gives the same blob outline on every run.
        System.Random rng = new System.Random(7);
        float[] wobble = new float[12];
        for (int i = 0; i < wobble.Length; i++) wobble[i] = (float)rng.NextDouble();
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                float fx = (x - 64f) / 64f;
                float fy = (y - 64f) / 64f;
                // Maps the pixel's angle onto one of twelve lobes: Atan2 gives minus pi to pi,
                // which is scaled to 0..12, and the modulo folds exactly 12 back to lobe 0.
                int lobe = (int)((Mathf.Atan2(fy, fx) / (Mathf.PI * 2) + 0.5f) * wobble.Length) % wobble.Length;
                float radius = 0.7f + wobble[lobe] * 0.25f;
                float d = Mathf.Sqrt(fx * fx + fy * fy);
                float a = Mathf.Clamp01((radius - d) * 12f);
                float shade = 0.9f + 0.1f * Mathf.Clamp01(1f - (fx + 0.3f) * (fx + 0.3f) - (fy - 0.3f) * (fy - 0.3f));
                blob.SetPixel(x, y, new Color(shade, shade * 0.98f, shade * 0.9f, a));
            }
        blob.Apply();
        return blob;
    }

    public static void Draw()
    {
        Combatant me = Combatant.Local;
        if (me == null || !me.Has(EffectType.Creamed)) { startedFor = -1f; return; }
        if (Event.current.type != UnityEngine.EventType.Repaint) return;

        if (startedFor < 0)
        {
            startedFor = Time.time;
            for (int i = 0; i < splats.Length; i++)
                splats[i] = new Vector4(Random.Range(0.05f, 0.95f), Random.Range(0.05f, 0.8f),
                                        Random.Range(0.18f, 0.42f), Random.Range(0.01f, 0.04f));
        }
        float t = Time.time - startedFor;
        // Alpha fades over the last 1.5 seconds of the effect: with 0.75 s left it is 0.5 * 0.97 ≈
        // 0.49.
        float strength = Mathf.Clamp01(me.Remaining(EffectType.Creamed) / 1.5f) * 0.97f;
        float w = Screen.width, h = Screen.height;
        Color prev = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, strength);
        Texture2D tex = Blob();
        for (int i = 0; i < splats.Length; i++)
        {
            // Splats pop in at 60% size and reach full size after about 0.067 s.
            float s = splats[i].z * Mathf.Min(w, h) * Mathf.Min(1f, 0.6f + t * 6f);
            float x = splats[i].x * w - s / 2f;
            float y = splats[i].y * h - s / 2f + t * splats[i].w * h;
            GUI.DrawTexture(new Rect(x, y, s, s), tex);
            // A little drip down the glass
            GUI.DrawTexture(new Rect(x + s * 0.42f, y + s * 0.6f, s * 0.16f, s * 0.35f + t * splats[i].w * h * 0.6f), tex);
        }
        GUI.color = prev;
    }
}
