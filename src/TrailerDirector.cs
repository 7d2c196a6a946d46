/*
 * Stages a timed, scripted showcase once a local party run is playing. It then either writes
 * numbered JPEG frames at a fixed 30 fps capture rate and quits, or poses one still scene and
 * saves PNG thumbnails or a double-resolution key art image. A static entry point spawns a
 * persistent director. Update waits for the run, calls Prepare once (which builds a second camera,
 * finds the dummies and boss, and lays the named beats end to end), and then each frame runs the
 * beat whose time window holds the clock. Record grabs each finished frame and advances the frame
 * counter that is the only clock, and OnGUI draws title cards, captions and the end card from that
 * same clock.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Unity.Netcode;

// Stages a scripted showcase for 4K key art, thumbnails and playthrough capture.
public class TrailerDirector : MonoBehaviour
{
    /// <summary>
    /// Set by Begin and not reset anywhere in this class.
    /// </summary>
    public static bool Active;
    /// <summary>
    /// True for thumbnail and key art runs; Update then hands the scene to the Thumbnail coroutine
    /// and never plays the timeline.
    /// </summary>
    static bool thumbMode;
    /// <summary>
    /// Feeds Time.captureFramerate, so game time steps exactly 1/30 s per rendered frame however
    /// slow capture is, and T, which turns the frame count into seconds.
    /// </summary>
    public const int Fps = 30;

    // Party staged on the plaza, away from the real villagers.
    Vector3 S = new Vector3(0, 0, -2400);
    /// <summary>
    /// Negative means the three-second settle delay has not started yet.
    /// </summary>
    float readyAt = -1f;

    // Shared extra pieces.
    Vector3 knock = new Vector3(0, 0, 1600);   // replica tavern yard
    /// <summary>
    /// Ground-snapped in BuildShots to become the centre of the eight-puppet party ring.
    /// </summary>
    Vector3 lava = new Vector3(-1208, 0.4f, -390); // volcano edge
    string dir;
    /// <summary>
    /// Count of frames saved by Record; T is derived from it, so it is the timeline's clock. It
    /// only grows after a save, so in thumbnail mode it stays 0.
    /// </summary>
    int frame;
    /// <summary>
    /// recording gates both the timeline in Update and the loop in Record; prepared makes Prepare
    /// run exactly once.
    /// </summary>
    bool recording, prepared;
    /// <summary>
    /// cam is the director's own camera for third-person beats; playerCam is the local player's
    /// camera, used for first-person beats.
    /// </summary>
    Camera cam, playerCam;
    Combatant me;
    PlayerNet net;
    FirstPersonController fpc;
    Transform menuActors, boss;
    /// <summary>
    /// The two dummies nearest the world origin, found in Prepare.
    /// </summary>
    Combatant dummyA, dummyB;
    Texture2D logo;
    /// <summary>
    /// Alpha (0 to 1) of the end card overlay, written only by the "end" beat.
    /// </summary>
    float endCard;
    static bool keyArt;

    /// <summary>
    /// Portrait when the screen is taller than wide; this switches the cut order, field of view
    /// widening and all overlay layouts.
    /// </summary>
    public static bool Vertical => Screen.height > Screen.width;
    /// <summary>
    /// Key art is a thumbnail run with keyArt set, which makes Thumbnail save one supersized PNG
    /// instead of three text variants.
    /// </summary>
    public static void BeginKeyArt(string folder)
    {
        keyArt = true;
        BeginThumbnail(folder);
    }
    public static void BeginThumbnail(string folder)
    {
        thumbMode = true;
        Begin(folder);
    }
    /// <summary>
    /// Creates a director that survives scene loads while it waits for a party run; the folder is
    /// stored now and created in Start.
    /// </summary>
    public static void Begin(string folder)
    {
        Active = true;
        Lobby.CleanShots = true;          // no network shot labels in captures
        GameSettings.ShowFps = false;     // clean frame
        var go = new GameObject("TrailerDirector");
        DontDestroyOnLoad(go);
        var d = go.AddComponent<TrailerDirector>();
        d.dir = folder;
    }

    /// <summary>
    /// Seconds of recorded footage, e.g. frame 45 gives 1.5 s.
    /// </summary>
    float T => frame / (float)Fps;

    /// <summary>
    /// With captureFramerate set, Time.time also advances 1/30 s per frame, so the three-second
    /// wait in Update lasts 90 frames. logo may come back null, which OnGUI checks before drawing
    /// the end card.
    /// </summary>
    void Start()
    {
        Directory.CreateDirectory(dir);
        logo = Resources.Load<Texture2D>("TrailerLogo");
        Time.captureFramerate = Fps;
    }

    void Update()
    {
        if (!prepared)
        {
            me = Combatant.Local;
            // Wait for a party run with walls up before taking the stage.
            if (me == null || Lobby.I == null || !Lobby.I.Playing) return;
            // The first qualifying frame only arms the timer, so Prepare runs three game seconds
            // later.
            if (readyAt < 0f) { readyAt = Time.time + 3f; return; }
            if (Time.time < readyAt) return;
            Prepare();
            prepared = true;
            if (thumbMode)
            {
                // Wait until UniversalRenderPipeline + FXAA are fully initialised
                // before capturing. Without this delay the same frame that fires
                // after Prepare() can still carry stale pixels from the render
                // pipeline's own first-frame render, freezing the output.
                StartCoroutine(Thumbnail());
                return;
            }
            // Must be set before the coroutine starts, or Record's while loop would exit at once.
            recording = true;
            StartCoroutine(Record());
        }
        // Thumbnail mode never plays the timeline; the Thumbnail coroutine owns the scene.
        if (thumbMode) return;
        if (!recording) return;

        float t = T;
        // Beats are contiguous, so at most one matches. Past the last end the index is -1 and the
        // run finishes: the landscape cut totals 60 s (1800 frames) and the vertical cut 43 s
        // (1290 frames).
        int i = shots.FindIndex(s => t >= s.start && t < s.end);
        if (i < 0) { Finish(); return; }
        var shot = shots[i];
        // A change of index means a new beat, so its enter action runs exactly once. Exceptions
        // are logged so a failing beat cannot stop the recording.
        if (i != current)
        {
            current = i;
            // Exactly one of the two cameras renders during each beat.
            cam.enabled = !shot.firstPerson;
            playerCam.enabled = shot.firstPerson;
            try { shot.enter?.Invoke(); } catch (System.Exception e) { Debug.LogWarning("Trailer shot enter: " + e); }
            // Applied after enter has set its own value, e.g. 42 becomes 65.1, while 60 would give
            // 93 and is capped at 88.
            if (Vertical) cam.fieldOfView = Mathf.Min(cam.fieldOfView * 1.55f, 88f);
        }
        // Progress through the beat, e.g. t = 7.5 s in a beat spanning 6 to 12 s gives 0.25.
        float u = Mathf.Clamp01((t - shot.start) / (shot.end - shot.start));
        try { shot.update?.Invoke(u); } catch (System.Exception e) { Debug.LogWarning("Trailer shot: " + e); }
        // Lobbed bottles advance on the same frame clock as the beats.
        UpdateFlyers();
    }

    /// <summary>
    /// Each pass waits for the end of the frame so the grab includes the finished render plus the
    /// OnGUI overlay. Saving then bumps frame, so the next Update sees T advanced by exactly 1/30
    /// s.
    /// </summary>
    IEnumerator Record()
    {
        var wait = new WaitForEndOfFrame();
        while (recording)
        {
            yield return wait;
            // Finish may have ended the recording while this waited for the frame's end.
            if (!recording) yield break;
            // Separate grab instead of a blit in ours: writing into
            // targetTexture_ mid-frame confuses the URP UI overlay pass and
            // left the whole UI layer out of recordings.
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // Five-digit zero-padded names such as frame_00042.jpg keep the files in frame order,
            // at JPEG quality 93.
            File.WriteAllBytes(Path.Combine(dir, "frame_" + frame.ToString("00000") + ".jpg"), tex.EncodeToJPG(93));
            // The grabbed texture is a new object each frame and is released here.
            Destroy(tex);
            frame++;
        }
    }

    /// <summary>
    /// Restoring timeScale undoes any slow motion left by a beat and lets the scaled-time Invoke
    /// fire half a second later.
    /// </summary>
    void Finish()
    {
        recording = false;
        Time.captureFramerate = 0;
        Time.timeScale = 1f;
        Debug.Log("TRAILER done: " + frame + " frames");
        Invoke(nameof(Quit), 0.5f);
    }
    void Quit() { Application.Quit(); }

    /// <summary>
    /// start and end are seconds on the timeline, filled in by BuildShots; firstPerson picks the
    /// player camera over cam.
    /// </summary>
    class Shot { public float start, end; public System.Action enter; public System.Action<float> update; public bool firstPerson; }

    // Puppet cast built outside the menu, dropped after each beat.
    class Puppet { public Transform t; public CrazyWizard w; public Rigidbody rb; }
    /// <summary>
    /// Ordered, contiguous beats; current starts at -1 so the first beat's enter fires.
    /// </summary>
    readonly List<Shot> shots = new List<Shot>();
    int current = -1;
    /// <summary>
    /// Keys used by Once. It is never cleared, so every key fires at most once per run and keys
    /// must differ across beats.
    /// </summary>
    readonly HashSet<string> fired = new HashSet<string>();
    /// <summary>
    /// Indexed by creation order in PuppetThrow, so ring positions map to list positions.
    /// </summary>
    readonly List<Puppet> puppets = new List<Puppet>();
    readonly List<Flyer> flyers = new List<Flyer>();

    // ---------------- staging ----------------

    void Prepare()
    {
        // Takes the stage from the player: the controller is disabled so beats can move and turn
        // the player freely.
        net = me.GetComponent<PlayerNet>();
        fpc = me.GetComponent<FirstPersonController>();
        fpc.enabled = false;
        playerCam = net.cameraRoot.GetComponent<Camera>();
        playerCam.fieldOfView = Vertical ? 95f : 72f;

        Debug.Log("TRAILER screen " + Screen.width + "x" + Screen.height + (Vertical ? " (vertical)" : ""));
        var go = new GameObject("TrailerCam");
        cam = go.AddComponent<Camera>();
        // CopyFrom duplicates the player camera's settings, and the higher depth draws it above
        // the player camera.
        cam.CopyFrom(playerCam);
        cam.depth = playerCam.depth + 5;
        // URP settings live on a separate component that CopyFrom does not touch, so
        // post-processing and the player's antialiasing mode and quality are set here by hand.
        var camData = go.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        var srcDat = playerCam.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
        camData.renderPostProcessing = true;
        if (srcDat != null) { camData.antialiasing = srcDat.antialiasing; camData.antialiasingQuality = srcDat.antialiasingQuality; }
        // Stays off until a third-person beat or Thumbnail enables it.
        cam.enabled = false;

        if (Menu3D.I != null) menuActors = Menu3D.I.transform.Find("MenuActors");
        // With several kings the last one found wins; with none, boss stays null and the boss beat
        // orbits a fixed point.
        foreach (var m in UnityEngine.Object.FindObjectsByType<Monster>(FindObjectsSortMode.None))
            if (m.kind == MonsterKind.MushroomKing) boss = m.transform;
        var dummies = new List<Combatant>();
        // Dummies are non-player combatants without a Monster component whose name contains
        // "Dummy".
        foreach (var c in Combatant.All)
            if (!c.isPlayer && c.GetComponent<Monster>() == null && c.Name.Contains("Dummy")) dummies.Add(c);
        // Nearest to the world origin first. dummyB falls back to dummyA when only one exists, and
        // both stay null when none do.
        dummies.Sort((a, b) => a.transform.position.sqrMagnitude.CompareTo(b.transform.position.sqrMagnitude));
        dummyA = dummies.Count > 0 ? dummies[0] : null;
        dummyB = dummies.Count > 1 ? dummies[1] : dummyA;
        PlayerWand.TrailerBypass = true;

        BuildShots();
    }

    /// <summary>
    /// Each beat is defined once under a name. The order list at the end then sets its real start
    /// and end, so the length passed to Add is overwritten.
    /// </summary>
    void BuildShots()
    {
        // Beats by name; the running order is picked below.
        var named = new Dictionary<string, Shot>();
        // The local Add reads this variable when called, so id must be set before each Add.
        string id = "";
        Shot Add(float len, System.Action enter, System.Action<float> update, bool fp = false)
        { named[id] = new Shot { start = 0, end = len, enter = enter, update = update, firstPerson = fp }; return named[id]; }

        id = "brew";
        Add(6f, () => {
            ActorsOn(true);
            Big("BREW IT.", 0.8f);
            cam.fieldOfView = 42f; // tight on the list
        }, u => Look(Vector3.Lerp(S + new Vector3(-1.4f, 2.1f, -2.6f), S + new Vector3(-2.5f, 1.8f, -0.8f), Ease(u)), S + new Vector3(-4.9f, 1.25f, 2.6f)));

        id = "throw";
        // Once keys tie throws to progress, e.g. 0.12 of a 6 s beat fires 0.72 s in.
        Add(6f, () => { Big("THROW IT.", 0.5f); PlaceFacing(dummyA, 8f); }, u => {
            if (u > 0.12f) Once("t1", () => ThrowAt(dummyA, PotionType.Fire));
            if (u > 0.42f) Once("t2", () => ThrowAt(dummyA, PotionType.Frost));
            if (u > 0.70f) Once("t3", () => ThrowAt(dummyA, PotionType.Lightning));
            Sway(u);
        }, fp: true);

        id = "wobble";
        // Snapped to the ground once, at build time, so the yard geometry must already exist when
        // Prepare runs.
        Vector3 hub = Ground(knock + new Vector3(0, 0, 2f)); // replica tavern courtyard
        Add(6f, () => {
            Big("WOBBLE.", 1.9f);
            cam.fieldOfView = 50f;
            ClearPuppets();
            // Ring of dancers in the tavern yard
            for (int i = 0; i < 5; i++)
            {
                float a = i * Mathf.PI * 2f / 5f;
                // Five dancers 72 degrees apart on a 1.4 m circle, facing along the circle, with
                // skins 0, 3, 6, 9 and 12.
                var p = MakePuppet(hub + new Vector3(Mathf.Cos(a) * 1.4f, 0, Mathf.Sin(a) * 1.4f), i * 3 % 14, a * Mathf.Rad2Deg + 90f);
                p.w.SetLoop(i % 2 == 0 ? WizardAnim.Cheer : WizardAnim.None);
            }
        }, u => {
            // The bottle lands over 0.7 s. On impact every dancer is flung outward at 6 to 9 m/s
            // and upward at 8 to 12 m/s.
            if (u > 0.12f) Once("mw", () => Lob(hub + new Vector3(-9f, 6f, -8f), hub + Vector3.up * 0.3f, 0.7f,
                PotionType.MegaWobble, () =>
                {
                    PotionWorld.I.SplashFX(hub + Vector3.up * 0.3f, PotionType.MegaWobble);
                    foreach (var p in puppets)
                    {
                        Vector3 d = (p.t.position - hub); d.y = 0;
                        Launch(p, d.normalized * Random.Range(6f, 9f) + Vector3.up * Random.Range(8f, 12f));
                    }
                    // Slows physics and animation, but T counts frames, so the beats keep their
                    // length in frames while the action plays slower.
                    Time.timeScale = 0.35f;
                }));
            // Normal speed returns at 62% of the beat.
            if (u > 0.62f) Once("slowoff", () => { Time.timeScale = 1f; });
            Look(hub + new Vector3(-9.5f + u * 1.5f, 4.2f + u * 1.5f, -9.5f), hub + Vector3.up * (1.2f + u * 3f));
        });

        id = "title";
        // Resets timeScale in case the wobble slow motion is still on.
        Add(4.5f, () => { ActorsOn(true); ClearPuppets(); Time.timeScale = 1f; cam.fieldOfView = 52f; Caption("a potion-chaos party game"); },
            u => Look(Vector3.Lerp(S + new Vector3(0, 2.6f, -10.5f), S + new Vector3(-0.9f, 4.4f, -5.6f), Ease(u)),
                      S + new Vector3(-1.3f, 4.9f, 1.6f)));

        id = "wild";
        // Uses fixed world coordinates rather than the plaza offset.
        Add(7f, () => { ActorsOn(false); cam.fieldOfView = 60f; Caption("Explore the Wild Lands"); }, u => {
            // Sweep along the forest floor past the jaws.
            Vector3 from = new Vector3(1209, 5f, -32), to = new Vector3(1204, 26f, 28);
            cam.transform.position = Vector3.Lerp(from, to, Ease(u));
            cam.transform.rotation = Quaternion.Euler(Mathf.Lerp(4f, 14f, u), Mathf.Lerp(-12f, 8f, u), 0);
        });

        id = "boss";
        Add(6f, () => { cam.fieldOfView = 48f; Caption("Defeat the Mushroom King"); }, u => {
            // Falls back to a fixed point when no king was found.
            Vector3 bpos = boss != null ? boss.position : new Vector3(1290f, 3f, 80f);
            // Orbits from 200 to 255 degrees at a 12 m radius and 2.2 m up, looking at the boss's
            // head height.
            float ang = Mathf.Lerp(200f, 255f, u) * Mathf.Deg2Rad;
            Vector3 c = bpos + new Vector3(Mathf.Cos(ang) * 12f, 2.2f, Mathf.Sin(ang) * 12f);
            Look(c, bpos + Vector3.up * 3.6f);
        });

        id = "spells";
        Add(6.5f, () => {
            Caption("6 spells  -  21 potions");
            // side 6 turns the approach line by 36 degrees, so the player views the second dummy
            // from an angle.
            PlaceFacing(dummyB, 10f, 6f); PlayerWand.WandMode = true;  // wand out facing the dummy
        }, u => {
            var wand = me.GetComponent<PlayerWand>();
            // The three zaps are 0.06 of the beat apart, which is about 0.39 s in a 6.5 s beat.
            if (u > 0.08f) Once("fb", () => wand.ForceCast(Spell.Fireball));
            if (u > 0.30f) Once("z1", () => wand.ForceCast(Spell.Zap));
            if (u > 0.36f) Once("z2", () => wand.ForceCast(Spell.Zap));
            if (u > 0.42f) Once("z3", () => wand.ForceCast(Spell.Zap));
            if (u > 0.52f) Once("mt", () => wand.ForceCast(Spell.Meteor));
            Sway(u);
        }, fp: true);

        id = "skins";
        Add(5.5f, () => {
            PlayerWand.WandMode = false;
            ActorsOn(false);
            ClearPuppets();
            Caption("14 skins to unlock");
            cam.fieldOfView = 40f; // tight on the dancers
            // One dancing wizard per skin, in a staggered row.
            for (int i = 0; i < Cosmetics.Skins.Length; i++)
            {
                // Alternating depth gives the staggered row.
                float dx = (i % 2 == 1) ? 0.5f : -0.6f;
                var p = MakePuppet(S + new Vector3(-4.6f + i * 0.62f, 0.4f, dx), i, 180f + Random.Range(-15f, 15f));
                p.w.SetLoop(i % 3 == 0 ? WizardAnim.Cheer : WizardAnim.None);
            }
        }, u => {
            float x = Mathf.Lerp(-4.2f, 3f, Ease(u));
            Look(S + new Vector3(x, 1.7f, -5.6f), S + new Vector3(x + 0.4f, 1.2f, 0f));
        });

        id = "party";
        Vector3 L = Ground(lava);
        Add(6f, () => {
            ClearPuppets();
            Caption("Online with up to 8 friends");
            cam.fieldOfView = 55f;
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 2f / 8f;
                // Eight puppets 45 degrees apart on a 3.2 m circle, with skins 2, 7, 12, 3, 8, 13,
                // 4 and 9.
                var p = MakePuppet(L + new Vector3(Mathf.Cos(a) * 3.2f, 0, Mathf.Sin(a) * 3.2f), (i * 5 + 2) % 14, -a * Mathf.Rad2Deg - 90f);
                p.w.SetLoop(i % 2 == 0 ? WizardAnim.Cheer : WizardAnim.None);
            }
        }, u => {
            // Five throws across the ring, alternating between two potions
            for (int i = 0; i < 5; i++)
            {
                // Throws land at progress 0.08, 0.25, 0.42, 0.59 and 0.76. Adding 4 modulo 8 picks
                // the opposite puppet, giving pairs 0→4, 3→7, 6→2, 1→5 and 4→0.
                float when = 0.08f + i * 0.17f;
                int from = (i * 3) % 8, to = (i * 3 + 4) % 8;
                var type = i % 2 == 0 ? PotionType.Gust : PotionType.Swiftness;
                if (u > when) Once("pt" + i, () => PuppetThrow(from, to, type));
            }
            float ang = Mathf.Lerp(-110f, -40f, u) * Mathf.Deg2Rad;
            Look(L + new Vector3(Mathf.Cos(ang) * 9f, 4.5f, Mathf.Sin(ang) * 9f), L + Vector3.up * 1.2f);
        });

        id = "end";
        Add(6.5f, () => { Caption(""); cam.fieldOfView = 52f; ActorsOn(true); ClearPuppets(); }, u => {
            // Logo card over the final glide-in.
            endCard = Mathf.Clamp01(u * 3f);
            Look(Vector3.Lerp(S + new Vector3(0, 2.6f, -10f), S + new Vector3(0.4f, 2.8f, -11f), u),
                 S + new Vector3(-0.6f, 2.8f, 0f));
        });

        // Vertical cut: 9 beats without the wild-lands flythrough; landscape cut: all 10.
        var order = Vertical ? new[] {
            ("wobble", 4.5f), ("brew", 4.5f), ("throw", 5f), ("title", 4f),
            ("boss", 5f), ("spells", 5.5f), ("skins", 4.5f), ("party", 5f), ("end", 5f)
        } : new[] {
            ("brew", 6f), ("throw", 6f), ("wobble", 6f), ("title", 4.5f),
            ("wild", 7f), ("boss", 6f), ("spells", 6.5f), ("skins", 5.5f),
            ("party", 6f), ("end", 6.5f)
        };
        // Running start time; each beat begins where the previous one ended, which keeps the
        // timeline gapless.
        float at = 0f;
        foreach (var v in order)
        {
            // Mutates the shared Shot object, which works because each name appears once per
            // order.
            var sh = named[v.Item1]; sh.start = at; sh.end = at + v.Item2;
            shots.Add(sh); at += v.Item2;
        }
    }

    /// <summary>
    /// Smoothstep: 0 stays 0, 1 stays 1, 0.5 stays 0.5, and 0.25 maps to 0.15625, so camera moves
    /// ease in and out.
    /// </summary>
    static float Ease(float u) => u * u * (3f - 2f * u);

    void Look(Vector3 pos, Vector3 target)
    {
        cam.transform.position = pos;
        cam.transform.rotation = Quaternion.LookRotation(target - pos);
    }

    /// <summary>
    /// HashSet.Add returns false for a known key, so the action runs the first time only.
    /// </summary>
    void Once(string key, System.Action a) { if (fired.Add(key)) a(); }

    string bigText = "", caption = "";
    float bigStart = -9f, captionStart = -9f;

    /// <summary>
    /// The card appears at seconds after the current time; OnGUI times its animation from bigStart.
    /// </summary>
    void Big(string text, float at) { bigText = text; bigStart = T + at; }
    /// <summary>
    /// Captions slide in 0.3 s after the call and stay until replaced.
    /// </summary>
    void Caption(string text) { caption = text; captionStart = T + 0.3f; }

    /// <summary>
    /// Does nothing when no menu actors were found.
    /// </summary>
    void ActorsOn(bool on) { if (menuActors != null) menuActors.gameObject.SetActive(on); }

    /// <summary>
    /// Casts from 40 m above straight down for 100 m, so it finds ground up to 60 m below p,
    /// ignores triggers, and returns p unchanged on a miss.
    /// </summary>
    static Vector3 Ground(Vector3 p)
    {
        if (Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out var hit, 100f, ~0, QueryTriggerInteraction.Ignore))
            return hit.point;
        return p;
    }

    /// <summary>
    /// Puts the player dist metres back from the target, on the line from the world origin, turned
    /// by side × 6 degrees. For example, a target at height 0 with the player at 0.1 gives drop 0.1
    /// + 1.6 − 1.2 = 0.5, and over 8 m the pitch is about 3.6 degrees down.
    /// </summary>
    void PlaceFacing(Combatant target, float dist, float side = 0f)
    {
        if (target == null) return;
        Vector3 tp = target.transform.position;
        Vector3 face = tp - Vector3.zero; face.y = 0;
        // A target at the origin has no horizontal direction, so forward is used instead.
        if (face.sqrMagnitude < 0.01f) face = Vector3.forward;
        face = Quaternion.Euler(0, side * 6f, 0) * face.normalized;
        Vector3 pos = Ground(tp - face * dist) + Vector3.up * 0.1f;
        Vector3 look = tp - pos; look.y = 0;
        net.TeleportTo(pos, Quaternion.LookRotation(look)); // server-side reset for host
        me.transform.rotation = Quaternion.LookRotation(look); // immediate for capture
        // Sway later oscillates around this yaw and pitch.
        swayBase = Quaternion.LookRotation(look).eulerAngles.y;
        float drop = pos.y + 1.6f - (tp.y + 1.2f);
        swayPitch = Mathf.Atan2(drop, dist) * Mathf.Rad2Deg;
    }

    float swayBase, swayPitch = 4f;
    /// <summary>
    /// Yaw wobbles ±2.5 degrees and camera pitch ±1.2 degrees at different rates, so the view never
    /// settles.
    /// </summary>
    void Sway(float u)
    {
        // Alternate glances: target, then a few degrees off, back and forth
        me.transform.rotation = Quaternion.Euler(0, swayBase + Mathf.Sin(u * 5f) * 2.5f, 0);
        net.cameraRoot.localRotation = Quaternion.Euler(swayPitch + Mathf.Sin(u * 7f) * 1.2f, 0, 0);
    }

    /// <summary>
    /// Solves the launch velocity with v = d/t − g·t/2, so the bottle reaches the target's chest
    /// height, 1.2 m up, in 0.55 s under gravity.
    /// </summary>
    void ThrowAt(Combatant target, PotionType type)
    {
        Vector3 from = net.cameraRoot.position + net.cameraRoot.forward * 0.6f + net.cameraRoot.right * 0.25f - Vector3.up * 0.15f;
        Vector3 targetPos = target.transform.position + Vector3.up * 1.2f;
        float t = 0.55f;
        Vector3 v = (targetPos - from) / t - 0.5f * Physics.gravity * t;
        net.Throw(type, from, v, 1.3f);
        SoundFX.Play2D(SoundFX.Whoosh, 0.5f);
    }

    /// <summary>
    /// Outfit parts are derived from the skin index, so a given skin always gets the same robe,
    /// hat, beard and wand.
    /// </summary>
    Puppet MakePuppet(Vector3 pos, int skin, float yaw)
    {
        var go = new GameObject("Puppet");
        go.transform.position = pos;
        go.transform.rotation = Quaternion.Euler(0, yaw, 0);
        var look = new WizardLook { skin = skin, robe = (skin * 7) % 12, hat = (skin * 5 + 3) % 12, hatStyle = skin % 5, beard = skin % 5, wand = skin % 5 };
        var p = new Puppet { t = go.transform, w = CrazyWizard.Build(go.transform, look, 300 + skin) };
        puppets.Add(p);
        return p;
    }

    /// <summary>
    /// The collider and body are added on the first launch only, so puppets stand still until hit,
    /// and later launches reuse them.
    /// </summary>
    void Launch(Puppet p, Vector3 velocity)
    {
        if (p.rb == null)
        {
            var col = p.t.gameObject.AddComponent<CapsuleCollider>();
            col.height = 1.9f; col.radius = 0.35f; col.center = Vector3.up * 0.95f;
            p.rb = p.t.gameObject.AddComponent<Rigidbody>();
            p.rb.mass = 1f;
            p.rb.interpolation = RigidbodyInterpolation.Interpolate;
        }
        p.w.SetLoop(WizardAnim.None);
        // Looping animation is cleared and the puppet is dizzied before it flies.
        p.w.Dizzy(6f);
        p.rb.linearVelocity = velocity;
        p.rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 9f;
    }

    void PuppetThrow(int from, int to, PotionType type)
    {
        // Returns early when the ring has fewer puppets than the indices need.
        if (from >= puppets.Count || to >= puppets.Count) return;
        var a = puppets[from]; var b = puppets[to];
        a.w.Play(WizardAnim.Throw);
        // The target is captured at throw time, so the splash lands where b stood even if it has
        // moved.
        Vector3 target = b.t.position + Vector3.up * 1f;
        Lob(a.t.position + Vector3.up * 1.9f, target, 0.6f, type, () =>
        {
            PotionWorld.I.SplashFX(target, type);
            Vector3 d = (b.t.position - a.t.position); d.y = 0;
            Launch(b, d.normalized * 5f + Vector3.up * 7f);
        });
    }

    /// <summary>
    /// The bottle is purely visual; UpdateFlyers moves it, and done runs when it lands.
    /// </summary>
    void Lob(Vector3 a, Vector3 b, float dur, PotionType type, System.Action done)
    {
        var go = PotionWorld.I.MakeBottle(type, null);
        go.transform.localScale = Vector3.one * 0.35f;
        flyers.Add(new Flyer { t = go.transform, a = a, b = b, start = T, dur = dur, arc = 2f, done = done });
    }

    /// <summary>
    /// Walks backwards so RemoveAt never shifts an entry not yet visited.
    /// </summary>
    void UpdateFlyers()
    {
        for (int i = flyers.Count - 1; i >= 0; i--)
        {
            var f = flyers[i];
            float u = (T - f.start) / f.dur;
            if (u >= 1f)
            {
                // The bottle is destroyed before done runs, so the landing splash replaces it.
                Destroy(f.t.gameObject); flyers.RemoveAt(i);
                try { f.done?.Invoke(); } catch (System.Exception e) { Debug.LogWarning(e); }
                continue;
            }
            // Straight-line travel plus a sine hump that peaks 2 m up at the midpoint.
            f.t.position = Vector3.Lerp(f.a, f.b, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * f.arc;
            f.t.rotation = Quaternion.Euler(u * 600f, u * 250f, 0);
        }
    }

    class Flyer { public Transform t; public Vector3 a, b; public float start, dur, arc; public System.Action done; }

    void ClearPuppets()
    {
        // Skips puppets whose objects are already gone.
        foreach (var p in puppets) if (p.t != null) Destroy(p.t.gameObject);
        puppets.Clear();
    }

    /// <summary>
    /// Builds one frozen tableau: a tilted hero puppet, four tumbling background puppets, two
    /// hanging bottles and two splashes. It waits nine frames, freezes time, then captures either
    /// one key art image or three thumbnails whose text OnGUI draws from thumbText.
    /// </summary>
    IEnumerator Thumbnail()
    {
        cam.enabled = true; playerCam.enabled = false;
        ActorsOn(true);

        cam.fieldOfView = 50;
        Vector3 camPos = S + new Vector3(1.3f, 2.8f, -6.4f);
        Look(camPos, S + new Vector3(-0.5f, 3.5f, 0f));

        // Foreground winner, cheeky, with the Fire bottle mid-air as "action"
        var p = MakePuppet(S + new Vector3(1.55f, 1.75f, -2.9f), 0, 0f);
        // Tilted, facing the camera
        p.t.rotation = Quaternion.LookRotation(camPos - p.t.position) * Quaternion.Euler(-10, 0, 22);
        // The hero is scaled up 15% to stand out in the foreground.
        p.t.localScale = Vector3.one * 1.15f;
        p.w.SetLoop(WizardAnim.Cheer);
        Vector3[] back = {
            new Vector3(-5.0f, 5.2f, 1.2f), new Vector3(3.9f, 6.4f, 2.4f),
            new Vector3(4.6f, 3.9f, 0.8f), new Vector3(-5.6f, 2.6f, -0.4f)
        };
        int[] backSkins = { 2, 8, 12, 4 };
        for (int i = 0; i < back.Length; i++)
        {
            var q = MakePuppet(S + back[i], backSkins[i], 0f);
            // The tilts are random, so each run produces a different composition.
            q.t.rotation = Quaternion.Euler(UnityEngine.Random.Range(-60f, 60f),
                UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-80f, 80f));
            q.w.SetLoop(WizardAnim.Cheer);
        }

        // Two airborne hero bottles and splash
        var a = PotionWorld.I.MakeBottle(PotionType.MegaWobble, null);
        a.transform.position = S + new Vector3(-0.2f, 2.3f, -4.6f);
        a.transform.rotation = Quaternion.Euler(20, 30, -35);
        a.transform.localScale = Vector3.one * 0.55f;
        var b = PotionWorld.I.MakeBottle(PotionType.Fire, null);
        b.transform.position = S + new Vector3(-1.6f, 3.6f, -2.4f);
        b.transform.rotation = Quaternion.Euler(-30, 0, 50);
        b.transform.localScale = Vector3.one * 0.45f;
        PotionWorld.I.SplashFX(S + new Vector3(-2.2f, 0.6f, 2.6f), PotionType.MegaWobble);
        PotionWorld.I.SplashFX(S + new Vector3(0.6f, 1.2f, -2.2f), PotionType.Fire);

        if (keyArt)
        {
            // Hide the in-world title logo for the key art shot.
            var title = UnityEngine.Object.FindFirstObjectByType<WobbleTitle>();
            if (title != null) title.gameObject.SetActive(false);
        }
        // Nine frames let the splashes and animations get going before time freezes.
        for (int i = 0; i < 9; i++) yield return null;
        Time.timeScale = 0f;   // UI sprites live in scaled time
        var wait = new WaitForEndOfFrame();
        if (keyArt)
        {
            // Clearing the text keeps overlay text out of the key art.
            thumbText = null;
            yield return null;
            // Supersize 2 doubles each dimension, e.g. a 1920×1080 screen gives a 3840×2160 PNG.
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "keyart_4k.png"), 2);
            // Give the capture a frame to land before Quit
            yield return null;
            yield return null;
            // Realtime wait because scaled time is frozen at this point.
            yield return new WaitForSecondsRealtime(1.5f);
            Debug.Log("TRAILER keyart done");
            // Restored so the scaled-time Invoke can fire.
            Time.timeScale = 1f;
            Invoke(nameof(Quit), 0.3f);
            yield break;
        }
        // The null text produces a plain image with no overlay.
        var styles = new[] {
            ("thumbnail_A_they_can_fly", "THEY CAN\nFLY?!"),
            ("thumbnail_B_wobble",       "WOBBLE!"),
            ("thumbnail_C_no_text",      (string)null)
        };
        for (int i = 0; i < styles.Length; i++)
        {
            var (name, text) = styles[i];
            // One frame lets OnGUI draw the new text, then the grab waits for the frame's end so
            // the text is in the image.
            thumbText = text;
            yield return null;
            yield return wait;
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            Destroy(tex);
        }
        Debug.Log("TRAILER thumbnails done");
        Time.timeScale = 1f;
        Invoke(nameof(Quit), 0.3f);
    }
    string thumbText;

    /// <summary>
    /// Two-line text uses 20% of the screen height as font size, single-line text 25%. The label is
    /// rotated 7 degrees about a pivot, and the GUI matrix is restored afterwards.
    /// </summary>
    void DrawThumbText(float W, float H)
    {
        if (string.IsNullOrEmpty(thumbText)) return;
        var big = new GUIStyle(UI.CenterBig)
        {
            font = FontKit.Title, alignment = TextAnchor.MiddleLeft,
            fontSize = Mathf.RoundToInt(H * (thumbText.Contains("\n") ? 0.20f : 0.25f)),
        };
        var m = GUI.matrix;
        GUIUtility.RotateAroundPivot(-7f, new Vector2(W * 0.3f, H * 0.62f));
        Outlined(new Rect(W * 0.04f, H * 0.32f, W * 0.7f, H * 0.62f), thumbText, big, new Color(1f, 0.86f, 0.2f), 1);
        GUI.matrix = m;
    }

    /// <summary>
    /// Created lazily in OnGUI after UI.Init and shared by all directors.
    /// </summary>
    static GUIStyle bigStyle, capStyle, endStyle;

    void OnGUI()
    {
        // Thumbnail runs draw only the thumbnail text.
        if (thumbMode && prepared) { UI.Init(); GUI.depth = -2000; DrawThumbText(Screen.width, Screen.height); return; }
        if (!recording) return;
        // Auto-take passes don't want the big title cards burned in
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-notitles") >= 0) return;
        UI.Init();
        GUI.depth = -2000;
        float W = Screen.width, H = Screen.height, t = T;
        // Built once on the first drawn frame.
        if (bigStyle == null)
        {
            bigStyle = new GUIStyle(UI.CenterBig) { font = FontKit.Title, alignment = TextAnchor.MiddleCenter };
            capStyle = new GUIStyle(UI.Center) { font = FontKit.Title, alignment = TextAnchor.MiddleLeft };
            endStyle = new GUIStyle(UI.Center) { font = FontKit.Title, alignment = TextAnchor.MiddleCenter };
        }

        // Title card: punch in, hold, soft pulse
        float age = t - bigStart;
        // The card shows from 0 to 2.2 s after bigStart.
        if (bigText.Length > 0 && age > 0 && age < 2.2f)
        {
            // Shrinks from 1.6× to 1× over 0.25 s, then pulses by ±1.5%.
            float grow = age < 0.25f ? Mathf.Lerp(1.6f, 1f, age / 0.25f) : 1f + Mathf.Sin(age * 3f) * 0.015f;
            // Fades over the last 0.4 s, e.g. age 2.0 gives alpha 0.5.
            float fade = age > 1.8f ? 1f - (age - 1.8f) / 0.4f : 1f;
            // Portrait sizes from width (17%), landscape from height (15%), e.g. 162 px on a
            // 1080-high screen.
            bigStyle.fontSize = Mathf.RoundToInt((Vertical ? W * 0.17f : H * 0.15f) * grow);
            Outlined(Vertical ? new Rect(0, H * 0.20f, W, W * 0.35f) : new Rect(0, H * 0.36f, W, H * 0.25f),
                     bigText, bigStyle, new Color(1f, 0.82f, 0.28f, fade), fade);
        }

        // Caption banner slides in from the left
        float cAge = t - captionStart;
        // Persists until another Caption call; the end beat passes an empty string to hide it.
        if (caption.Length > 0 && cAge > 0)
        {
            // Slide and fade complete in one third of a second.
            float p = Mathf.Clamp01(cAge * 3f);
            float dims = Vertical ? W * 0.62f : H;
            capStyle.fontSize = Mathf.RoundToInt(dims * (Vertical ? 0.10f : 0.05f));
            // Banner width is the measured text width plus padding on both sides.
            float pad = capStyle.fontSize * 0.8f, bw = capStyle.CalcSize(new GUIContent(caption)).x + pad * 2;
            // Starts 60 px left of its resting place.
            float slide = (1f - p) * -60f;
            float bx = Vertical ? (W - bw) / 2f : H * 0.07f;
            var box = new Rect(bx + slide, Vertical ? H * 0.62f : H * 0.80f, bw, capStyle.fontSize * 1.8f);
            UI.Row(box, new Color(0.08f, 0.05f, 0.14f, 0.78f * p));
            // A thin accent bar a quarter of the font size wide marks the banner's left edge.
            UI.Row(new Rect(box.x, box.y, capStyle.fontSize * 0.25f, box.height), new Color(1f, 0.75f, 0.3f, p));
            Outlined(new Rect(box.x + pad, box.y, bw, box.height), caption, capStyle,
                     new Color(1f, 0.95f, 0.85f, p), p * 0.7f);
        }

        // End card: logo + play line
        if (endCard > 0 && logo != null)
        {
            // Saved so the logo's alpha tint does not leak into later GUI drawing.
            var oldc = GUI.color;
            if (Vertical)
            {
                // Portrait fills the screen with a solid backdrop, then fits the logo in a 16:9
                // box across the width.
                UI.Fill(new Rect(0, 0, W, H), new Color(0.21f, 0.09f, 0.38f, endCard));
                GUI.color = new Color(1, 1, 1, endCard);
                GUI.DrawTexture(new Rect(0, H * 0.16f, W, W * 9f / 16f), logo, ScaleMode.ScaleToFit);
                GUI.color = oldc;
                endStyle.fontSize = Mathf.RoundToInt(W * 0.085f);
                Outlined(new Rect(0, H * 0.55f, W, W * 0.14f), "PLAY NOW ON ITCH.IO", endStyle,
                         new Color(1f, 0.82f, 0.28f, endCard), endCard);
                endStyle.fontSize = Mathf.RoundToInt(W * 0.055f);
                Outlined(new Rect(0, H * 0.62f, W, W * 0.10f), "discord.gg/exampleinvite", endStyle,
                         new Color(0.9f, 0.85f, 1f, endCard), endCard);
            }
            else
            {
                GUI.color = new Color(1, 1, 1, endCard);
                // Landscape stretches the logo over the whole screen, cropping to keep its aspect.
                GUI.DrawTexture(new Rect(0, 0, W, H), logo, ScaleMode.ScaleAndCrop);
                GUI.color = oldc;
                endStyle.fontSize = Mathf.RoundToInt(H * 0.065f);
                Outlined(new Rect(0, H * 0.70f, W * 0.55f, H * 0.1f), "PLAY NOW ON ITCH.IO", endStyle,
                         new Color(1f, 0.82f, 0.28f, endCard), endCard);
                endStyle.fontSize = Mathf.RoundToInt(H * 0.04f);
                Outlined(new Rect(0, H * 0.8f, W * 0.55f, H * 0.08f), "discord.gg/exampleinvite", endStyle,
                         new Color(0.9f, 0.85f, 1f, endCard), endCard);
            }
        }

        // Fade in from black over the first 0.6 seconds
        if (t < 0.6f) UI.Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, 1f - t / 0.6f));
    }

    /// <summary>
    /// Draws eight dark copies at 45-degree steps and one extra dark copy offset down and right as
    /// a shadow, then the coloured face on top.
    /// </summary>
    static void Outlined(Rect r, string text, GUIStyle s, Color c, float alpha)
    {
        var dark = new GUIStyle(s); dark.normal.textColor = new Color(0.12f, 0.06f, 0.2f, alpha * 0.9f);
        // The outline distance is 4.5% of the font size but at least 2 px, e.g. 7.3 px for a 162
        // px font.
        float d = Mathf.Max(2, s.fontSize * 0.045f);
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            GUI.Label(new Rect(r.x + Mathf.Cos(a) * d, r.y + Mathf.Sin(a) * d, r.width, r.height), text, dark);
        }
        GUI.Label(new Rect(r.x + d * 0.6f, r.y + d * 1.6f, r.width, r.height), text, dark);
        var face = new GUIStyle(s); face.normal.textColor = c;
        GUI.Label(r, text, face);
    }
}
