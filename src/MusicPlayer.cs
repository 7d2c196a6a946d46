using System;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// A cozy, gently generated soundtrack. No audio files: both pieces are
/// *composed at runtime* from a handful of synthesized instruments -- a pad,
/// a bass, a plucked marimba lead, bells and soft percussion.
///
/// Theme one plays in the lobby (where you live and pick a match), theme two in
/// the arena mid-match. A wind loop runs under both, and birdsong is scattered
/// around the camera during a match. The SETTINGS music slider scales both themes.
/// </summary>
public class MusicPlayer : MonoBehaviour
{
    /// <summary>
    /// Set in every Awake, so the most recently woken player is the one other scripts reach.
    /// </summary>
    public static MusicPlayer I;

    // Chord roots (MIDI) walked by both themes: C - Am - F - G - C - Em - F - G,
    // then Am - F - C - G - F - G - C - C.
    static readonly int[][] Chords = {
        new[] {48, 52, 55},  // C
        new[] {45, 48, 52},  // Am
        new[] {41, 45, 48},  // F
        new[] {43, 47, 50},  // G
        new[] {48, 52, 55},
        new[] {40, 43, 47},  // Em
        new[] {41, 45, 48},
        new[] {43, 47, 50},
        new[] {45, 48, 52},  // Am
        new[] {41, 45, 48},  // F
        new[] {48, 52, 55},  // C
        new[] {43, 47, 50},  // G
        new[] {41, 45, 48},  // F
        new[] {43, 47, 50},  // G
        new[] {48, 52, 55},  // landing back on C
        new[] {48, 52, 55},
    };

    static readonly int[] Scale = {0, 2, 4, 5, 7, 9, 11}; // major, for the lead

    /// <summary>
    /// Every clip is mono at this rate, so a time in seconds maps to sample index time * Rate.
    /// </summary>
    const int Rate = 32000;

    AudioSource menuSrc, gameSrc, windSrc;
    AudioClip birdClip;
    float nextBird;

    void Awake()
    {
        I = this;
        // A missing key reads as 1, so music starts on; a PlayerPrefs failure keeps the default.
        try { MusicOn = PlayerPrefs.GetInt("music", 1) == 1; } catch { }
        menuSrc = NewSource();
        gameSrc = NewSource();
        windSrc = NewSource();
        // Sources stay silent until the clips exist; volume starts at 0 and Play only follows the
        // build.
        BuildAsync();
    }

    AudioSource NewSource()
    {
        var s = gameObject.AddComponent<AudioSource>();
        s.loop = true;
        s.playOnAwake = false;
        s.spatialBlend = 0f;
        s.volume = 0f;
        return s;
    }

    public static bool MusicOn = true;

    /// <summary>The soundtrack switch, persisted.</summary>
    public static void Toggle()
    {
        MusicOn = !MusicOn;
        try { PlayerPrefs.SetInt("music", MusicOn ? 1 : 0); PlayerPrefs.Save(); } catch { }
    }

    async void BuildAsync()
    {
        float[] menu = null, game = null, wind = null, bird = null;
        // All four pieces are made in sequence on one worker, which matters because Noise shares
        // static state.
        await Task.Run(() =>
        {
            menu = Song(110f, 7, true);
            game = Song(88f, 23, false);
            wind = Wind(12f);
            bird = Bird();
        });
        // Unity's == reports a destroyed object as null, so a player torn down during synthesis
        // stops here before touching its sources.
        if (this == null) return;
        menuSrc.clip = Clip("MenuTheme", menu);
        gameSrc.clip = Clip("GameTheme", game);
        windSrc.clip = Clip("Wind", wind);
        birdClip = Clip("Bird", bird);
        // All three loop from the start; Update only moves volumes, so the crossfade never
        // restarts a theme.
        menuSrc.Play();
        gameSrc.Play();
        windSrc.Play();
    }

