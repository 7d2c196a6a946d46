/*
 * Shows a short-lived speech bubble above a transform and plays a voice blip. Say keeps one bubble
 * per target in a static dictionary, destroying the previous bubble before storing the new one. It
 * picks a clip by the text's opening letters and a pitch from the speaker's effects. SpeechBubble
 * builds its geometry once in Init. Each LateUpdate it follows the target, turns to the main
 * camera, scales with age and distance, and destroys itself after 2.4 s.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Speech bubbles over a wizard's head.
/// One per wizard at a time; each new one replaces the last.
/// </summary>
public static class Speech
{
    static readonly Dictionary<Transform, SpeechBubble> active = new Dictionary<Transform, SpeechBubble>();

    public static void Say(Transform target, string text)
    {
        // Null targets and empty text do nothing: no bubble and no sound.
        if (target == null || string.IsNullOrEmpty(text)) return;
        SpeechBubble old;
        // old != null also catches a bubble that already destroyed itself; its stale entry is
        // simply overwritten below.
        if (active.TryGetValue(target, out old) && old != null) Object.Destroy(old.gameObject);

        var go = new GameObject("Speech");
        var bubble = go.AddComponent<SpeechBubble>();
        bubble.Init(target, text);
        active[target] = bubble;

        // little voice blip — big heads and tiny wizards squeak, giants rumble
        var speaker = target.GetComponent<Combatant>();
        // Effects multiply: a base of 1.0 with BigHead and Tiny gives 1.0 × 1.6 × 1.7 = 2.72,
        // while Giant alone gives 0.6.
        float pitch = Random.Range(0.85f, 1.3f);
        if (speaker != null && speaker.Has(EffectType.BigHead)) pitch *= 1.6f;
        if (speaker != null && speaker.Has(EffectType.Giant)) pitch *= 0.6f;
        if (speaker != null && speaker.Has(EffectType.Tiny)) pitch *= 1.7f;
        // Prefix checks run in order, and any text matching none of them gets the Babble clip.
        AudioClip vclip = text.StartsWith("ACHOO") ? SoundFX.Achoo : text.StartsWith("POP") ? SoundFX.PopSound
                        : text.StartsWith("BAWK") ? SoundFX.Cluck : text.StartsWith("*BU") ? SoundFX.Burp
                        : SoundFX.Babble;
        SoundFX.PlayPitched(vclip, target.position + Vector3.up * 1.6f, 0.75f, pitch);
    }
}

/// <summary>
/// Bubble object that follows its target in world space and removes itself after 2.4 s, or as soon
/// as the target or main camera is gone.
/// </summary>
public class SpeechBubble : MonoBehaviour
{
    Transform target;
    Transform plate;
    TextMesh text;
    float born;

    public void Init(Transform t, string s)
    {
        target = t;
        born = Time.time;

        // dark rim, cream plate and a little tail pointing down at the speaker
        var world = PotionWorld.I;
        // Width grows by 0.115 per character over 0.35 and is clamped: 8 characters give 1.27, 4
        // or fewer hit the 0.9 floor, and 27 or more hit the 3.4 cap.
        float w = Mathf.Clamp(0.35f + s.Length * 0.115f, 0.9f, 3.4f);
        // The rim is 0.07 wider and taller than the plate and sits just behind it, showing as a
        // dark outline; the tail hangs under the left quarter.
        LowPoly.Part("Rim", LowPoly.Cube, world.Mat(new Color(0.12f, 0.08f, 0.18f), 0f), transform, new Vector3(0f, 0f, 0.012f), new Vector3(w + 0.07f, 0.47f, 0.01f));
        plate = LowPoly.Part("Plate", LowPoly.Cube, world.Mat(new Color(1f, 0.98f, 0.92f), 0.3f), transform, Vector3.zero, new Vector3(w, 0.4f, 0.02f)).transform;
        LowPoly.Part("Tail", LowPoly.Cone7, world.Mat(new Color(1f, 0.98f, 0.92f), 0.3f), transform, new Vector3(-w * 0.25f, -0.26f, 0f), new Vector3(0.1f, 0.18f, 0.02f), Quaternion.Euler(0f, 0f, 160f));

        var tg = new GameObject("Text");
        tg.transform.SetParent(transform, false);
        // Negative z places the text slightly in front of the plate so it draws over it.
        tg.transform.localPosition = new Vector3(0f, 0.01f, -0.02f);
        text = tg.AddComponent<TextMesh>();
        FontKit.Apply(text, true);
        text.fontSize = 64;
        text.characterSize = 0.03f;
        text.anchor = TextAnchor.MiddleCenter;
        text.color = new Color(0.15f, 0.08f, 0.22f);
        text.text = s;

        // Turns shadows off for every part, so the bubble casts none on the world.
        foreach (var r in GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    void LateUpdate()
    {
        float age = Time.time - born;
        var cam = Camera.main;
        // Lifetime ends at 2.4 s, the moment the pop curve reaches zero.
        if (target == null || age > 2.4f || cam == null) { Destroy(gameObject); return; }

        // your own bubble would sit right in front of the first-person camera — hide it
        bool isLocal = Combatant.Local != null && target == Combatant.Local.transform && !Spectator.Active;
        // Only the children are toggled, so a hidden bubble keeps aging and is still destroyed on
        // time.
        foreach (Transform kid in transform) kid.gameObject.SetActive(!isLocal);

        float h = Mathf.Max(0.5f, target.localScale.y);
        // Height follows the target's vertical scale, floored at 0.5, and drifts up 0.15 per
        // second; at scale 1 it starts 3.3 above the target.
        transform.position = target.position + Vector3.up * (2.75f * h + 0.55f + age * 0.15f);
        // Forward points from the camera to the bubble, which turns the front of the text toward
        // the viewer.
        transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        float d = Vector3.Distance(cam.transform.position, transform.position);
        // Pops from 0.2 to 1.15 in 0.15 s, settles to 1 by 0.25 s, holds, then shrinks to 0
        // between 2.1 s and 2.4 s.
        float pop = age < 0.15f ? Mathf.Lerp(0.2f, 1.15f, age / 0.15f)
                  : age < 0.25f ? Mathf.Lerp(1.15f, 1f, (age - 0.15f) / 0.1f)
                  : age > 2.1f ? Mathf.Lerp(1f, 0f, (age - 2.1f) / 0.3f) : 1f;
        // A distance factor of 0.6 + 0.04 per metre keeps far bubbles readable: 10 m gives 1.0,
        // anything under 2.5 m gets the 0.7 floor, and 35 m or more gets the 2.0 cap.
        transform.localScale = Vector3.one * pop * Mathf.Clamp(0.6f + d * 0.04f, 0.7f, 2f);
    }
}
