/*
 * Builds a small meadow scene around a stage origin: five wizards assembled from low-poly parts,
 * plus a training dummy, each acting out its own timer-driven routine. Update assumes Build has
 * already run, because it dereferences the actors and the dummy that Build creates. Each actor
 * counts a timer down, plays a one-shot animation when it expires, and returns to its loop through
 * Invoke, a coroutine or a step counter. Thrown flasks and scholar sparks go into one shared
 * flyers list, and their completion callbacks kick the dummy, knock the cheerer over or poke a
 * title letter.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// The wizards doing their thing in the meadow behind the title: stirring,
// reading, throwing at dummies, cheering each other on, hauling crates.
public class MenuActors : MonoBehaviour
{
    /// <summary>
    /// Stage origin; every spot in the scene is an offset from it.
    /// </summary>
    Vector3 S;
    /// <summary>
    /// May be null; UpdateScholar checks it before asking for a letter.
    /// </summary>
    WobbleTitle title;
    Transform cam;

    /// <summary>
    /// timer counts down in seconds; step is used only by the porter's state machine.
    /// </summary>
    class Actor { public Transform root; public CrazyWizard w; public float timer; public int step; }
    Actor stirrer, thrower, cheerer, scholar, porter;
    Transform dummy, dummyBody;
    /// <summary>
    /// Displacement and velocity of the dummy's damped spring; each flask hit adds 9 to the
    /// velocity.
    /// </summary>
    float dummyKick, dummyKickVel;
    Vector3 cauldronTop, shelfSpot, potSpot, cheerHome, cheerFallDir;
    /// <summary>
    /// The -1 values are sentinels: a negative fall start means the cheerer is upright, and a
    /// down-until time in the past lets a stray throw target him.
    /// </summary>
    float cheererDownUntil = -1f, cheererFallStart = -1f;
    /// <summary>
    /// Counts every throw, so the fifth, tenth and later multiples of five are stray candidates.
    /// </summary>
    int throwCount;
    /// <summary>
    /// Picked uniformly for both thrower and porter; SetHeld receives the type plus one, because
    /// the code passes 0 when the hand is emptied.
    /// </summary>
    static readonly PotionType[] ThrowTypes =
    {
        PotionType.Fire, PotionType.Frost, PotionType.Lightning,
        PotionType.Gust, PotionType.Confusion, PotionType.Poison
    };

    /// <summary>
    /// Order matters here: BuildDummy must run before the thrower and cheerer are turned toward
    /// dummy.position.
    /// </summary>
    public void Build(Vector3 stageOrigin, WobbleTitle t)
    {
        S = stageOrigin;
        title = t;
        var W = PotionWorld.I;
        // Sits above the cauldron spot (-5.6, 0.4, 3.2) that the stirrer and porter face; both
        // their splashes are drawn here.
        cauldronTop = S + new Vector3(-5.6f, 2.0f, 3.2f);

        // ---------------------------------------------------------------
        // The stirrer by the cauldron
        // ---------------------------------------------------------------
        stirrer = Make(S + new Vector3(-4.35f, 0.4f, 2.25f),
            new Color(0.35f, 0.7f, 0.35f), new Color(0.3f, 0.2f, 0.6f), 101, 1, 4);
        Face(stirrer, S + new Vector3(-5.6f, 0.4f, 3.2f));
        stirrer.w.SetLoop(WizardAnim.Stir);
        // the ladle rides the right hand exactly like a potion does
        var ladle = new GameObject("Ladle").transform;
        // Passing false keeps the ladle at the anchor's origin instead of preserving its world
        // position.
        ladle.SetParent(stirrer.w.HeldAnchor, false);
        ladle.localRotation = Quaternion.Euler(60f, 0, 0);
        Material wood = W.Mat(new Color(0.55f, 0.38f, 0.22f));
        LowPoly.Part("Stick", LowPoly.Cyl8, wood, ladle, new Vector3(0, 0, 0), new Vector3(0.035f, 0.9f, 0.035f), Quaternion.Euler(90, 0, 0));
        LowPoly.Part("Bowl", LowPoly.Gem, wood, ladle, new Vector3(0, 0, 0.9f), new Vector3(0.14f, 0.08f, 0.14f));
        // Random first delay, so the first taste comes 5 to 8 seconds in.
        stirrer.timer = Random.Range(5f, 8f);

        // ---------------------------------------------------------------
        // The thrower and his dummy
        // ---------------------------------------------------------------
        thrower = Make(S + new Vector3(-0.6f, 0.4f, -0.35f),
            new Color(0.85f, 0.3f, 0.32f), new Color(0.32f, 0.24f, 0.78f), 102, 0, 0);
        BuildDummy(S + new Vector3(-4.1f, 0.4f, -0.5f));
        Face(thrower, dummy.position);
        // The first throw comes 1.5 seconds after Build.
        thrower.timer = 1.5f;

        // ---------------------------------------------------------------
        // The cheerleader
        // ---------------------------------------------------------------
        cheerHome = S + new Vector3(-2.7f, 0.4f, 1.35f);
        cheerer = Make(cheerHome,
            new Color(0.95f, 0.6f, 0.2f), new Color(0.9f, 0.35f, 0.5f), 103, 4, 1);
        Face(cheerer, dummy.position);
        cheerer.w.SetLoop(WizardAnim.Cheer);

        // ---------------------------------------------------------------
        // The scholar: a book and a spark for the letters
        // ---------------------------------------------------------------
        scholar = Make(S + new Vector3(0.9f, 0.4f, 1.3f),
            new Color(0.3f, 0.55f, 0.9f), new Color(0.95f, 0.75f, 0.2f), 104, 2, 2);
        Face(scholar, S + new Vector3(0.4f, 0.4f, -6f));
        scholar.w.SetLoop(WizardAnim.Read);
        var book = new GameObject("Book").transform;
        // Parented to the wizard's body rather than the hand, so the book stays at a fixed chest
        // offset while he reads.
        book.SetParent(scholar.w.transform, false);
        book.localPosition = new Vector3(0, 1.02f, 0.36f);
        book.localRotation = Quaternion.Euler(-35, 0, 0);
        LowPoly.Part("CoverL", LowPoly.Cube, W.Mat(new Color(0.55f, 0.15f, 0.2f)), book, new Vector3(-0.12f, 0, 0), new Vector3(0.24f, 0.02f, 0.30f), Quaternion.Euler(0, 0, 10));
        LowPoly.Part("CoverR", LowPoly.Cube, W.Mat(new Color(0.55f, 0.15f, 0.2f)), book, new Vector3(0.12f, 0, 0), new Vector3(0.24f, 0.02f, 0.30f), Quaternion.Euler(0, 0, -10));
        LowPoly.Part("Pages", LowPoly.Cube, W.Mat(new Color(0.95f, 0.9f, 0.75f)), book, new Vector3(0, 0.025f, 0), new Vector3(0.44f, 0.03f, 0.27f));
        // a rune gem glowing over the pages
        LowPoly.Part("Rune", LowPoly.Gem, W.Mat(new Color(0.5f, 0.9f, 1f), 2f), book, new Vector3(0.1f, 0.06f, 0), Vector3.one * 0.05f);
        scholar.timer = Random.Range(3f, 5f);

        // ---------------------------------------------------------------
        // The porter
        // ---------------------------------------------------------------
        shelfSpot = S + new Vector3(1.3f, 0.4f, 2.75f);
        potSpot = S + new Vector3(-4.3f, 0.4f, 3.6f);
        // Starts at shelfSpot in step 0, so the first cycle is one second of reading before he
        // picks up a bottle.
        porter = Make(shelfSpot,
            new Color(0.6f, 0.4f, 0.8f), new Color(0.2f, 0.7f, 0.7f), 105, 3, 3);
        porter.timer = 1f;

        // Runs last so that every part built above casts shadows; bottles and sparks spawned later
        // are not covered.
        foreach (var r in GetComponentsInChildren<Renderer>())
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    }

    /// <summary>
    /// seed % 5 gives 0 to 4 for positive seeds, so the seeds 101 to 105 used here map to 1, 2, 3,
    /// 4 and 0.
    /// </summary>
    Actor Make(Vector3 pos, Color robe, Color hat, int seed, int hatStyle, int beard)
    {
        var a = new Actor();
        a.root = new GameObject("MenuWizard").transform;
        a.root.SetParent(transform, false);
        a.root.position = pos;
        a.w = CrazyWizard.Build(a.root, robe, hat, hatStyle, beard, seed % 5, seed);
        return a;
    }

    /// <summary>
    /// Only yaw changes because y is flattened; targets closer than about 0.03 horizontally
    /// (squared 0.001) are skipped, since LookRotation of a near-zero vector is degenerate.
    /// </summary>
    static void Face(Actor a, Vector3 target)
    {
        Vector3 d = target - a.root.position;
        d.y = 0;
        if (d.sqrMagnitude > 0.001f)
            a.root.rotation = Quaternion.LookRotation(d);
    }

    // the target dummy: a training scarecrow in a stand, all low poly
    void BuildDummy(Vector3 pos)
    {
        var W = PotionWorld.I;
        dummy = new GameObject("MenuDummy").transform;
        dummy.SetParent(transform, false);
        dummy.position = pos;
        Material wood = W.Mat(new Color(0.55f, 0.38f, 0.22f));
        LowPoly.Part("Base", LowPoly.Cyl8, W.Mat(new Color(0.42f, 0.28f, 0.18f)), dummy, Vector3.zero, new Vector3(0.5f, 0.08f, 0.5f));
        // A separate child so Update can tilt the body while the base stays flat on the ground.
        dummyBody = new GameObject("Body").transform;
        dummyBody.SetParent(dummy, false);
        LowPoly.Part("Post", LowPoly.Cyl8, wood, dummyBody, Vector3.zero, new Vector3(0.08f, 1.3f, 0.08f));
        LowPoly.Part("Sack", LowPoly.Gem, W.Mat(new Color(0.85f, 0.75f, 0.5f)), dummyBody, new Vector3(0, 1.25f, 0), new Vector3(0.55f, 0.75f, 0.45f));
        LowPoly.Part("Head", LowPoly.Gem, W.Mat(new Color(0.85f, 0.75f, 0.5f)), dummyBody, new Vector3(0, 1.82f, 0), Vector3.one * 0.36f);
        LowPoly.Part("Arm", LowPoly.Cube, wood, dummyBody, new Vector3(0, 1.45f, 0), new Vector3(1.1f, 0.07f, 0.07f));
        // bullseye face
        LowPoly.Part("Target", LowPoly.Cyl8, W.Mat(new Color(0.9f, 0.25f, 0.25f), 0.3f), dummyBody, new Vector3(0, 1.25f, 0.22f), new Vector3(0.28f, 0.01f, 0.28f), Quaternion.Euler(90, 0, 0));
        LowPoly.Part("Bull", LowPoly.Cyl8, W.Mat(Color.white, 0.3f), dummyBody, new Vector3(0, 1.25f, 0.23f), new Vector3(0.12f, 0.01f, 0.12f), Quaternion.Euler(90, 0, 0));
        // a pointed hat
        LowPoly.Part("Hat", LowPoly.Cone7, W.Mat(new Color(0.3f, 0.2f, 0.6f)), dummyBody, new Vector3(0, 2.12f, 0), new Vector3(0.30f, 0.45f, 0.30f), Quaternion.Euler(0, 0, 12));
    }

    void Update()
    {
        // Capped at 0.05 s so that a long frame cannot make the spring overshoot or jump timers
        // far ahead.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        if (cam == null && Camera.main != null)
            cam = Camera.main.transform;
        UpdateStirrer(dt);
        UpdateThrower(dt);
        UpdateCheerer(dt);
        UpdateScholar(dt);
        UpdatePorter(dt);
        UpdateFlyers();
        // dummy wobbles back upright after a hit
        dummyKickVel += (-dummyKick * 90f - dummyKickVel * 4f) * dt;
        dummyKick += dummyKickVel * dt;
        // One unit of displacement maps to 25 degrees of pitch and 9 of roll.
        dummyBody.localRotation = Quaternion.Euler(dummyKick * 25f, 0, dummyKick * 9f);
    }

    // ---------------------------------------------------------------
    // Stirrer: stirs, tastes now and then
    // ---------------------------------------------------------------
    void UpdateStirrer(float dt)
    {
        stirrer.timer -= dt;
        if (stirrer.timer > 0f) return;
        // The loop is cleared for the taste; the Invoke chain restores stirring after 1.0 + 1.4 =
        // 2.4 s, well before the next timer of 9 to 14 s runs out.
        stirrer.w.SetLoop(WizardAnim.None);
        stirrer.w.Play(WizardAnim.Taste);
        PotionWorld.I.SplashFX(cauldronTop, PotionType.Poison);
        Invoke(nameof(StirrerShudder), 1.0f);
        stirrer.timer = Random.Range(9f, 14f);
    }

    void StirrerShudder()
    {
        stirrer.w.Dizzy(1.2f);
        Invoke(nameof(StirrerBack), 1.4f);
    }

    void StirrerBack()
    {
        stirrer.w.SetLoop(WizardAnim.Stir);
    }

    // ---------------------------------------------------------------
    // Thrower: winds up at the dummy; every fifth flask goes long and takes
    // out the cheerleader (he tumbles back over and jumps right back up)
    // ---------------------------------------------------------------
    void UpdateThrower(float dt)
    {
        thrower.timer -= dt;
        if (thrower.timer > 0f) return;
        // Reset first, so a throw follows every 2.2 to 3.2 s whatever the target.
        thrower.timer = Random.Range(2.2f, 3.2f);

        PotionType type = ThrowTypes[Random.Range(0, ThrowTypes.Length)];
        throwCount++;
        // Example: if throw 10 comes while the cheerer is still down, it goes to the dummy, and
        // the next stray chance is throw 15.
        bool stray = throwCount % 5 == 0 && cheererDownUntil < Time.time;
        Face(thrower, stray ? cheerer.root.position : dummy.position);
        // The flask appears in the hand during the wind-up; ThrowRoutine empties the hand at
        // release.
        thrower.w.SetHeld((int)type + 1);
        thrower.w.Play(WizardAnim.Throw);
        StartCoroutineThrow(type, stray);
    }

    void StartCoroutineThrow(PotionType type, bool stray)
    {
        StartCoroutine(ThrowRoutine(type, stray));
    }

    IEnumerator ThrowRoutine(PotionType type, bool stray)
    {
        // The bottle is spawned only after this wait, and the thrower's position and facing are
        // read after it too.
        yield return new WaitForSeconds(0.27f); // release point of the anim
        thrower.w.SetHeld(0);
        var go = PotionWorld.I.MakeBottle(type, transform);
        go.transform.localScale = Vector3.one * 0.25f;
        Vector3 a = thrower.root.position + thrower.root.forward * 0.3f + Vector3.up * 1.9f;
        // The target point is captured at release, and the closure reuses it, so the splash lands
        // where the flight ended even if the cheerer has moved.
        Vector3 to = stray
            ? cheerer.root.position + Vector3.up * 1.2f
            : dummy.position + Vector3.up * 1.3f;
        // Flies for 0.75 s and peaks 1.6 above the straight line at mid-flight.
        flyers.Add(new Flyer { t = go.transform, a = a, b = to, start = Time.time, dur = 0.75f, arc = 1.6f,
            done = () =>
            {
                PotionWorld.I.SplashFX(to, type);
                // He is knocked away from the thrower's current position.
                if (stray)
                    KnockCheerer(thrower.root.position);
                else
                {
                    dummyKickVel += 9f;
                    // Only an upright cheerer reacts to a dummy hit.
                    if (cheererDownUntil < Time.time) cheerer.w.Play(WizardAnim.Cheer);
                }
            } });
    }

    /// <summary>
    /// The 2.6 s down time matches the end of UpdateCheerer's last phase, so a new stray throw
    /// becomes possible as he gets back up.
    /// </summary>
    void KnockCheerer(Vector3 from)
    {
        cheerer.w.SetLoop(WizardAnim.None); // stop cheering, take the hit
        cheererFallStart = Time.time;
        cheererDownUntil = Time.time + 2.6f;
        cheerFallDir = cheerer.root.position - from;
        cheerFallDir.y = 0;
        // Flattened and normalized, so the fall direction is horizontal with unit length.
        cheerFallDir.Normalize();
        SoundFX.Play2D(SoundFX.Bonk, 0.25f);
    }

    void UpdateCheerer(float dt)
    {
        if (cheererFallStart < 0f) return; // (drawn upright otherwise)
        float e = Time.time - cheererFallStart;
        // Positive angles about this axis tip his up vector toward cheerFallDir; since he faces
        // -cheerFallDir, back toward the thrower, he falls onto his back.
        Vector3 axis = Vector3.Cross(Vector3.up, cheerFallDir);
        if (e < 0.45f) // the hit: a back roll over the flask
        {
            // Over 0.45 s he slides 1 unit along the fall direction, hops along a sine arc that
            // peaks 0.7 high at u = 0.5, and tips to 85 degrees.
            float u = e / 0.45f;
            cheerer.root.position = cheerHome + cheerFallDir * u * 1.0f
                                    + Vector3.up * Mathf.Sin(u * Mathf.PI) * 0.7f;
            cheerer.root.rotation = Quaternion.AngleAxis(u * 85f, axis)
                                    * Quaternion.LookRotation(-cheerFallDir);
        }
        else if (e < 2.0f) // lying there, stunned
        {
            // The wobble fades out: at e = 0.45 its amplitude is 0.75 × 6 = 4.5 degrees, it
            // reaches zero at e = 1.2, and he then lies still until 2.0.
            float wob = Mathf.Sin(e * 18f) * Mathf.Max(0f, 1.2f - e) * 6f;
            cheerer.root.position = cheerHome + cheerFallDir * 1.0f;
            cheerer.root.rotation = Quaternion.AngleAxis(85f + wob, axis)
                                    * Quaternion.LookRotation(-cheerFallDir);
        }
        else if (e < 2.6f) // on his feet again
        {
            // SmoothStep eases the 0.6 s recovery, from 85 degrees back to upright and from the
            // landing spot back to cheerHome.
            float u = Mathf.SmoothStep(0f, 1f, (e - 2f) / 0.6f);
            cheerer.root.position = Vector3.Lerp(cheerHome + cheerFallDir * 1f, cheerHome, u);
            cheerer.root.rotation = Quaternion.AngleAxis(85f * (1f - u), axis)
                                    * Quaternion.LookRotation(-cheerFallDir);
        }
        else
        {
            cheerer.root.position = cheerHome;
            Face(cheerer, dummy.position);
            cheerer.w.Dizzy(1.6f);
            cheerer.w.SetLoop(WizardAnim.Cheer);
            // This branch runs only once per fall, because resetting the sentinel makes later
            // frames return early.
            cheererFallStart = -1f;
        }
    }

    // ---------------------------------------------------------------
    // Scholar: the title letters are scripture; he points one out now and
    // then, spark and all, and the letter does its little thank-you pop
    // ---------------------------------------------------------------
    void UpdateScholar(float dt)
    {
        scholar.timer -= dt;
        if (scholar.timer > 0f) return;
        // Reset before the letter lookup, so a missing title or letter still waits 5 to 8 s before
        // trying again.
        scholar.timer = Random.Range(5f, 8f);

        Transform letter = title != null ? title.RandomLetter() : null;
        if (letter == null) return;
        scholar.w.SetLoop(WizardAnim.None);
        scholar.w.Play(WizardAnim.Point);
        var W = PotionWorld.I;
        // Parented to this object; it stays hidden until its start time, 0.25 s after the point
        // gesture begins.
        var spark = LowPoly.Part("Spark", LowPoly.Gem, W.Mat(new Color(0.6f, 0.9f, 1f), 3f),
            transform, Vector3.zero, Vector3.one * 0.18f).transform;
        Vector3 a = scholar.root.position + scholar.root.forward * 0.45f + Vector3.up * 1.45f;
        Vector3 to = letter.position;
        flyers.Add(new Flyer { t = spark, a = a, b = to, start = Time.time + 0.25f,
            dur = 0.5f, arc = 0.6f, spark = true,
            done = () =>
            {
                // letter and title are captured at launch; title was non-null then.
                title.Poke(letter);
                PotionWorld.I.SplashFX(letter.position, PotionType.Lightning);
            } });
        // 1.2 s covers the 0.25 s delay plus the 0.5 s flight before reading resumes.
        Invoke(nameof(ScholarBack), 1.2f);
    }

    void ScholarBack()
    {
        scholar.w.SetLoop(WizardAnim.Read);
    }

    // ---------------------------------------------------------------
    // Porter: reads a label, fishes a bottle out of a crate, carries it to the
    // cauldron, pours, and heads back for the next one
    // steps: 0 read, 1 to pot, 2 pouring, 3 return
    // ---------------------------------------------------------------
    void UpdatePorter(float dt)
    {
        porter.timer -= dt;
        // The destination matters only in the walking steps 1 and 3; the other steps just use the
        // current position.
        Vector3 dest = porter.step == 1 ? potSpot
                     : porter.step == 3 ? shelfSpot
                     : porter.root.position;

        switch (porter.step)
        {
            case 0: // reading the label on a crate
                if (porter.timer > 0f) break;
                // He picks a random bottle type, just as the thrower does.
                porter.w.SetHeld((int)ThrowTypes[Random.Range(0, ThrowTypes.Length)] + 1);
                porter.w.Play(WizardAnim.Wave);
                porter.step = 1;
                break;
            case 1:
            case 3: // walking there/back; turning starts in his stride
            {
                Vector3 d = dest - porter.root.position;
                d.y = 0;
                // Arrival is judged on the ground plane within 0.05; at 1.9 units/s the roughly
                // 5.7-unit walk between shelf and pot takes about 3 s.
                if (d.magnitude < 0.05f)
                {
                    // Step 1 leads to step 2 with a 1.0 s pour; step 3 leads to step 0 with 1.5 to
                    // 3 s of reading.
                    porter.step = porter.step == 1 ? 2 : 0;
                    porter.timer = porter.step == 2 ? 1.0f : Random.Range(1.5f, 3f);
                    if (porter.step == 2)
                    {
                        Face(porter, S + new Vector3(-5.6f, 0.4f, 3.2f));
                        porter.w.Play(WizardAnim.Throw); // the pour
                    }
                    else Face(porter, S + new Vector3(1.3f, 0.4f, 6f));
                }
                else
                {
                    // A blend factor of dt × 8 eases the turn over several frames while he already
                    // walks.
                    porter.root.rotation = Quaternion.Slerp(porter.root.rotation,
                        Quaternion.LookRotation(d), dt * 8f);
                    porter.root.position = Vector3.MoveTowards(porter.root.position, dest, dt * 1.9f);
                }
                break;
            }
            case 2: // pouring
                // With 1.0 s on the clock, the bottle stays in hand for the first 0.4 s, the hand
                // is cleared for the next 0.6 s, and the splash and return happen once the timer
                // reaches zero.
                if (porter.timer > 0.6f) break;
                if (porter.timer > 0f)
                {
                    porter.w.SetHeld(0);
                    break;
                }
                PotionWorld.I.SplashFX(cauldronTop, PotionType.Healing);
                porter.step = 3;
                break;
        }
    }

    // ---------------------------------------------------------------
    // Flyers: the little bottles and sparks this cast sends around
    // ---------------------------------------------------------------
    class Flyer
    {
        /// <summary>
        /// t moves from a to b, starting at the time in start, lasting dur seconds and rising arc
        /// units above the line at mid-flight.
        /// </summary>
        public Transform t;
        public Vector3 a, b;
        public float start, dur, arc;
        public System.Action done;
        public bool spark;
    }
    readonly List<Flyer> flyers = new List<Flyer>();

    void UpdateFlyers()
    {
        // Iterating backward lets RemoveAt run without skipping the next entry.
        for (int i = flyers.Count - 1; i >= 0; i--)
        {
            var f = flyers[i];
            float u = (Time.time - f.start) / f.dur;
            // A flyer with a future start time, like the delayed spark, is hidden until then.
            if (u < 0f) { f.t.gameObject.SetActive(false); continue; }
            f.t.gameObject.SetActive(true);
            if (u >= 1f)
            {
                // Removed before done runs, so each callback fires exactly once, even if it
                // touches the scene.
                Destroy(f.t.gameObject);
                flyers.RemoveAt(i);
                f.done?.Invoke();
                continue;
            }
            // The sine term gives the full arc height at u = 0.5; for a flask that is 1.6 above
            // the midpoint of the straight line.
            f.t.position = Vector3.Lerp(f.a, f.b, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * f.arc;
            // Over one flight the object spins twice on x (720 degrees) and nearly once on y.
            f.t.rotation = Quaternion.Euler(u * 720f, u * 300f, 0);
        }
    }
}