    static AudioClip Clip(string name, float[] data)
    {
        var c = AudioClip.Create(name, data.Length, 1, Rate, false);
        c.SetData(data, 0);
        return c;
    }

    void Update()
    {
        bool inGame = Lobby.I != null && Lobby.I.Playing && !PartyManager.InLobby;
        float master = MusicOn ? GameSettings.Music : 0f;  // the settings' music slider
        // Unscaled so fades still run when timeScale is 0; at 0.6 per second a full 0.32 menu
        // level takes about half a second.
        float step = UnityEngine.Time.unscaledDeltaTime * 0.6f; // slow crossfade
        menuSrc.volume = Mathf.MoveTowards(menuSrc.volume, (inGame ? 0f : 0.32f) * master, step);
        gameSrc.volume = Mathf.MoveTowards(gameSrc.volume, (inGame ? 0.17f : 0f) * master, step);
        // Wind ignores the music switch and slider.
        windSrc.volume = Mathf.MoveTowards(windSrc.volume, inGame ? 0.12f : 0.05f, step);

        // Birdsong only during a match, somewhere around the camera.
        if (inGame && birdClip != null && Time.time > nextBird)
        {
            // Scaled time, so birds wait while the game is paused.
            nextBird = Time.time + UnityEngine.Random.Range(4f, 11f);
            var cam = Camera.main;
            if (cam != null)
                SoundFX.Play(birdClip, cam.transform.position + UnityEngine.Random.onUnitSphere * 12f + Vector3.up * 6f, 0.25f);
        }
    }

    // ------------------------------------------------------------------
    // Composition
    // ------------------------------------------------------------------

    static float Midi(int n) => 440f * Mathf.Pow(2f, (n - 69) / 12f);

    /// <summary>One full pass through the shared progression.</summary>
    static float[] Song(float bpm, int seed, bool bright)
    {
        var rng = new System.Random(seed);
        float beat = 60f / bpm;
        int chordCount = Chords.Length;
        // Sixteen four-beat bars: at 110 bpm that is 34.9 s, or 1,117,091 samples.
        var buf = new float[Mathf.CeilToInt(chordCount * 4 * beat * Rate)];

        for (int c = 0; c < chordCount; c++)
        {
            var ch = Chords[c];
            float t0 = c * 4 * beat;

            // pad: the chord held through the bar, slightly detuned
            foreach (int n in ch) AddNote(buf, t0, 4 * beat, Midi(n + 12), 0.045f, 0.35f, 0.6f, Wave.Pad);

            // bass: root dropping an octave, quarter notes
            for (int k = 0; k < 4; k++)
            {
                // ch[0] - 5 is the fifth an octave under the root (48 gives 43).
                int note = k % 2 == 0 ? ch[0] - 12 : ch[0] - 5; // root / fifth
                AddNote(buf, t0 + k * beat, beat * 0.8f, Midi(note), bright ? 0.16f : 0.12f, 0.01f, 0.15f, Wave.Bass);
            }

            // percussion, shared: a soft kick on beats one and three and shakers on the eighths
            for (int k = 0; k < 8; k++)
            {
                float t = t0 + k * beat / 2;
                if (k % 4 == 0) AddKick(buf, t, bright ? 0.35f : 0.22f);
                AddShaker(buf, t, k % 2 == 0 ? 0.05f : 0.03f);
                if (bright && (k == 2 || k == 6)) AddClap(buf, t, 0.07f);
            }

            // marimba: a gentle melody over the chord
            int[] rhythm = rng.NextDouble() > 0.5 ? new[] {2, 1, 1, 2, 2} : new[] {1, 1, 2, 1, 1, 2};
            // off counts eighth notes; both rhythms sum to exactly 8, one bar.
            float off = 0f;
            int last = 72;
            foreach (int len in rhythm)
            {
                if (off >= 8f) break;
                // True only at off 0 and 4, beats one and three, so every half bar starts on a
                // chord tone two octaves up.
                bool chordTone = off % 4 == 0;
                int n;
                if (chordTone) n = ch[rng.Next(ch.Length)] + 24;
                else
                {
                    int step = rng.Next(-2, 3);
                    // Steps stay inside one octave of the last note; a pitch class outside Scale
                    // (-1) plus the step is clamped to 0.
                    int idx = Mathf.Clamp(Array.IndexOf(Scale, ((last % 12) + 12) % 12) + step, 0, Scale.Length - 1);
                    n = (last / 12) * 12 + Scale[idx < 0 ? 0 : idx];
                }
                // Range 67..84; both ends are scale tones, so IndexOf on the next note finds them.
                n = Mathf.Clamp(n, 67, 84);
                // NextDouble runs for every note, rests or not, so the fixed seed always yields
                // the same melody; reordering draws changes it.
                if (rng.NextDouble() >= 0.12 || chordTone) // the odd rest
                    AddNote(buf, t0 + off * beat / 2, len * beat / 2, Midi(n), bright ? 0.13f : 0.09f, 0.003f, 0.35f, Wave.Marimba);
                last = n;
                off += len;
            }

            // a high bell every other chord to give it depth without crowding
            if (c % 2 == 0)
                AddNote(buf, t0, beat, Midi(ch[2] + 36), 0.03f, 0.002f, 0.8f, Wave.Bell);
        }

        // x / (1 + |x|) keeps samples inside (-1, 1): 1.0 becomes 0.5, 0.2 becomes 0.167.
        Soften(buf);
        // 640 samples is 20 ms at both ends, so the loop seam doesn't click.
        int fade = 640;
        for (int i = 0; i < fade; i++)
        {
            float f = (float)i / fade;
            buf[i] *= f;
            buf[buf.Length - 1 - i] *= f;
        }
        return buf;
    }

