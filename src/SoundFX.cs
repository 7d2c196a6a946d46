/*
 * Supplies game sound effects as Unity AudioClips and plays them as short-lived one-shot sources.
 * Most sounds are synthesized once from a formula of time into a 44.1 kHz mono clip by Make and
 * cached in a static field. Some public properties first look for recorded variants under a
 * Resources "Sfx" folder and fall back to a synthesized clip when none exist. Play, PlayPitched
 * and Play2D each create a temporary GameObject with an AudioSource and schedule its destruction
 * after the clip ends. The noise helpers share one static random state, so the exact samples of
 * each noisy clip depend on the order in which clips are first generated.
 */
using UnityEngine;

public static class SoundFX
{
    /// <summary>
    /// Sample rate used both to size the sample buffers in Make and to create the clips.
    /// </summary>
    const int Rate = 44100;
    /// <summary>
    /// Synthesized clips cached by their properties; each stays null until first read. Unity's
    /// overloaded == also treats a destroyed clip as null, which would cause it to be regenerated.
    /// </summary>
    static AudioClip yelp;
    static AudioClip bonk;
    static AudioClip bell;
    static AudioClip zap;
    static AudioClip boom;
    static AudioClip heartbeat;
    static AudioClip whoosh;
    static AudioClip shatter;
    static AudioClip thunder;
    static AudioClip gulp;
    static AudioClip hit;
    static AudioClip hurt;
    static AudioClip plop;
    static AudioClip brew;
    static AudioClip sludge;
    static AudioClip pickup;
    static AudioClip knockOut;
    static AudioClip win;
    static AudioClip babble;
    static AudioClip cluck;
    static AudioClip boing;
    static AudioClip moo;
    static AudioClip squeak;
    static AudioClip achoo;
    static AudioClip popSnd;
    static AudioClip burp;
    static AudioClip dunDun;
    static AudioClip discoNote;
    /// <summary>
    /// The fallback argument is a property read, so the synthesized clip is built (once) on the
    /// first call even when recorded variants exist.
    /// </summary>
    public static AudioClip Shatter { get { return Pick("Shatter", ShatterGen); } }
    public static AudioClip Hit { get { return Pick("Hit", HitGen); } }
    public static AudioClip Hurt { get { return Pick("Hurt", HurtGen); } }
    public static AudioClip Bonk { get { return Pick("Bonk", BonkGen); } }
    public static AudioClip Plop { get { return Pick("Plop", PlopGen); } }
    public static AudioClip Pickup { get { return Pick("Pickup", PickupGen); } }
    public static AudioClip Win { get { return Pick("Win", WinGen); } }
    public static AudioClip Zap { get { return Pick("Zap", ZapGen); } }
    public static AudioClip Whoosh { get { return Pick("Whoosh", WhooshGen); } }
    public static AudioClip Boom { get { return Pick("Boom", BoomGen); } }
    public static AudioClip Thunder { get { return Pick("Thunder", ThunderGen); } }
    public static AudioClip Sludge { get { return Pick("Sludge", SludgeGen); } }
    public static AudioClip Brew { get { return Pick("Brew", BrewGen); } }
    public static AudioClip Bell { get { return Pick("Bell", BellGen); } }
    public static AudioClip KnockOut { get { return Pick("KnockOut", KnockOutGen); } }
    /// <summary>
    /// Coins reuses the Pickup synthesis, and Splash and Error reuse the Sludge synthesis, so they
    /// sound alike unless their own folders hold clips.
    /// </summary>
    public static AudioClip Coins { get { return Pick("Coins", PickupGen); } }
    public static AudioClip Splash { get { return Pick("Splash", SludgeGen); } }
    /// <summary>
    /// A null fallback means these return null when no recorded clips are found; the Play methods
    /// then do nothing.
    /// </summary>
    public static AudioClip Step { get { return Pick("Step", null); } }
    public static AudioClip StepWood { get { return Pick("StepWood", null); } }
    public static AudioClip Book { get { return Pick("Book", null); } }
    public static AudioClip Error { get { return Pick("Error", SludgeGen); } }
    /// <summary>
    /// Loaded variant arrays keyed by sound name, including empty arrays, so each Resources folder
    /// is searched only once.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, AudioClip[]> loaded = new System.Collections.Generic.Dictionary<string, AudioClip[]>();
    static AudioClip Pick(string name, AudioClip fallback)
    {
        AudioClip[] variants;
        if (!loaded.TryGetValue(name, out variants))
        {
            // Loads every AudioClip found under Resources at "Sfx/<name>"; the result may be
            // empty.
            variants = Resources.LoadAll<AudioClip>("Sfx/" + name);
            loaded[name] = variants;
            Debug.Log("Sfx " + name + ": " + variants.Length + " variants");
        }
        if (variants.Length == 0) return fallback;
        // The integer Random.Range excludes its upper bound, so any index from 0 to Length-1 can
        // be chosen.
        return variants[Random.Range(0, variants.Length)];
    }

