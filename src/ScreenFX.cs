using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// Screen-space juice: low-health red vignette, low-HP heartbeat, camera fade flashes,
// the pause blur volume and the shared realtime shake trauma.
public class ScreenFX : MonoBehaviour
{
    public static ScreenFX I;
    static Texture2D white;
    /// <summary>
    /// Fade starts at 1, so the scene fades in from dark.
    /// </summary>
    float fade = 1f, fadeTarget = 0f, fadeSpeed = 1.2f;
    float trauma;
    float nextBeat;
    Volume blurVolume;

    void Awake()
    {
        // The latest Awake becomes the instance; the static helpers do nothing while none exists.
        I = this;
        white = Texture2D.whiteTexture;

        // GPU pause blur: a vignette + desaturation volume whose weight is 0 normally and eased to
        // 1 while the pause menu is open
        var prof = ScriptableObject.CreateInstance<VolumeProfile>();
        var vig = prof.Add<Vignette>(true);
        vig.intensity.Override(0.45f);
        vig.color.Override(new Color(0.08f, 0.03f, 0.15f));
        var ca = prof.Add<ColorAdjustments>(true);
        ca.saturation.Override(-25f);
        ca.postExposure.Override(-0.35f);
        var go = new GameObject("PauseBlur");
        go.transform.SetParent(transform, false);
        blurVolume = go.AddComponent<Volume>();
        blurVolume.isGlobal = true;
        // Priority 50 lets it win over lower-priority global volumes for the same settings.
        blurVolume.priority = 50;
        blurVolume.sharedProfile = prof;
        blurVolume.weight = 0f;
    }

    public static void FadeFlash(float speed = 4f)
    {
        if (I == null) return;
        I.fade = 1f; I.fadeTarget = 0f; I.fadeSpeed = speed;
    }

    public static void Shake(float amount)
    {
        if (I == null) return;
        // Trauma adds up and caps at 1, scaled by the shake setting; the rumble below ignores that
        // setting.
        I.trauma = Mathf.Clamp01(I.trauma + amount * GameSettings.Shake);
        // haptics ride along with the same event budget
        Pad.Rumble(Mathf.Clamp01(amount * 1.2f), Mathf.Clamp01(amount * 0.8f), 0.12f + amount * 0.35f);
    }

    public static void ShakeAt(Vector3 pos, float strength, float radius = 14f)
    {
        var p = Combatant.Local;
        if (p == null || I == null) return;
        float d = Vector3.Distance(p.transform.position, pos);
        // Linear falloff: at half the radius the shake is half strength.
        if (d < radius) Shake(strength * (1f - d / radius));
    }

    // Angled shake: a trauma-squared factor over smooth Perlin keeps big hits punchy while
    // trauma decays. Offsets are small and bounded.
    public static Vector3 ShakeOffset { get; private set; }
    public static Vector3 ShakeAngles { get; private set; } // pitch, yaw, roll degrees

    void Update()
    {
        // Decays at 1.4 per second of unscaled time, so full trauma clears in about 0.7 s, even
        // while paused.
        trauma = Mathf.MoveTowards(trauma, 0f, Time.unscaledDeltaTime * 1.4f);
        // Squared: trauma 0.5 gives a quarter of full shake.
        float amt = trauma * trauma;
        float t = Time.unscaledTime * 22f;
        // Perlin is centred by -0.5, so at full trauma the offset stays within about ±0.125, pitch
        // and yaw within ±3.5 degrees and roll within ±7.
        ShakeOffset = new Vector3(Mathf.PerlinNoise(t, 1f) - 0.5f, Mathf.PerlinNoise(t, 2f) - 0.5f, 0f)
                      * 0.25f * amt;
        ShakeAngles = new Vector3(Mathf.PerlinNoise(t, 3f) - 0.5f, Mathf.PerlinNoise(t, 4f) - 0.5f,
                      (Mathf.PerlinNoise(t, 5f) - 0.5f) * 2f) * 7f * amt;

        fade = Mathf.MoveTowards(fade, fadeTarget, Time.unscaledDeltaTime * fadeSpeed);
        // Goes fully on or off in 0.25 s.
        blurVolume.weight = Mathf.MoveTowards(blurVolume.weight,
            PauseMenu3D.Open ? 1f : 0f, Time.unscaledDeltaTime * 4f);

        // low-HP heartbeat audio cue under 30% health, beating faster as health falls
        var local = Combatant.Local;
        if (local != null && !local.Dead && local.Health < local.maxHealth * 0.3f && Time.time > nextBeat)
        {
            // The beat interval runs from 0.55 s near death to 0.95 s at the 30% line.
            nextBeat = Time.time + Mathf.Lerp(0.55f, 0.95f, local.Health / (local.maxHealth * 0.3f));
            SoundFX.Play2D(SoundFX.Heartbeat, 0.5f);
        }
    }

    void OnGUI()
    {
        GUI.depth = -100;
        float w = Screen.width, h = Screen.height;
        var local = Combatant.Local;

        // a red vignette that pulses in when the wizard is nearly dead
        if (local != null && !local.Dead && local.Health < local.maxHealth * 0.3f)
        {
            float sev = 1f - local.Health / (local.maxHealth * 0.3f); // 0->1 as HP falls below 30%
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 7f);
            for (int i = 0; i < 10; i++)
            {
                // Ten 12-pixel strips per edge form a 120 px border that fades inward; the outer
                // strip peaks at alpha 0.11.
                float a = (0.05f + 0.06f * sev) * (10 - i) / 10f * (0.6f + 0.4f * pulse);
                float inset = i * 12f;
                GUI.color = new Color(0.7f, 0f, 0.05f, a);
                GUI.DrawTexture(new Rect(0, inset, w, 12), white);
                GUI.DrawTexture(new Rect(0, h - inset - 12, w, 12), white);
                GUI.DrawTexture(new Rect(inset, 0, 12, h), white);
                GUI.DrawTexture(new Rect(w - inset - 12, 0, 12, h), white);
            }
        }

        if (fade > 0.001f)
        {
            GUI.color = new Color(0.03f, 0.01f, 0.06f, Mathf.SmoothStep(0, 1, fade));
            GUI.DrawTexture(new Rect(0, 0, w, h), white);
        }
        // Reset so later OnGUI drawing isn't tinted.
        GUI.color = Color.white;
    }
}