    enum Wave { Pad, Bass, Marimba, Bell }

    static void AddNote(float[] buf, float start, float dur, float freq, float vol, float attack, float release, Wave w)
    {
        // Notes running past the buffer end are cut, not wrapped.
        int i0 = (int)(start * Rate);
        int len = (int)((dur + release) * Rate);
        float p1 = 0, p2 = 0;
        for (int i = 0; i < len && i0 + i < buf.Length; i++)
        {
            float t = i / (float)Rate;
            float env;
            if (w == Wave.Marimba || w == Wave.Bell)
                env = Mathf.Exp(-t * (w == Wave.Bell ? 3f : 7f)) * Mathf.Clamp01(t / 0.003f);
            else
            {
                env = Mathf.Clamp01(t / Mathf.Max(attack, 0.001f));
                if (t > dur) env *= Mathf.Clamp01(1 - (t - dur) / Mathf.Max(release, 0.001f));
            }
            float f = freq;
            if (w == Wave.Pad) f *= 1f + Mathf.Sin(t * 5f) * 0.002f; // slow vibrato on the pad

            // Phase is accumulated rather than computed from t, so the pad's vibrato bends pitch
            // without jumps.
            p1 += 2 * Mathf.PI * f / Rate;
            // Second oscillator sits 0.3% sharp; only the pad mixes it in.
            p2 += 2 * Mathf.PI * f * 1.003f / Rate;
            float s;
            switch (w)
            {
                case Wave.Pad: s = (Mathf.Sin(p1) + Mathf.Sin(p2) * 0.7f + Mathf.Sin(p1 * 2) * 0.2f) * 0.5f; break;
                // Asin(Sin) is a triangle peaking at pi/2; times 0.64 that is about 1.0.
                case Wave.Bass: s = Mathf.Asin(Mathf.Sin(p1)) * 0.64f + Mathf.Sin(p1) * 0.4f; break;
                case Wave.Marimba: s = Mathf.Sin(p1) + Mathf.Sin(p1 * 4) * 0.25f * Mathf.Exp(-t * 30f); break;
                default: s = Mathf.Sin(p1) + Mathf.Sin(p1 * 2.76f) * 0.4f; break; // bell
            }
            buf[i0 + i] += s * env * vol;
        }
    }