    public static AudioClip Heartbeat
    {
        get
        {
            if (heartbeat == null) heartbeat = Make("Heartbeat", 0.5f, delegate (float t, float d)
            {
                // The "lub" is a 55 Hz tone decaying from the start; the "dub" at 50 Hz and 0.7
                // level begins 0.16 s later and is silent before that.
                float lub = Mathf.Sin(2 * Mathf.PI * 55 * t) * Mathf.Exp(-t * 22);
                float t2 = t - 0.16f;
                float dub = t2 > 0 ? Mathf.Sin(2 * Mathf.PI * 50 * t2) * Mathf.Exp(-t2 * 26) * 0.7f : 0;
                return (lub + dub) * 0.9f;
            });
            return heartbeat;
        }
    }
    static AudioClip ZapGen
    {
        get
        {
            if (zap == null) zap = Make("Zap", 0.25f, delegate (float t, float d)
            {
                // The multiplier on t falls from 1800 at the start to 550 at the 0.25 s end,
                // giving a falling sweep over a short noise crackle.
                return Mathf.Sin(2 * Mathf.PI * (1800 - t * 5000) * t) * Mathf.Exp(-t * 14) * 0.4f
                    + Noise() * Mathf.Exp(-t * 40) * 0.2f;
            });
            return zap;
        }
    }
    static AudioClip BoomGen
    {
        get
        {
            if (boom == null) boom = Make("Boom", 1.0f, delegate (float t, float d)
            {
                // A low rumble plus a sweeping sine, decaying slowly, with a fast-decaying noise
                // burst for the initial crack.
                return (LowNoise() * 1.2f + Mathf.Sin(2 * Mathf.PI * (70 - t * 30) * t) * 0.8f) * Mathf.Exp(-t * 4) * 0.8f
                    + Noise() * Mathf.Exp(-t * 20) * 0.4f;
            });
            return boom;
        }
    }
    public static AudioClip Yelp
    {
        get
        {
            if (yelp == null) yelp = Make("Yelp", 0.7f, delegate (float t, float d)
            {
                // The pitch wobbles slowly around 500 Hz (plus or minus 380) with a small fast
                // vibrato on top.
                float f = 500 + Mathf.Sin(t * 4.5f) * 380 + Mathf.Sin(t * 40) * 40;
                // The half-sine envelope sin(pi*t/d) is zero at both ends and peaks at mid-clip.
                return Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Sin(Mathf.PI * t / d) * 0.35f;
            });
            return yelp;
        }
    }

    static AudioClip BonkGen
    {
        get
        {
            if (bonk == null) bonk = Make("Bonk", 0.25f, delegate (float t, float d)
            {
                return (Mathf.Sin(2 * Mathf.PI * (520 - t * 900) * t) * 0.7f + Noise() * 0.15f) * Mathf.Exp(-t * 16);
            });
            return bonk;
        }
    }
    static AudioClip BellGen
    {
        get
        {
            if (bell == null) bell = Make("Bell", 1.2f, delegate (float t, float d)
            {
                // Three partials at 880, 1320 and 2210 Hz with halving weights, all sharing one
                // slow decay.
                return (Mathf.Sin(880 * 2 * Mathf.PI * t) + Mathf.Sin(1320 * 2 * Mathf.PI * t) * 0.5f + Mathf.Sin(2210 * 2 * Mathf.PI * t) * 0.25f)
                    * Mathf.Exp(-t * 3) * 0.3f;
            });
            return bell;
        }
    }
    static AudioClip WhooshGen
    {
        get
        {
            if (whoosh == null) whoosh = Make("Whoosh", 0.35f, delegate (float t, float d)
            {
                // Noise under a half-sine swell, amplitude-modulated between 0.4 and 1.0 by
                // sin(60t).
                return Noise() * Mathf.Sin(Mathf.PI * t / d) * 0.5f * (0.4f + 0.6f * Mathf.Sin(t * 60));
            });
            return whoosh;
        }
    }
    static AudioClip ShatterGen
    {
        get
        {
            if (shatter == null) shatter = Make("Shatter", 0.6f, delegate (float t, float d)
            {
                float env = Mathf.Exp(-t * 9f);
                float tone = 0;
                // Five high partials start 0.06 s apart: 2600 Hz at 0 s, 3330 Hz at 0.06 s and so
                // on up to 5520 Hz at 0.24 s, each decaying from its own start.
                for (int i = 0; i < 5; i++)
                {
                    float at = i * 0.06f;
                    if (t > at) tone += Mathf.Sin(2 * Mathf.PI * (2600f + i * 730) * t) * Mathf.Exp(-(t - at) * 25) * 0.3f;
                }
                // High-passed noise for the glassy hiss plus a short 90 Hz thump.
                return HighNoise() * env * 0.7f + tone + Mathf.Sin(2 * Mathf.PI * 90 * t) * Mathf.Exp(-t * 20) * 0.5f;
            });
            return shatter;
        }
    }
    static AudioClip ThunderGen
    {
        get
        {
            if (thunder == null) thunder = Make("Thunder", 1.4f, delegate (float t, float d)
            {
                float crack = Noise() * Mathf.Exp(-t * 14);
                // The rumble decays far slower than the crack and is gently pulsed by sin(23t).
                float rumble = LowNoise() * Mathf.Exp(-t * 2.2f) * (0.7f + 0.3f * Mathf.Sin(t * 23));
                return (crack + rumble) * 0.9f;
            });
            return thunder;
        }
    }
    public static AudioClip Gulp
    {
        get
        {
            if (gulp == null) gulp = Make("Gulp", 0.5f, delegate (float t, float d)
            {
                // The time wraps every 0.16 s, so the 0.5 s clip holds four gulps starting at 0,
                // 0.16, 0.32 and 0.48 s.
                float tg = t % 0.16f;
                float f = 220 + tg * 900;
                return Mathf.Sin(2 * Mathf.PI * f * tg) * Mathf.Exp(-tg * 30) * 0.6f;
            });
            return gulp;
        }
    }
    static AudioClip HitGen
    {
        get
        {
            if (hit == null) hit = Make("Hit", 0.12f, delegate (float t, float d)
            {
                return Mathf.Sin(1500f * 2 * Mathf.PI * t) * Mathf.Exp(-t * 40) * 0.5f;
            });
            return hit;
        }
    }
    static AudioClip HurtGen
    {
        get
        {
            if (hurt == null) hurt = Make("Hurt", 0.25f, delegate (float t, float d)
            {
                // A low falling tone mixed with rumble, decaying at the same rate as the Zap tone.
                return (Mathf.Sin(2 * Mathf.PI * (140 - t * 200) * t) + LowNoise() * 0.4f) * Mathf.Exp(-t * 14) * 0.7f;
            });
            return hurt;
        }
    }
    static AudioClip PlopGen
    {
        get
        {
            if (plop == null) plop = Make("Plop", 0.25f, delegate (float t, float d)
            {
                // The multiplier on t rises from 300, giving an upward blip that dies quickly.
                return Mathf.Sin(2 * Mathf.PI * (300 + t * 1600) * t) * Mathf.Exp(-t * 22) * 0.6f;
            });
            return plop;
        }
    }
    static AudioClip BrewGen
    {
        get
        {
            if (brew == null) brew = Make("Brew", 0.9f, delegate (float t, float d)
            {
                float s = 0;
                // Four notes entering 0.12 s apart, at 0, 0.12, 0.24 and 0.36 s, each ringing from
                // its entry.
                float[] notes = { 523, 659, 784, 1047 };
                for (int i = 0; i < notes.Length; i++)
                {
                    float at = i * 0.12f;
                    if (t > at) s += Mathf.Sin(2 * Mathf.PI * notes[i] * t) * Mathf.Exp(-(t - at) * 5) * 0.25f;
                }
                return s;
            });
            return brew;
        }
    }
    static AudioClip SludgeGen
    {
        get
        {
            if (sludge == null) sludge = Make("Sludge", 0.7f, delegate (float t, float d)
            {
                return (Mathf.Sin(2 * Mathf.PI * (180 - t * 150) * t) * 0.5f + LowNoise() * 0.5f) * Mathf.Exp(-t * 4) * 0.7f;
            });
            return sludge;
        }
    }
    static AudioClip PickupGen
    {
        get
        {
            if (pickup == null) pickup = Make("Pickup", 0.35f, delegate (float t, float d)
            {
                // Three steps: 880 Hz for the first 0.1 s, 1175 Hz until 0.2 s, then 1760 Hz.
                float f = t < 0.1f ? 880 : t < 0.2f ? 1175 : 1760;
                // t % 0.1 restarts the decay every 0.1 s, so each step is re-attacked.
                return Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-(t % 0.1f) * 12) * 0.35f;
            });
            return pickup;
        }
    }
    static AudioClip KnockOutGen
    {
        get
        {
            if (knockOut == null) knockOut = Make("KnockOut", 0.8f, delegate (float t, float d)
            {
                // A square wave whose sweep multiplier falls from 440, with a slow decay.
                return Square(2 * Mathf.PI * (440 - t * 380) * t) * Mathf.Exp(-t * 3) * 0.25f;
            });
            return knockOut;
        }
    }
    static AudioClip WinGen
    {
        get
        {
            if (win == null) win = Make("Win", 1.6f, delegate (float t, float d)
            {
                float s = 0;
                // Six square-wave notes 0.14 s apart, the last entering at 0.70 s, each decaying
                // from its own entry.
                float[] notes = { 523, 659, 784, 1047, 784, 1047 };
                for (int i = 0; i < notes.Length; i++)
                {
                    float at = i * 0.14f;
                    if (t > at) s += Square(2 * Mathf.PI * notes[i] * t) * Mathf.Exp(-(t - at) * 3.5f) * 0.12f;
                }
                return s;
            });
            return win;
        }
    }

    public static void Play(AudioClip clip, Vector3 pos, float volume = 1f)
    {
        if (clip == null) return;
        // Each call makes its own GameObject, so overlapping plays do not cut each other off.
        GameObject o = new GameObject("Sfx_" + clip.name);
        o.transform.position = pos;
        AudioSource s = o.AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = volume * GameSettings.Sfx;
        // Fully 3D: full volume within 3 units, falling linearly to silence at 45.
        s.spatialBlend = 1f;
        s.minDistance = 3f;
        s.maxDistance = 45f;
        s.rolloffMode = AudioRolloffMode.Linear;
        // A random pitch of 0.92 to 1.08 varies repeated plays; a lower pitch makes playback
        // longer.
        s.pitch = Random.Range(0.92f, 1.08f);
        s.Play();
        // The lifetime is scaled by pitch, e.g. a 1 s clip at pitch 0.92 lives about 1.087 + 0.1
        // s, so the end is not cut off.
        Object.Destroy(o, clip.length / s.pitch + 0.1f);
    }
    public static void PlayPitched(AudioClip clip, Vector3 pos, float volume, float pitch)
    {
        if (clip == null) return;
        GameObject o = new GameObject("SfxP_" + clip.name);
        o.transform.position = pos;
        AudioSource s = o.AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = volume * GameSettings.Sfx;
        // Mostly 3D, but with a 0.15 2D share so the sound stays partly audible at a distance.
        s.spatialBlend = 0.85f;
        s.minDistance = 4f;
        s.maxDistance = 50f;
        s.rolloffMode = AudioRolloffMode.Linear;
        // The 0.2 floor keeps the destroy delay finite, at most five times the clip length plus
        // 0.1 s.
        s.pitch = Mathf.Max(0.2f, pitch);
        s.Play();
        Object.Destroy(o, clip.length / s.pitch + 0.1f);
    }

    public static AudioClip Babble
    {
        get
        {
            if (babble == null) babble = Make("Babble", 0.55f, delegate (float t, float d)
            {
                // The syllable index advances every 0.09 s and is capped at 5, so t from 0.45 s to
                // the end all falls in the sixth syllable.
                int r = Mathf.Min(5, (int)(t / 0.09f));
                float rt = t - r * 0.09f;
                float f = 260f + 160f * Mathf.Sin(r * 2.3f + 1) + 60f * Mathf.Sin(t * 40);
                // Each syllable gets a half-sine envelope over its first 0.08 s; past that rt/0.08
                // clamps to 1 and sin(pi) is zero, leaving a short gap before the next syllable.
                float env = Mathf.Sin(Mathf.Clamp01(rt / 0.08f) * Mathf.PI);
                // A second partial at 2.02 times the pitch adds a slightly detuned, voice-like
                // buzz.
                return (Mathf.Sin(2 * Mathf.PI * f * t) * 0.6f + Mathf.Sin(2 * Mathf.PI * f * 2.02f * t) * 0.25f) * env * 0.5f;
            });
            return babble;
        }
    }
    public static AudioClip Cluck
    {
        get
        {
            if (cluck == null) cluck = Make("Cluck", 0.32f, delegate (float t, float d)
            {
                // Two clucks start at 0 and 0.16 s; between 0.12 and 0.16 s the local time is
                // negative and the output is silent.
                float at = t < 0.12f ? t : t - 0.16f;
                if (at < 0) return 0f;
                float f = 950f - at * 2500f;
                return (Mathf.Sin(2 * Mathf.PI * f * at) * 0.6f + Noise() * 0.25f) * Mathf.Exp(-at * 28f);
            });
            return cluck;
        }
    }
    public static AudioClip Boing
    {
        get
        {
            if (boing == null) boing = Make("Boing", 0.55f, delegate (float t, float d)
            {
                float f = 140f + t * 420f + Mathf.Sin(t * 45f) * 40f;
                return Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-t * 5f) * 0.6f;
            });
            return boing;
        }
    }
    public static AudioClip Moo
    {
        get
        {
            if (moo == null) moo = Make("Moo", 1.0f, delegate (float t, float d)
            {
                float f = 110f + Mathf.Sin(t * 3) * 18f + Mathf.Sin(t * 30) * 3f;
                // The fractional part of t*f mapped to [-1, 1) forms a sawtooth.
                float saw = (t * f % 1f) * 2f - 1f;
                return saw * Mathf.Sin(Mathf.PI * t / d) * 0.35f;
            });
            return moo;
        }
    }
    public static AudioClip Squeak
    {
        get
        {
            if (squeak == null) squeak = Make("Squeak", 0.16f, delegate (float t, float d)
            {
                return Square(2 * Mathf.PI * (1500f + t * 4500f) * t) * Mathf.Sin(Mathf.PI * t / d) * 0.18f;
            });
            return squeak;
        }
    }
    public static AudioClip Achoo
    {
        get
        {
            if (achoo == null) achoo = Make("Achoo", 0.7f, delegate (float t, float d)
            {
                // The first 0.3 s is a rising tone under its own half-sine, then a noise burst
                // decays from 0.3 s on.
                return t < 0.3f ? Mathf.Sin(2 * Mathf.PI * (240f + t * 300f) * t) * Mathf.Sin(Mathf.PI * t / 0.3f) * 0.35f
                    : Noise() * Mathf.Exp(-(t - 0.3f) * 9) * 0.6f;
            });
            return achoo;
        }
    }
    public static AudioClip Burp
    {
        get
        {
            if (burp == null) burp = Make("Burp", 0.6f, delegate (float t, float d)
            {
                float f = 92f - t * 30f + Mathf.Sin(t * 18f) * 8f;
                float saw = (t * f % 1f) * 2f - 1f;
                // A 31 Hz amplitude wobble between 0.2 and 1.0 gives the rough texture.
                float wobble = 0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * 31 * t);
                // The envelope's sine argument reaches pi at t = d/1.1, about 0.545 s, and stays
                // there, so the last stretch of the clip is silent.
                return (saw * 0.6f + LowNoise() * 0.12f) * wobble * Mathf.Sin(Mathf.PI * Mathf.Min(1f, t / d * 1.1f)) * 0.6f;
            });
            return burp;
        }
    }
    public static AudioClip DunDun
    {
        get
        {
            if (dunDun == null) dunDun = Make("DunDun", 2.2f, delegate (float t, float d)
            {
                // Three notes start at 0, 0.35 and 0.7 s; from 0.3 to 0.35 s and 0.65 to 0.7 s the
                // note time is negative, giving short silent gaps.
                float at = t < 0.3f ? 0f : t < 0.65f ? 0.35f : 0.7f;
                float f = t < 0.3f ? 196f : t < 0.65f ? 185f : 165f;
                float nt = t - at;
                if (nt < 0) return 0f;
                // The first two notes decay fast; the third (165 Hz) rings much longer.
                float env = t < 0.65f ? Mathf.Exp(-nt * 6f) : Mathf.Exp(-nt * 1.6f);
                float saw = (t * f % 1f) * 2f - 1f;
                // A second sawtooth detuned by 0.6% beats against the first, and a sine at half
                // the frequency adds weight.
                float saw2 = (t * f * 1.006f % 1f) * 2f - 1f;
                return (saw + saw2 * 0.7f + Mathf.Sin(2 * Mathf.PI * f * 0.5f * t) * 0.8f) * env * 0.22f;
            });
            return dunDun;
        }
    }
    public static AudioClip DiscoNote
    {
        get
        {
            if (discoNote == null) discoNote = Make("DiscoNote", 0.3f, delegate (float t, float d)
            {
                // A 440 Hz square over a 110 Hz sine, with a short decay.
                return (Square(2 * Mathf.PI * 440 * t) * 0.25f + Mathf.Sin(2 * Mathf.PI * 110 * t) * 0.5f) * Mathf.Exp(-t * 10f) * 0.4f;
            });
            return discoNote;
        }
    }
    public static AudioClip PopSound
    {
        get
        {
            if (popSnd == null) popSnd = Make("Pop", 0.18f, delegate (float t, float d)
            {
                // A plain noise burst that is nearly gone within about 0.1 s.
                return Noise() * Mathf.Exp(-t * 40f) * 0.9f;
            });
            return popSnd;
        }
    }

    // A non-spatial one-shot.
    public static void Play2D(AudioClip clip, float volume)
    {
        // Same early return as Play, so a null clip is ignored.
        if (clip == null) return;
        GameObject o = new GameObject("Sfx2D_" + clip.name);
        AudioSource s = o.AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = volume * GameSettings.Sfx;
        s.spatialBlend = 0f;
        s.Play();
        // Pitch is left unchanged here, so the clip length alone sets the lifetime.
        Object.Destroy(o, clip.length + 0.1f);
    }

    /// <summary>
    /// Xorshift state; it must be nonzero, because a zero state would stay zero forever.
    /// </summary>
    static uint seed = 12345;
    static float Noise()
    {
        // Xorshift32 step with shifts 13, 17 and 5 produces the next pseudo-random 32-bit value.
        seed ^= seed << 13;
        seed ^= seed >> 17;
        seed ^= seed << 5;
        // Maps the unsigned value onto -1 to 1.
        return (seed / 4294967295f) * 2f - 1f;
    }
    static float lastLow;
    static float LowNoise()
    {
        // A one-pole low-pass: each call moves only 5% toward a fresh noise value. The scale of 4
        // restores level lost to the smoothing.
        lastLow = Mathf.Lerp(lastLow, Noise(), 0.05f);
        return lastLow * 4f;
    }
    static float lastHigh;
    static float HighNoise()
    {
        float v = Noise();
        // The difference between successive noise values is a high-passed noise; halving it keeps
        // the output within -1 to 1.
        float o = v - lastHigh;
        lastHigh = v;
        return o * 0.5f;
    }
    static float Square(float phase)
    {
        // The sign of the sine gives a square wave; a zero sine counts as positive.
        return Mathf.Sin(phase) >= 0 ? 1f : -1f;
    }
    static AudioClip Make(string name, float seconds, System.Func<float, float, float> sample)
    {
        // The sample count is rounded up, e.g. 0.25 s gives 11025 samples and 0.12 s gives 5292.
        int n = Mathf.CeilToInt(seconds * Rate);
        float[] data = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // A 3 ms fade-in and a 20 ms fade-out prevent clicks; the very first sample is
            // therefore always zero.
            float env = Mathf.Clamp01((seconds - t) / 0.02f) * Mathf.Clamp01(t / 0.003f);
            // The generator receives the time in seconds and the clip length, and its output is
            // clipped to the valid sample range.
            data[i] = Mathf.Clamp(sample(t, seconds) * env, -1f, 1f);
        }
        // One channel, not streamed; SetData then fills it from offset 0.
        AudioClip c = AudioClip.Create(name, n, 1, Rate, false);
        c.SetData(data, 0);
        return c;
    }
}