    static uint noiseSeed = 99;
    static float Noise()
    {
        // Xorshift; a seed of zero would stay zero forever.
        noiseSeed ^= noiseSeed << 13;
        noiseSeed ^= noiseSeed >> 17;
        noiseSeed ^= noiseSeed << 5;
        return (noiseSeed / (float)uint.MaxValue) * 2 - 1;
    }

    static void AddKick(float[] buf, float start, float vol)
    {
        int i0 = (int)(start * Rate), len = (int)(0.2f * Rate);
        float p = 0;
        for (int i = 0; i < len && i0 + i < buf.Length; i++)
        {
            float t = i / (float)Rate;
            // a falling sine sweep under a soft body
            p += 2 * Mathf.PI * (50 + 90 * Mathf.Exp(-t * 35f)) / Rate;
            buf[i0 + i] += Mathf.Sin(p) * Mathf.Exp(-t * 14f) * vol;
        }
    }

    static void AddShaker(float[] buf, float start, float vol)
    {
        int i0 = (int)(start * Rate), len = (int)(0.05f * Rate);
        float prev = 0;
        for (int i = 0; i < len && i0 + i < buf.Length; i++)
        {
            float t = i / (float)Rate;
            float n = Noise();
            float hp = n - prev; prev = n; // high-pass: airy, not hissy
            buf[i0 + i] += hp * Mathf.Exp(-t * 60f) * vol;
        }
    }

    static void AddClap(float[] buf, float start, float vol)
    {
        int i0 = (int)(start * Rate), len = (int)(0.125f * Rate);
        for (int i = 0; i < len && i0 + i < buf.Length; i++)
        {
            float t = i / (float)Rate;
            buf[i0 + i] += Noise() * Mathf.Exp(-t * 25f) * vol;
        }
    }

    /// <summary>Soft limiting with no harsh knee.</summary>
    static void Soften(float[] buf)
    {
        for (int i = 0; i < buf.Length; i++)
        {
            float x = buf[i];
            buf[i] = x / (1f + Mathf.Abs(x));
        }
    }

    static float[] Wind(float seconds)
    {
        int len = (int)(seconds * Rate);
        var buf = new float[len];
        float n1 = 0, n2 = 0;
        for (int i = 0; i < len; i++)
        {
            float t = i / (float)Rate;
            // Two one-pole low-passes turn white noise into a rumble; the 3.5 gain makes up the
            // lost level.
            n1 = Mathf.Lerp(n1, Noise(), 0.02f);
            n2 = Mathf.Lerp(n2, n1, 0.05f);
            // Swell stays within 0..1, so the level varies between 0.4 and 1.0.
            float swell = 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2 / seconds * 2) * Mathf.Sin(t * 1.3f);
            buf[i] = n2 * 3.5f * (0.4f + swell * 0.6f);
        }
        // Half-second fades at each end; seconds below 0.5 would index outside the buffer.
        for (int i = 0; i < rateFade; i++)
        {
            float f = (float)i / rateFade;
            buf[i] *= f;
            buf[len - 1 - i] *= f;
        }
        return buf;
    }
    const int rateFade = Rate / 2;

    static float[] Bird()
    {
        int len = (int)(0.6f * Rate);
        var buf = new float[len];
        float p = 0;
        for (int i = 0; i < len; i++)
        {
            float t = i / (float)Rate;
            // Chirps restart every 0.15 s; the gate at 0.45 s leaves three chirps and a silent
            // tail.
            float chirpT = t % 0.15f;
            float f = 2800f + Mathf.Sin(chirpT * 60f) * 900f + chirpT * 4000f;
            p += 2 * Mathf.PI * f / Rate;
            float env = Mathf.Sin(Mathf.Clamp01(chirpT / 0.12f) * Mathf.PI) * (t < 0.45f ? 1f : 0f);
            buf[i] = Mathf.Sin(p) * env * 0.4f;
        }
        return buf;
    }
}
