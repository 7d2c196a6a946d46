/*
 * Builds a cartoon wizard from low-poly parts arranged in a transform hierarchy, then animates it
 * every frame. The static Build overloads create the GameObject, the materials, the feet, body,
 * arms, head, beard (BuildBeard) and hat (BuildHat), and keep the transforms that the animation
 * later drives. The skin-aware overload sets the static activeSkin only while the inner build
 * runs, then adds skin-specific parts through ApplySkinExtras. Update turns position changes into
 * a smoothed velocity and uses it to drive the gait, arm poses (a looping animation plus a
 * one-shot), squash, spring sway of the hat and beard, eyes, mouth and brows. LateUpdate then
 * reads effects from the parent Combatant and layers their visuals on top, multiplying onto the
 * root scale that Update has just set. Held items, stacked hats, the cream splat and the chicken
 * are built when first needed, and their renderers take their shadow mode from FirstPersonHidden.
 */
using UnityEngine;

/// <summary>Procedurally built, low-poly wizard character with squash & stretch animation.</summary>
public class CrazyWizard : MonoBehaviour
{
    /// <summary>
    /// Transforms captured during Build. Update uses them without null checks, so a working
    /// instance comes from Build rather than from AddComponent alone.
    /// </summary>
    Transform root, head, mouth, hatBase, body, armL, armR, handL, handR, footL, footR, held;
    /// <summary>
    /// Index 0 is the left (-1 side) eye with the wider 0.15 scale; index 1 is the right eye at
    /// 0.11, which gets the monocle.
    /// </summary>
    Transform[] pupils = new Transform[2], eyes = new Transform[2], brows = new Transform[2];
    System.Collections.Generic.List<Transform> hatSegs = new System.Collections.Generic.List<Transform>();
    System.Collections.Generic.List<Transform> beardSegs = new System.Collections.Generic.List<Transform>();
    /// <summary>
    /// Rest scale of each eye. Blinks restore it, and pupil travel and depth are sized from its x
    /// component.
    /// </summary>
    Vector3[] eyeScale = new Vector3[2];
    /// <summary>
    /// Rest roll of each brow in degrees, -18 for the left and +18 for the right. Brow twitches are
    /// added on top of it.
    /// </summary>
    float[] browBaseZ = new float[2];
    /// <summary>
    /// Multiplier on the fixed curl of the hat segments. Crown and party hats set it to 0 and build
    /// no segments at all.
    /// </summary>
    float hatBend = 1f;
    /// <summary>
    /// heldCode starts at -1, so the first SetHeld call with any other code builds the item.
    /// wandSkin is fixed at Build and is the skin used for every wand this wizard holds.
    /// </summary>
    int wandSkin, heldCode = -1;

    /// <summary>
    /// velocity is a smoothed finite difference of world position; lastPos is the previous frame's
    /// position.
    /// </summary>
    Vector3 lastPos, velocity;
    float speed;
    Vector2 lookTarget, look;
    /// <summary>
    /// Timers are absolute times. All of them are compared with Time.time except nextBrowTwitch,
    /// which is compared with the seed-offset time t.
    /// </summary>
    float nextLookChange, nextBlink, blinkUntil, crossEyesUntil, dizzyUntil, nextBrowTwitch;
    /// <summary>
    /// Spring state for the hat and beard sway. seed is added to Time.time so wizards built with
    /// different seeds do not bob in step.
    /// </summary>
    float hatSwing, hatSwingVel, beardSwing, beardSwingVel, seed;

    /// <summary>
    /// loopAnim persists until SetLoop changes it. oneShot clears itself once its length has
    /// passed.
    /// </summary>
    WizardAnim oneShot = WizardAnim.None, loopAnim = WizardAnim.None;
    float oneShotStart, oneShotLength;
    Quaternion armLRest, armRRest;
    /// <summary>
    /// squash is the wobble amplitude and decays toward 0. lastVy is last frame's vertical
    /// velocity, used to detect landings.
    /// </summary>
    float squash, lastVy, nextDust, nextFidget;

    /// <summary>
    /// Non-null only while the skin overload of Build runs. The colour-based Build reads it for
    /// robe glow, skin tone and hair colour and falls back to defaults when it is null.
    /// </summary>
    static Cosmetics.SkinDef activeSkin;
    Combatant owner;
    /// <summary>
    /// Keeps the parent Combatant lookup to a single call. If none is found, owner stays null and
    /// every effect reads as off.
    /// </summary>
    bool ownerLooked;
    /// <summary>
    /// Built lazily by BuildChicken and BuildCream the first time their effect applies, then shown
    /// and hidden rather than rebuilt.
    /// </summary>
    Transform chicken, chickenWingL, chickenWingR, chickenHead, cream;
    /// <summary>
    /// puff and flatAmt are 0..1 blend amounts that ease toward their effect's on or off state.
    /// </summary>
    float puff, nextCluck, flatAmt, nextDiscoNote;
    Light disco;

    /// <summary>
    /// Update maps this to mouth opening, where any value of 1/3 or more opens the mouth fully, and
    /// lowers it by 2 per second. Callers must keep raising it while the wizard speaks.
    /// </summary>
    public float TalkLevel { get; set; }       // 0..1, decays back to silence

    // ---------------------------------------------------------------

    public static CrazyWizard Build(Transform parent, Color robeColor, Color hatColor, int seed)
        => Build(parent, robeColor, hatColor, 0, 0, 0, seed);

    /// <summary>
    /// Resolves the look's skin. Without one, the wizard is built from the look's own colours and
    /// styles. With one, the skin's colours, hat and beard are used, the wand still comes from the
    /// look, and skin parts are added afterwards.
    /// </summary>
    public static CrazyWizard Build(Transform parent, WizardLook look, int seed)
    {
        var skin = Cosmetics.Skin(look.skin);
        if (skin == null)
            return Build(parent, look.RobeColor, look.HatColor, look.hatStyle, look.beard, look.wand, seed);
        // This must be set before the inner Build, which reads it while creating materials. The
        // finally block clears it even if Build throws, so a later plain build cannot pick up this
        // skin's glow, skin tone or hair.
        activeSkin = skin;
        CrazyWizard c;
        // The skin picks the hat and beard style; the wand stays the loadout's.
        try { c = Build(parent, skin.robe, skin.hat, skin.hatStyle, skin.beard, look.wand, seed); }
        finally { activeSkin = null; }
        // Runs after the build because the extras attach to body, head and hatBase and replace eye
        // and pupil materials, all of which must already exist.
        c.ApplySkinExtras(skin);
        return c;
    }

    /// <param name="beardStyle">-1 none, 0 full beard, 1 long, 2 braided, 3 mustache, 4 goatee, 5 sideburns.</param>
    public static CrazyWizard Build(Transform parent, Color robeColor, Color hatColor,
                                    int hatStyle, int beardStyle, int wand, int seed)
    {
        // Every material and the later bursts and bottles come from this PotionWorld instance, so
        // it must exist before any wizard is built.
        var pw = PotionWorld.I;
        var go = new GameObject("CrazyWizard");
        go.transform.SetParent(parent, false);
        var cw = go.AddComponent<CrazyWizard>();
        // The seed becomes a time offset in seconds. For example, seed 10 shifts every idle sine
        // by 13.7 s.
        cw.seed = seed * 1.37f;
        cw.root = go.transform;
        cw.wandSkin = wand;

        // The robe glows only when a skin supplies robeGlow; otherwise the glow is 0.
        var robeMat = pw.Mat(robeColor, activeSkin?.robeGlow ?? 0f);
        // Darkens the robe colour and lifts its alpha. A colour (0.5, 0.5, 0.5, 1) becomes (0.3,
        // 0.3, 0.3, 1.0), because 0.6 × 1 + 0.4 = 1.
        var robeDark = pw.Mat(robeColor * 0.6f + new Color(0, 0, 0, 0.4f), 0f);
        var hatMat = pw.Mat(hatColor);
        var skinMat = pw.Mat(activeSkin?.skinTone ?? new Color(1f, 0.76f, 0.62f));
        var noseMat = pw.Mat(new Color(0.95f, 0.38f, 0.35f));
        var eyeMat = pw.Mat(new Color(0.97f, 0.97f, 0.97f));
        var hairMat = pw.Mat(activeSkin?.hair ?? new Color(0.93f, 0.93f, 0.96f));
        var pupilMat = pw.Mat(new Color(0.06f, 0.05f, 0.08f));
        var mouthMat = pw.Mat(new Color(0.35f, 0.08f, 0.12f));
        var darkMat = pw.Mat(new Color(0.35f, 0.22f, 0.15f));
        var goldMat = pw.Mat(new Color(1f, 0.78f, 0.25f), 1.2f);
        var staffMat = pw.Mat(new Color(0.45f, 0.3f, 0.18f));
        var patchMat = pw.Mat(Color.Lerp(robeColor, new Color(0.9f, 0.8f, 0.4f), 0.55f));

        var root = go.transform;
        // Shared primitive meshes, reused by every part below.
        var gem = LowPoly.Gem; var cone = LowPoly.Cone7; var cyl = LowPoly.Cyl8; var octa = LowPoly.Octa;

        // Feet, each with a boot and a pointed toe.
        for (int side = -1; side <= 1; side += 2)
        {
            // side -1 places the left foot at x -0.12 and +1 the right at +0.12. Update later
            // rewrites these positions using the same x values, so keep the two in agreement.
            var f = new GameObject(side < 0 ? "FootL" : "FootR").transform;
            f.SetParent(root, false);
            f.localPosition = new Vector3(0.12f * side, 0f, 0.02f);
            LowPoly.Part("Boot", gem, darkMat, f, new Vector3(0, 0.07f, 0.02f), new Vector3(0.16f, 0.13f, 0.26f));
            // The toe cone is pitched 70° so its tip points forward instead of up.
            LowPoly.Part("Toe", cone, darkMat, f, new Vector3(0, 0.09f, 0.14f), new Vector3(0.06f, 0.2f, 0.06f), Quaternion.Euler(70, 0, 0));
            if (side < 0) cw.footL = f; else cw.footR = f;
        }

        // Body ------------------------------------------------------
        cw.body = new GameObject("Body").transform;
        cw.body.SetParent(root, false);
        // Everything from here on, including arms and head, hangs under body, so the gait bob and
        // tilt in Update carry the whole upper figure.
        var body = cw.body;
        // Robe: a lathe flaring from a narrow waist to a wide hem.
        var robe = LowPoly.Cached("WizRobe", () => LowPoly.Lathe(
            new[] { new Vector2(0f, 0.05f), new Vector2(0.44f, 0.05f), new Vector2(0.40f, 0.30f),
                    new Vector2(0.31f, 0.75f), new Vector2(0.25f, 1.05f), new Vector2(0.16f, 1.2f),
                    new Vector2(0f, 1.22f) }, 9));
        // The robe uses the body's origin with identity rotation and unit scale, so its lathe
        // profile's heights (0.05 to 1.22) are body-space heights.
        LowPoly.Part("Robe", robe, robeMat, body);
        LowPoly.Part("Hem", cyl, robeDark, body, new Vector3(0, 0.05f, 0), new Vector3(0.45f, 0.07f, 0.45f));
        // Belt + golden buckle, belt pouch, sewn-on patches of mismatched fabric.
        LowPoly.Part("Belt", cyl, darkMat, body, new Vector3(0, 0.72f, 0), new Vector3(0.33f, 0.06f, 0.33f));
        // The buckle sits at z 0.32, just in front of the 0.33-wide belt, at roughly belt height.
        LowPoly.Part("Buckle", LowPoly.Cube, goldMat, body, new Vector3(0, 0.75f, 0.32f), new Vector3(0.09f, 0.08f, 0.03f));
        LowPoly.Part("Pouch", gem, darkMat, body, new Vector3(0.24f, 0.62f, 0.2f), new Vector3(0.12f, 0.14f, 0.08f));
        LowPoly.Part("Patch1", octa, patchMat, body, new Vector3(-0.2f, 0.4f, 0.30f), new Vector3(0.12f, 0.12f, 0.03f), Quaternion.Euler(-10, -30, 15));
        LowPoly.Part("Patch2", octa, goldMat, body, new Vector3(0.18f, 0.95f, 0.17f), new Vector3(0.08f, 0.08f, 0.02f), Quaternion.Euler(0, 30, 45));
        LowPoly.Part("Patch3", octa, goldMat, body, new Vector3(-0.30f, 0.20f, -0.25f), new Vector3(0.10f, 0.10f, 0.02f), Quaternion.Euler(0, 220, 10));

        // Arms ------------------------------------------------------
        var sleeve = LowPoly.Cached("WizSleeve", () => LowPoly.Lathe(
            new[] { new Vector2(0, 0f), new Vector2(1.6f, 0f), new Vector2(1.3f, 0.25f),
                    new Vector2(0.75f, 1f), new Vector2(0f, 1f) }, 7));
        // Each arm pivots at a shoulder point 0.19 to the side at height 1.1, rolled 20° outward
        // and pitched 8°. That rotation becomes the rest pose captured after the loop.
        for (int side = -1; side <= 1; side += 2)
        {
            var arm = new GameObject(side < 0 ? "ArmL" : "ArmR").transform;
            arm.SetParent(body, false);
            arm.localPosition = new Vector3(0.19f * side, 1.1f, 0.02f);
            arm.localRotation = Quaternion.Euler(-8, 0, 20 * side);

            // The sleeve is placed at the elbow, with its up axis turned toward the shoulder and
            // its height set to the elbow–shoulder distance (about 0.401), so it spans the upper
            // arm. With a width scale of 0.07, the profile's 1.6 base gives about 0.112 at the
            // elbow and 0.0525 at the shoulder.
            var elbow = new Vector3(0f, -0.4f, 0.03f);
            var toShoulder = -elbow;
            LowPoly.Part("Sleeve", sleeve, robeMat, arm, elbow, new Vector3(0.07f, toShoulder.magnitude, 0.07f),
                         Quaternion.FromToRotation(Vector3.up, toShoulder));
            // The cuff is nudged 0.01 up the sleeve axis so it rings the wide end instead of
            // sharing its exact plane.
            LowPoly.Part("Cuff", cyl, robeDark, arm, elbow + toShoulder.normalized * 0.01f, new Vector3(0.115f, 0.03f, 0.115f),
                         Quaternion.FromToRotation(Vector3.up, toShoulder));

            var h = new GameObject("Hand").transform;
            h.SetParent(arm, false);
            // The hand sits at -0.46, a little below the elbow point, so it shows past the cuff.
            h.localPosition = new Vector3(0f, -0.46f, 0.04f);
            LowPoly.Part("Palm", gem, skinMat, h, Vector3.zero, new Vector3(0.1f, 0.11f, 0.1f));
            // Three fingers spread across x -0.025, 0 and 0.025, hanging just below and in front
            // of the palm.
            for (int f = 0; f < 3; f++)
                LowPoly.Part("Finger", gem, skinMat, h, new Vector3((f - 1) * 0.025f, -0.045f, 0.03f), Vector3.one * 0.035f);

            if (side < 0) { cw.armL = arm; cw.handL = h; } else { cw.armR = arm; cw.handR = h; }
        }
        // Captured before any Update runs. Walking composes its swing onto these, while loop and
        // one-shot poses replace them with absolute rotations.
        cw.armLRest = cw.armL.localRotation;
        cw.armRRest = cw.armR.localRotation;

        // Staff, held in the left hand.
        var staff = new GameObject("Staff").transform;
        // The staff is parented to the left hand, so it follows every arm pose. The 0.72 drop puts
        // the hand about a third of the way up the 1.62-tall stick.
        staff.SetParent(cw.handL, false);
        staff.localPosition = new Vector3(0, -0.72f, 0.02f);
        staff.localRotation = Quaternion.Euler(0, 0, -16);
        LowPoly.Part("Stick", cyl, staffMat, staff, Vector3.zero, new Vector3(0.026f, 1.62f, 0.026f));
        // Knots sit at heights 0.35, 0.80 and 1.25 along the staff.
        for (int i = 0; i < 3; i++)
            LowPoly.Part("Knot", gem, staffMat, staff, new Vector3(0, 0.35f + i * 0.45f, 0), new Vector3(0.05f, 0.06f, 0.05f));
        LowPoly.Part("Curl1", cyl, staffMat, staff, new Vector3(0, 1.6f, 0), new Vector3(0.022f, 0.2f, 0.022f), Quaternion.Euler(0, 0, -40));
        LowPoly.Part("Curl2", cyl, staffMat, staff, new Vector3(0.13f, 1.75f, 0), new Vector3(0.02f, 0.14f, 0.02f), Quaternion.Euler(0, 0, -120));
        // The staff gem reuses the hat colour with a strong 2.5 glow.
        LowPoly.Part("Gem", gem, pw.Mat(hatColor, 2.5f), staff, new Vector3(0.05f, 1.86f, 0), Vector3.one * 0.12f);

        // An empty anchor in the right hand. SetHeld fills it, and HeldAnchor exposes it.
        cw.held = new GameObject("Held").transform;
        cw.held.SetParent(cw.handR, false);
        cw.held.localPosition = new Vector3(0f, -0.04f, 0.06f);

        // Head ------------------------------------------------------
        cw.head = new GameObject("Head").transform;
        cw.head.SetParent(body, false);
        // The head is a child of body, so it inherits the gait bob and the one-shot body tilts
        // before its own nod is applied.
        cw.head.localPosition = new Vector3(0, 1.36f, 0);
        var head = cw.head;
        LowPoly.Part("Skull", gem, skinMat, head, Vector3.zero, new Vector3(0.36f, 0.4f, 0.34f));
        // s = -1 and +1 mirror the ears and their ±20° outward roll.
        for (int s = -1; s <= 1; s += 2) LowPoly.Part("Ear", gem, skinMat, head,
            new Vector3(0.18f * s, 0.02f, -0.02f), new Vector3(0.06f, 0.14f, 0.09f), Quaternion.Euler(0, 0, -20f * s));
        LowPoly.Part("Nose", cone, skinMat, head, new Vector3(0, 0f, 0.13f), new Vector3(0.07f, 0.2f, 0.07f), Quaternion.Euler(75, 8, 0));
        LowPoly.Part("NoseBulb", gem, noseMat, head, new Vector3(0.02f, -0.05f, 0.32f), Vector3.one * 0.1f);
        LowPoly.Part("Cheek", gem, pw.Mat(new Color(1f, 0.55f, 0.55f)), head, new Vector3(-0.12f, -0.04f, 0.12f), new Vector3(0.07f, 0.05f, 0.03f));
        LowPoly.Part("Cheek", gem, pw.Mat(new Color(1f, 0.55f, 0.55f)), head, new Vector3(0.12f, -0.04f, 0.12f), new Vector3(0.07f, 0.05f, 0.03f));

        // Eyes (white spheres with pupils) and thick brows.
        float[] es = { 0.15f, 0.11f };   // one slightly wider eye than the other
        // i = 0 gives side -1, the left eye, which is also raised by 0.015.
        for (int i = 0; i < 2; i++)
        {
            float side = i == 0 ? -1f : 1f;
            var eye = LowPoly.Part("Eye", gem, eyeMat, head,
                new Vector3(0.075f * side, 0.07f + (i == 0 ? 0.015f : 0f), 0.15f), Vector3.one * es[i]).transform;
            cw.eyes[i] = eye;
            // Saved so blinks can flatten and restore the eye. Swamp Frog later overwrites it.
            cw.eyeScale[i] = eye.localScale;
            // The pupil is pushed forward by 0.42 of the eye's scale and sized at 0.42 of it.
            // UpdateEyes recomputes its position with the same 0.42 depth factor every frame.
            cw.pupils[i] = LowPoly.Part("Pupil", gem, pupilMat, head,
                eye.localPosition + new Vector3(0, 0f, es[i] * 0.42f), Vector3.one * es[i] * 0.42f).transform;

            // Each brow sits above its eye, so the wider eye's brow rides higher.
            var brow = LowPoly.Part("Brow", LowPoly.Cube, hairMat, head,
                eye.localPosition + new Vector3(0.01f * side, es[i] * 0.55f + 0.03f, 0.02f),
                new Vector3(0.13f, 0.035f, 0.05f), Quaternion.Euler(0, 0, 18f * side)).transform;
            // The stored base roll matches the 18° × side used just above, so Update's twitch
            // starts from the rest tilt.
            cw.brows[i] = brow;
            cw.browBaseZ[i] = 18f * side;
        }

        // A tiny gold monocle over the smaller eye, on a short chain.
        var goldish = pw.Mat(new Color(0.85f, 0.65f, 0.25f));
        var monocleCenter = cw.eyes[1].localPosition + new Vector3(0, 0, 0.06f);
        // Ten thin bars, 36° apart on a 0.072 circle. Each bar is rolled by its angle so its long
        // y axis lies along the tangent. At angle 0 the bar sits at (0.072, 0) and stands
        // vertical.
        for (int i = 0; i < 10; i++)
        {
            float a = i * Mathf.PI * 2f / 10f;
            LowPoly.Part("MonocleRim", LowPoly.Cube, goldish, head,
                monocleCenter + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.072f,
                new Vector3(0.012f, 0.046f, 0.012f), Quaternion.Euler(0, 0, a * Mathf.Rad2Deg));
        }
        LowPoly.Part("MonocleChain", cyl, goldish, head,
            monocleCenter + new Vector3(0.05f, -0.12f, -0.01f), new Vector3(0.005f, 0.1f, 0.005f), Quaternion.Euler(0, 0, 25));

        // Mouth: a dark crescent that stretches downward when excited.
        cw.mouth = LowPoly.Part("Mouth", gem, mouthMat, head, new Vector3(0, -0.1f, 0.14f), new Vector3(0.12f, 0.035f, 0.05f)).transform;
        // The tooth is a child of the scaled mouth, so its position and size are fractions of the
        // mouth's dimensions and it stretches along with it.
        LowPoly.Part("Tooth", LowPoly.Cube, eyeMat, cw.mouth, new Vector3(0.18f, 0.25f, 0.4f), new Vector3(0.22f, 0.5f, 0.3f));

        // Wild, matted topknot — and a long white forked beard under it.
        for (int i = 0; i < 6; i++)
        {
            // Even i goes left, odd i goes right. The integer i / 2 pairs the tufts, each pair
            // 0.04 higher and 0.03 further back, while the tilt grows 9° and the roll 4° per
            // index.
            float side = i % 2 == 0 ? -1f : 1f;
            LowPoly.Part("Tuft", cone, hairMat, head,
                new Vector3(0.16f * side, 0.06f + (i / 2) * 0.04f, -0.05f - (i / 2) * 0.03f),
                new Vector3(0.05f, 0.18f, 0.05f),
                Quaternion.Euler(-20f + i * 9f, 0, -70f * side - i * 4f));
        }

        // The beard and hat both parent to head, so they inherit its nod, sway and Big Head scale.
        BuildBeard(cw, head, hairMat, goldMat, beardStyle);

        // Hat -------------------------------------------------------
        BuildHat(cw, head, hatMat, goldMat, hatStyle);

        // Seeds the velocity estimate so the first Update measures motion from the build position
        // rather than from the origin.
        cw.lastPos = go.transform.position;
        return cw;
    }

    /// <summary>Segmented, wobbling beard. Styles: 0 forked, 1 long, 2 braided, 3 mustache, 4 goatee, 5 sideburns.
    /// For -1 no beard at all.</summary>
    static void BuildBeard(CrazyWizard w, Transform h, Material hair, Material gold, int style)
    {
        // Negative styles return here with beardSegs left empty, so Update's beard sway loop has
        // nothing to rotate.
        var gem = LowPoly.Gem;
        if (style < 0) return;

        // The mustache adds two static cones and no segments, so it never sways.
        if (style == 3)
        {
            // Mustache: two flared strokes under the nose, no body.
            for (int s = -1; s <= 1; s += 2)
                LowPoly.Part("Mustache", LowPoly.Cone7, hair, h,
                    new Vector3(0.07f * s, -0.07f, 0.17f), new Vector3(0.04f, 0.14f, 0.04f),
                    Quaternion.Euler(0, 0, -110f * s));
            return;
        }

        // Braided gets 6 segments and long gets 2; every other style (full, goatee, sideburns and
        // any unlisted value) gets 5.
        int segs = style == 2 ? 6 : style == 1 ? 2 : 5;
        // Segment width starts at length0 and shrinks by shrink per segment. Style 0 gives 0.26,
        // 0.22, 0.18, 0.14, 0.10; the goatee gives 0.40 down to 0.20; braided gives 0.14 down to
        // 0.08.
        float length0 = style == 4 ? 0.40f : style == 2 ? 0.14f : 0.26f;
        float shrink = style == 4 ? 0.05f : style == 2 ? 0.012f : 0.04f;
        // Each segment is parented to the previous one. The small per-segment rotations in Update
        // therefore add up down the chain, so the tip swings furthest.
        Transform prev = h;
        Vector3 anchor = new Vector3(0, -0.13f, 0.08f);

        for (int i = 0; i < segs; i++)
        {
            var seg = new GameObject("Beard" + i).transform;
            seg.SetParent(prev, false);
            seg.localPosition = anchor;

            float length = length0 - i * shrink;
            // down is the fluff's height; the fluff is centred 0.45 of that below the segment's
            // pivot so it hangs from it.
            float down = style == 2 ? 0.12f : (style == 1 ? 0.22f : 0.17f);
            LowPoly.Part("Fluff", gem, hair, seg, new Vector3(0, -down * 0.45f, 0),
                         new Vector3(length, down, length * 0.7f));
            // Odd braid segments (1, 3, 5) get a gold band scaled to that segment's width.
            if (style == 2 && i % 2 == 1)   // gold bead every other braid
                LowPoly.Part("Band", LowPoly.Cyl8, gold, seg, new Vector3(0, -0.02f, 0), new Vector3(length * 0.55f, 0.02f, length * 0.4f));

            w.beardSegs.Add(seg);
            prev = seg;
            // The first segment hangs at the chin anchor. Later ones hang 0.12 (0.10 for braided)
            // below their parent's pivot and 0.01 forward, in the parent's space.
            anchor = new Vector3(0, style == 2 ? -0.10f : -0.12f, 0.01f);
        }
    }

    // ---------------------------------------------------------------

    static readonly float[] DiscoScale = { 1f, 1.26f, 1.5f, 1.26f, 1.12f, 1.5f, 1.68f, 1.5f };   // major pentatonic

    /// <summary>The brim and band stay put; the cone beneath the band is split into a stack of
    /// segments that each lag behind the one below, so the whole hat curls and bends as one.</summary>
    /// <param name="style">0 pointed, 1 tall tapering, 2 floppy wide, 3 crown, 4 party.</param>
    static void BuildHat(CrazyWizard w, Transform h, Material hat, Material gold, int style)
    {
        var cyl = LowPoly.Cyl8; var cone = LowPoly.Cone7; var gem = LowPoly.Gem;
        var pw = PotionWorld.I;
        // hatBase is the hat's root, 0.15 above the head centre. SetHatVisible, HatT and skin
        // extras all attach to or toggle this transform.
        w.hatBase = new GameObject("Hat").transform;
        w.hatBase.SetParent(h, false);
        w.hatBase.localPosition = new Vector3(0, 0.15f, -0.01f);
        w.hatBase.localRotation = Quaternion.Euler(-8, 0, 6);

        if (style == 3)   // crown: a tilted circlet of spikes and jewels
        {
            // The crown overrides the default tilt with its own.
            w.hatBase.localRotation = Quaternion.Euler(-4, 0, 8);
            LowPoly.Part("Ring", cyl, gold, w.hatBase, Vector3.zero, new Vector3(0.2f, 0.08f, 0.2f));
            for (int i = 0; i < 6; i++)
            {
                // Six spikes 60° apart on a 0.17 ring. Each jewel is turned a further 0.5 rad
                // (about 28.6°) and sits slightly outside at 0.205.
                float a = i * Mathf.PI / 3f;
                LowPoly.Part("Spike", cone, gold, w.hatBase,
                    new Vector3(Mathf.Cos(a) * 0.17f, 0.07f, Mathf.Sin(a) * 0.17f),
                    new Vector3(0.05f, 0.12f, 0.05f));
                LowPoly.Part("Jewel", gem, pw.Mat(i % 2 == 0 ? new Color(1f, 0.2f, 0.3f) : new Color(0.3f, 0.6f, 1f), 1.8f),
                    w.hatBase, new Vector3(Mathf.Cos(a + 0.5f) * 0.205f, 0.04f, Mathf.Sin(a + 0.5f) * 0.205f),
                    Vector3.one * 0.04f);
            }
            // No hatSegs are added for the crown, so Update's hat sway has nothing to move. The
            // zero bend only keeps the field consistent.
            w.hatBend = 0f;
            return;
        }

        if (style == 4)   // party hat: stacked alternating stripes
        {
            var stripeMat = pw.Mat(Color.white);
            for (int i = 0; i < 4; i++)
            {
                // Each stripe is a frustum stepping the radius down by 0.05. i = 0 runs 0.20 to
                // 0.15 and i = 3 runs 0.05 to 0, so the four 0.13-high stripes form one 0.52-tall
                // cone with the pom just above at 0.55.
                float r0 = 0.20f * (1 - i / 4f), r1 = 0.20f * (1 - (i + 1) / 4f);
                var m = LowPoly.Cached("PartySeg" + i, () => LowPoly.Lathe(
                    new[] { new Vector2(0, 0), new Vector2(r0, 0), new Vector2(r1, 0.13f), new Vector2(0, 0.13f) }, 8));
                LowPoly.Part("Stripe", m, i % 2 == 0 ? hat : stripeMat, w.hatBase, new Vector3(0, i * 0.13f, 0));
            }
            LowPoly.Part("Pom", gem, pw.Mat(new Color(1f, 0.85f, 0.3f), 1f), w.hatBase, new Vector3(0, 0.55f, 0), Vector3.one * 0.1f);
            w.hatBend = 0f;
            return;
        }

        // The floppy style's brim is 0.55 wide against 0.36 for the rest.
        float brimR = style == 2 ? 0.55f : 0.36f;
        LowPoly.Part("Brim", cyl, hat, w.hatBase, Vector3.zero, new Vector3(brimR, 0.025f, brimR));
        LowPoly.Part("Band", cyl, gold, w.hatBase, new Vector3(0, 0.02f, 0), new Vector3(0.21f, 0.05f, 0.21f));

        Transform prev = w.hatBase;
        // Floppy gets 3 segments, tall gets 6, and pointed or any other value gets 4.
        int segs = style == 2 ? 3 : (style == 1 ? 6 : 4);
        float segH0 = style == 2 ? 0.17f : 0.20f;
        // Each segment's top radius is its bottom times top. For pointed, the radii run 0.20,
        // 0.144, 0.104, 0.075, ending at 0.054. For tall (0.8): 0.20, 0.16, 0.128, 0.102, 0.082,
        // 0.066, ending at 0.052.
        float r = 0.20f, top = style == 1 ? 0.8f : 0.72f;
        Vector3 anchor = new Vector3(0, 0.02f, 0);
        for (int i = 0; i < segs; i++)
        {
            var seg = new GameObject("HatSeg" + i).transform;
            seg.SetParent(prev, false);
            seg.localPosition = anchor;
            float rBot = r, rTop = r * top, h2 = segH0;
            // The mesh key includes both style and index because the frustum radii depend on both.
            var m = LowPoly.Cached($"HatSeg_{style}_{i}", () => LowPoly.Lathe(
                new[] { new Vector2(0, 0), new Vector2(rBot, 0), new Vector2(rTop, h2), new Vector2(0, h2) }, 8));
            LowPoly.Part("Cloth", m, hat, seg);

            w.hatSegs.Add(seg);
            prev = seg;
            // The next segment starts at the top of this one, in this segment's local space, so
            // the chain stacks into one cone and each segment's rotation bends everything above
            // it.
            anchor = new Vector3(0, segH0, 0);
            r = rTop;
        }
        // Floppy and tall hats curl less at rest (0.7 and 0.55) than the pointed hat (1).
        w.hatBend = style == 2 ? 0.7f : (style == 1 ? 0.55f : 1f);

        // The star rides on the last segment, so it follows the tip through all the bending.
        LowPoly.Part("Star", LowPoly.Octa, gold, prev, new Vector3(0, segH0 + 0.04f, 0), new Vector3(0.11f, 0.11f, 0.03f), Quaternion.Euler(0, 0, 45));
        LowPoly.Part("Moon", gem, gold, w.hatBase, new Vector3(0.1f, 0.13f, 0.15f), new Vector3(0.05f, 0.05f, 0.02f));
    }

    // Animation API --------------------------------------------------

    public void Dizzy(float seconds)
    {
        // Resetting squash to 1 restarts Update's squash wobble. While dizzyUntil lies ahead, the
        // arms flail and the pupils circle.
        dizzyUntil = Time.time + seconds;
        squash = 1f;
    }

    /// <summary>Play a one-shot performance (cast, drink, throw...) Times out automatically.</summary>
    public void Play(WizardAnim anim)
    {
        // Replaces any one-shot already running and restarts its clock. The default 1.4 s covers
        // Wave, Cheer and any other value.
        oneShot = anim;
        oneShotStart = Time.time;
        oneShotLength = anim switch
        {
            WizardAnim.Taunt => 1.3f,
            WizardAnim.Laugh => 1.6f,
            WizardAnim.Dance => 2.4f,
            WizardAnim.Point => 0.8f,
            WizardAnim.Taste => 1.1f,
            WizardAnim.Cast => 0.45f,
            WizardAnim.Drink => 1.0f,
            WizardAnim.Throw => 0.55f,
            _ => 1.4f
        };
    }

    /// <summary>
    /// The loop pose persists until changed; passing None returns the arms to walking.
    /// </summary>
    public void SetLoop(WizardAnim anim) => loopAnim = anim;
    public Transform HeldAnchor => held;
    /// <summary>
    /// Read only when held items, stacked hats, cream or chicken renderers are created, so setting
    /// it later leaves existing renderers as they were.
    /// </summary>
    public bool FirstPersonHidden { get; set; }

    /// <summary>Hold a concoction (codes 1..) or the wand (100 + skin). -1 empties the hand.</summary>
    public void SetHeld(int code)
    {
        // Repeating the current code does nothing, so callers may call this every frame.
        if (code == heldCode) return;
        heldCode = code;
        // Every child of the anchor is destroyed before anything new is built.
        for (int i = held.childCount - 1; i >= 0; i--) Object.Destroy(held.GetChild(i).gameObject);
        // Zero or a negative code leaves the hand empty.
        if (code <= 0) return;

        // Any code of 100 or more builds a wand with the skin stored at Build; the value above 100
        // is not read.
        if (code >= 100)
        {
            BuildWand(held, wandSkin);
            held.localRotation = Quaternion.Euler(80, 0, 0);
        }
        else
        {
            // Code n selects PotionType n - 1, so code 1 is the first potion type.
            var bottle = PotionWorld.I.MakeBottle((PotionType)(code - 1), held);
            bottle.transform.localScale = Vector3.one * 0.2f;
            bottle.transform.localPosition = new Vector3(0, -0.06f, 0);
            held.localRotation = Quaternion.identity;
        }

        // A body hidden for first person casts only the held item's shadow, keeping the hand and
        // wand out of the lens; a visible wizard's held item casts one as usual.
        foreach (var r in held.GetComponentsInChildren<Renderer>())
            r.shadowCastingMode = FirstPersonHidden
                ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                : UnityEngine.Rendering.ShadowCastingMode.On;
    }

    /// <summary>Wand skins 0..4; out-of-range skins are clamped.</summary>
    public static Transform BuildWand(Transform parent, int skin, float scale = 1f)
    {
        // The wood colours and glows are indexed together by skin, so both arrays must keep the
        // same length.
        var pw = PotionWorld.I;
        var woods = new[] { new Color(0.45f, 0.3f, 0.18f), new Color(0.12f, 0.1f, 0.12f),
                            new Color(0.6f, 0.9f, 1f), new Color(1f, 0.8f, 0.3f), new Color(0.97f, 0.97f, 0.97f) };
        var glows = new[] { 0f, 0f, 1.2f, 1f, 0f };
        // A skin of 7 becomes 4, and -2 becomes 0.
        skin = Mathf.Clamp(skin, 0, woods.Length - 1);
        var woodMat = pw.Mat(woods[skin], glows[skin]);
        var bandMat = pw.Mat(skin == 4 ? new Color(0.9f, 0.15f, 0.2f) : new Color(0.85f, 0.62f, 0.2f));

        var w = new GameObject("Wand").transform;
        w.SetParent(parent, false);
        w.localScale = Vector3.one * scale;
        var cyl = LowPoly.Cyl8;

        LowPoly.Part("Handle", cyl, woodMat, w, new Vector3(0, -0.06f, 0), new Vector3(0.016f, 0.12f, 0.016f));
        var shaft = LowPoly.Cached("WandShaft", () => LowPoly.Lathe(
            new[] { new Vector2(0, 0f), new Vector2(0.013f, 0), new Vector2(0.007f, 0.30f), new Vector2(0, 0.30f) }, 6));
        // The shaft starts 0.05 up and is 0.30 tall, so it ends at 0.35, just under the tip at
        // 0.36.
        LowPoly.Part("Shaft", shaft, woodMat, w, new Vector3(0, 0.05f, 0));

        // Skin 4 gets five bands from 0.06 to 0.28, 0.055 apart. The other skins get two bands, at
        // 0.05 and -0.07.
        int bands = skin == 4 ? 5 : 2;
        for (int i = 0; i < bands; i++)
            LowPoly.Part("Band", cyl, bandMat, w,
                         new Vector3(0, skin == 4 ? 0.06f + i * 0.055f : (i == 0 ? 0.05f : -0.07f), 0),
                         new Vector3(0.019f, 0.012f, 0.019f));

        var tip = LowPoly.Part("Tip", LowPoly.Gem, pw.Mat(Color.white, 3f), w, new Vector3(0, 0.36f, 0), Vector3.one * 0.035f);
        tip.name = "Tip";
        return w;
    }

    void Dust(float amount)
    {
        var pw = PotionWorld.I;
        // amount runs 0..1. The particle count is 6 + 14 × amount, so 0.5 gives 13, and the second
        // and third arguments also grow with amount.
        pw.Burst(transform.position + Vector3.up * 0.1f, new Color(0.85f, 0.8f, 0.72f),
                 Mathf.RoundToInt(6 + amount * 14), 1.5f + amount * 2f, 0.12f + amount * 0.1f, 0.6f, -0.05f, false);
    }

    void Update()
    {
        // The floor keeps the velocity division finite on frames with zero delta time.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        var pos = transform.position;
        // Velocity comes from how far the transform moved since the last frame, so it also picks
        // up motion applied by the parent.
        var vel = (pos - lastPos) / dt;
        lastPos = pos;
        // A jump faster than 40 units/s is treated as a teleport and ignored for this frame.
        if (vel.magnitude > 40f) vel = Vector3.zero;   // first frame after a teleport
        // Smoothing at rate 8 per second. Vector3.Lerp clamps its factor, so frames longer than
        // 0.125 s snap straight to the raw value.
        velocity = Vector3.Lerp(velocity, vel, dt * 8f);
        // Only horizontal motion counts toward walking speed.
        float rawSpeed = new Vector3(velocity.x, 0, velocity.z).magnitude;
        speed = Mathf.Lerp(speed, rawSpeed, dt * 6f);
        // t is the seed-offset clock shared by all idle sines in this method and by UpdateEyes.
        float t = Time.time + seed;

        // Landing dust
        if (lastVy < -5f && velocity.y > -1f) Dust(Mathf.Clamp01(-lastVy / 12f));
        // Stored after the landing test so the test compares last frame's fall with this frame's.
        // A fall at -6 that stops gives a dust amount of 0.5.
        lastVy = velocity.y;
        // While running faster than 5.5 and not moving much vertically, light dust puffs every
        // 0.22 s.
        if (speed > 5.5f && Time.time > nextDust && Mathf.Abs(velocity.y) < 1f)
        {
            nextDust = Time.time + 0.22f;
            Dust(0f);
        }

        // Walk / run cycle
        float amp = Mathf.Clamp01(speed / 4f);
        // The gait phase advances faster with speed: 6 rad/s standing, 12.4 rad/s at speed 4,
        // where amp reaches 1.
        float gait = t * (6f + speed * 1.6f);
        // |sin| bobs the body twice per gait cycle, once per step, up to 0.06.
        body.localPosition = new Vector3(0, Mathf.Abs(Mathf.Sin(gait)) * 0.06f * amp, 0);
        body.localRotation = Quaternion.Euler(amp * 6f, 0, Mathf.Sin(gait) * 7f * amp + Mathf.Sin(t * 0.9f) * 2f);

        // Squash & stretch: wobbles after a daze, then damps back to 1.
        squash = Mathf.MoveTowards(squash, 0f, dt * 2.5f);
        // The wobble decays 2.5 per second, so it lasts 0.4 s. At squash 1, sin(18) ≈ -0.75 gives
        // sq ≈ -0.19, scaling to about 0.81 wide and 1.19 tall.
        float sq = Mathf.Sin(squash * 18f) * squash * 0.25f;
        // The root scale is rewritten from scratch each frame. LateUpdate multiplies its effects
        // onto this, so they do not compound across frames.
        root.localScale = new Vector3(1f + sq, 1f - sq, 1f + sq);

        // The feet move half a cycle apart: each lifts only while its sine is positive and slides
        // forward and back by 0.13 × amp.
        footL.localPosition = new Vector3(-0.12f, Mathf.Max(0f, Mathf.Sin(gait)) * 0.07f * amp, 0.02f + Mathf.Cos(gait) * 0.13f * amp);
        footR.localPosition = new Vector3(0.12f, Mathf.Max(0f, -Mathf.Sin(gait)) * 0.07f * amp, 0.02f - Mathf.Cos(gait) * 0.13f * amp);
        footL.localRotation = Quaternion.Euler(-Mathf.Cos(gait) * 20f * amp, 0, 0);
        footR.localRotation = Quaternion.Euler(Mathf.Cos(gait) * 20f * amp, 0, 0);

        // At full amp the arms swing ±32°, composed onto their rest rotations, with the left and
        // right in opposite phase.
        float swing = Mathf.Cos(gait) * 32f * amp;
        Quaternion lRot = armLRest * Quaternion.Euler(swing + Mathf.Sin(t * 1.1f) * 3f, 0, 0);
        Quaternion rRot = armRRest * Quaternion.Euler(-swing + Mathf.Sin(t * 1.3f) * 3f, 0, 0);
        // Pitch added to the head's idle sway; poses below raise or lower it.
        float nodTarget = 0f;   // head pitch bias

        // Held-pose animations
        switch (loopAnim)
        {
            case WizardAnim.Stir:
                float s = t * 3.2f;
                rRot = Quaternion.Euler(-55 + Mathf.Sin(s) * 14, 0, 25 + Mathf.Cos(s) * 18);
                lRot = Quaternion.Euler(-35 + Mathf.Sin(s) * 10, 0, -20 + Mathf.Cos(s) * 12);
                nodTarget = 12;
                break;
            case WizardAnim.Read:
                lRot = Quaternion.Euler(-62, 0, 8);
                rRot = Quaternion.Euler(-62, 0, -8);
                nodTarget = 16 + Mathf.Sin(t * 0.7f) * 3f;
                break;
            case WizardAnim.Cheer:
                float c = t * 7f;
                lRot = Quaternion.Euler(-165, 0, -20 + Mathf.Sin(c) * 18);
                rRot = Quaternion.Euler(-165, 0, 20 - Mathf.Sin(c) * 18);
                nodTarget = -10;
                break;
        }

        // One-shot performances
        if (oneShot != WizardAnim.None)
        {
            // p is progress from 0 to 1. Once it reaches 1 the one-shot clears, and this frame
            // keeps the loop or walk pose.
            float p = (Time.time - oneShotStart) / oneShotLength;
            if (p >= 1f) oneShot = WizardAnim.None;
            else
            {
                // bell is 0 at the start and end and 1 at the midpoint. Poses blend through it so
                // they ease in and out.
                float bell = Mathf.Sin(p * Mathf.PI);
                switch (oneShot)
                {
                    case WizardAnim.Taunt:
                        float w = p * 26f;
                        lRot = Quaternion.Euler(-80 + Mathf.Sin(w) * 28, 0, -12);
                        rRot = Quaternion.Euler(-80 + Mathf.Sin(w + 1.2f) * 28, 0, 12);
                        // Body tilts are multiplied onto the walk rotation already set this frame
                        // instead of replacing it.
                        body.localRotation *= Quaternion.Euler(-8, 0, 0);
                        nodTarget = -14;
                        break;
                    case WizardAnim.Laugh:
                        float l = p * 45f;
                        lRot = Quaternion.Euler(-35, 0, -5);
                        rRot = Quaternion.Euler(-55 + Mathf.Sin(l) * 18, 0, 30);
                        body.localRotation *= Quaternion.Euler(-14 * bell + Mathf.Sin(l) * 6, 0, Mathf.Sin(l * 0.5f) * 5);
                        nodTarget = -32 * bell;
                        break;
                    case WizardAnim.Dance:
                        float d = p * 30f;
                        lRot = Quaternion.Euler(-120 + Mathf.Sin(d) * 60, 0, -35);
                        rRot = Quaternion.Euler(-120 - Mathf.Sin(d) * 60, 0, 35);
                        body.localPosition += Vector3.up * Mathf.Abs(Mathf.Sin(d * 0.5f)) * 0.14f;
                        body.localRotation *= Quaternion.Euler(0, Mathf.Sin(d * 0.25f) * 35, Mathf.Sin(d * 0.5f) * 12);
                        nodTarget = Mathf.Sin(d) * 12;
                        break;
                    case WizardAnim.Throw:
                        // Wind up behind the shoulder, then whip forward.
                        rRot = Quaternion.Euler(p < 0.45f ? Mathf.Lerp(0f, 150f, p / 0.45f)
                                                          : Mathf.Lerp(150f, -70f, Mathf.Clamp01((p - 0.45f) / 0.25f)), 0, 15);
                        body.localRotation *= Quaternion.Euler(p < 0.45f ? -6 : 10, p < 0.45f ? 12 : -10, 0);
                        break;
                    case WizardAnim.Taste:
                    case WizardAnim.Drink:
                        // The clamped factor bell × 1.8 reaches 1 once bell ≥ 0.556, so the cup is
                        // fully raised for p between about 0.19 and 0.81.
                        rRot = Quaternion.Slerp(rRot, Quaternion.Euler(-150, 0, -45), Mathf.Clamp01(bell * 1.8f));
                        nodTarget = -25 * Mathf.Clamp01(bell * 1.6f);
                        // In the last 30% of Taste, dizziness is pushed to 0.6 s ahead every
                        // frame, so it outlasts the animation by about 0.6 s.
                        if (oneShot == WizardAnim.Taste && p > 0.7f) dizzyUntil = Mathf.Max(dizzyUntil, Time.time + 0.6f);
                        break;
                    case WizardAnim.Point:
                    case WizardAnim.Cast:
                        // The arm points forward at about -88° with a tremor that fades as p
                        // approaches 1.
                        rRot = Quaternion.Slerp(rRot, Quaternion.Euler(-88 - Mathf.Sin(p * 20f) * 6 * (1 - p), 0, -6), Mathf.Clamp01(bell * 2.5f));
                        break;
                    case WizardAnim.Cheer:
                        lRot = Quaternion.Slerp(lRot, Quaternion.Euler(-165, 0, -20 + Mathf.Sin(p * 30f) * 20), bell);
                        rRot = Quaternion.Slerp(rRot, Quaternion.Euler(-165, 0, 20 - Mathf.Sin(p * 30f) * 20), bell);
                        break;
                    case WizardAnim.Wave:
                        rRot = Quaternion.Slerp(rRot, Quaternion.Euler(-160, 0, 30 + Mathf.Sin(p * 25f) * 25), bell);
                        break;
                }
            }
        }

        // The flail is composed onto whatever pose was chosen above, so a dizzy wizard still
        // roughly keeps that pose.
        if (Time.time < dizzyUntil)
        {
            lRot *= Quaternion.Euler(Mathf.Sin(t * 17f) * 40f, 0, Mathf.Cos(t * 13f) * 30f);
            rRot *= Quaternion.Euler(Mathf.Cos(t * 15f) * 40f, 0, Mathf.Sin(t * 11f) * 30f);
        }

        // Self-initiated fidgets: an idle wizard picks something to do with itself.
        if (loopAnim == WizardAnim.None && oneShot == WizardAnim.None && amp < 0.1f && Time.time > nextFidget)
        {
            // Checked only when idle with speed below 0.4 (amp < 0.1). Each check waits 6–14 s for
            // the next and waves half the time.
            nextFidget = Time.time + Random.Range(6f, 14f);
            if (Random.value < 0.5f) Play(WizardAnim.Wave);
        }

        // The arms ease toward their targets at rate 14 instead of snapping, which also blends
        // changes between poses.
        armL.localRotation = Quaternion.Slerp(armL.localRotation, lRot, dt * 14f);
        armR.localRotation = Quaternion.Slerp(armR.localRotation, rRot, dt * 14f);

        // Head rotation is rebuilt every frame from idle sines plus the pose's nod.
        head.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.3f) * 4f + nodTarget, Mathf.Sin(t * 0.7f) * 10f, Mathf.Sin(t * 1.1f) * 6f);

        // Hat & beard sway like hair in a breeze, with overshoot on sudden stops.
        var local = transform.InverseTransformDirection(velocity);
        // Velocity is moved into the wizard's own frame. Moving forward at 1 unit/s pushes the hat
        // target back by 4°.
        float hatTarget = -local.z * 4f + Mathf.Sin(t * 1.7f) * 4f;
        // A damped spring with stiffness 60 and damping 6, integrated velocity-first. Critical
        // damping would be about 15.5, so it overshoots and rings on sudden stops.
        hatSwingVel += ((hatTarget - hatSwing) * 60f - hatSwingVel * 6f) * dt;
        hatSwing += hatSwingVel * dt;
        // Higher segments curl more and swing more: pitch (-12 - 5i) × hatBend and swing weight
        // 0.4 + 0.25i. Since the segments are chained, a pointed hat's four rest pitches add up to
        // -78°.
        for (int i = 0; i < hatSegs.Count; i++)
            hatSegs[i].localRotation = Quaternion.Euler((-12f - i * 5f) * hatBend + hatSwing * (0.4f + i * 0.25f), 0,
                                                        (10f + i * 6f) * hatBend + local.x * 2f);

        // The beard target has the opposite sign to the hat's, so it trails the other way, on a
        // softer spring (50, 5).
        float beardTarget = local.z * 5f + Mathf.Sin(t * 2.2f) * 3f;
        beardSwingVel += ((beardTarget - beardSwing) * 50f - beardSwingVel * 5f) * dt;
        beardSwing += beardSwingVel * dt;
        // The + i terms offset each segment's phase so the wobble travels down the chain.
        for (int i = 0; i < beardSegs.Count; i++)
            beardSegs[i].localRotation = Quaternion.Euler(beardSwing * 0.6f + Mathf.Sin(t * 3f + i) * 4f, 0,
                                                          Mathf.Sin(t * 2.5f + i * 0.8f) * 6f);

        // Eyes: wander, look at the nearest rival, cross eyes when confused, blink often.
        UpdateEyes(t);

        // Mouth opens with speech.
        float mouthOpen = Mathf.Max(TalkLevel * 3f, 0.25f + Mathf.Max(0, Mathf.Sin(t * 0.8f)) * 0.3f);
        // The idle mouth rests between 0.25 and 0.55 open; speech takes over when TalkLevel × 3 is
        // larger. Cheer forces it fully open.
        if (loopAnim == WizardAnim.Cheer || oneShot == WizardAnim.Cheer) mouthOpen = 1f;
        // Chattering for Laugh, Taunt and Dance is checked last, so it overrides Cheer and speech.
        if (oneShot == WizardAnim.Laugh || oneShot == WizardAnim.Taunt || oneShot == WizardAnim.Dance)
            mouthOpen = 0.6f + Mathf.Abs(Mathf.Sin(Time.time * 22f)) * 0.4f;
        // Height runs from 0.03 closed to 0.11 open; the width and depth are fixed here every
        // frame.
        mouth.localScale = new Vector3(0.12f, 0.03f + Mathf.Clamp01(mouthOpen) * 0.08f, 0.05f);
        TalkLevel = Mathf.MoveTowards(TalkLevel, 0f, dt * 2f);

        // Brows twitch independently.
        if (t > nextBrowTwitch) nextBrowTwitch = t + Random.Range(0.4f, 2.5f);
        // Each twitch is the positive half of a sine at 18 rad/s, peaking at 15° and scaled by 0.6
        // to 9°, mirrored for the right brow. Its phase jumps each time a new nextBrowTwitch is
        // drawn.
        for (int i = 0; i < 2; i++)
        {
            float twitch = Mathf.Max(0f, Mathf.Sin((t - nextBrowTwitch) * 18f + i)) * 15f;
            brows[i].localRotation = Quaternion.Euler(0, 0, browBaseZ[i] + (i == 0 ? twitch : -twitch) * 0.6f + Mathf.Sin(t * 3f + i) * 5f);
        }
    }

    /// <summary>
    /// time is Update's seed-offset clock and is used only for the dizzy circling; the timers use
    /// Time.time.
    /// </summary>
    void UpdateEyes(float time)
    {
        // A new wander target every 0.4–1.8 s, each with a 15% chance of crossing the eyes for 0.8
        // s.
        if (Time.time > nextLookChange)
        {
            nextLookChange = Time.time + Random.Range(0.4f, 1.8f);
            lookTarget = Random.insideUnitCircle;
            if (Random.value < 0.15f) crossEyesUntil = Time.time + 0.8f;
        }
        Vector2 target = lookTarget;

        // Look for rivals nearby to glare at.
        Combatant nearest = null;
        // Starts at 12, so only rivals closer than 12 units are glared at.
        float best = 12f;
        foreach (var c in Combatant.All)
        {
            // Skips destroyed and dead entries and the combatant this wizard is nested under,
            // whether as its parent or grandparent.
            if (c == null || c.transform == transform.parent || c.transform == transform.parent?.parent || c.Dead) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < best) { best = d; nearest = c; }
        }
        if (nearest != null)
        {
            // The target is a point 1.4 above the rival, in head space. Its x and y are doubled
            // and clamped to ±1, so a rival 0.5 off-axis already pins the gaze to the edge.
            var local = head.InverseTransformPoint(nearest.transform.position + Vector3.up * 1.4f);
            target = new Vector2(Mathf.Clamp(local.x * 2f, -1f, 1f), Mathf.Clamp(local.y * 2f, -1f, 1f));
        }
        // Gaze eases toward the target at rate 10.
        look = Vector2.Lerp(look, target, Time.deltaTime * 10f);

        bool dizzy = Time.time < dizzyUntil;
        bool cross = Time.time < crossEyesUntil;

        for (int i = 0; i < 2; i++)
        {
            var lk = look;
            // While dizzy the pupils circle at 14 rad/s, 3 rad out of phase with each other.
            // Crossing applies only when not dizzy.
            if (dizzy)
                lk = new Vector2(Mathf.Cos(time * 14f + i * 3f), Mathf.Sin(time * 14f + i * 3f));
            else if (cross)
                lk = new Vector2(i == 0 ? 0.8f : -0.8f, -0.2f);

            // The left pupil can travel 0.045 (0.15 × 0.3) and the right 0.033.
            float range = eyeScale[i].x * 0.3f;   // bigger eyes give the pupils more room to move
            pupils[i].localPosition = eyes[i].localPosition
                + new Vector3(lk.x * range, lk.y * range, eyeScale[i].x * 0.42f);
        }

        // The next blink is 1.5–4.5 s away, and each blink lasts 0.12 s.
        if (Time.time > nextBlink)
        {
            nextBlink = Time.time + Random.Range(1.5f, 4.5f);
            blinkUntil = Time.time + 0.12f;
        }
        bool closed = Time.time < blinkUntil;
        // Eye 1 closes on every blink. Eye 0 closes only when the fractional part of the freshly
        // drawn nextBlink exceeds 0.3; otherwise eye 1 winks alone. Pupils are hidden while their
        // eye is shut.
        for (int i = 0; i < 2; i++)
        {
            // Most blinks close both eyes; now and then only one eye winks.
            bool shut = closed && (i == 1 || (nextBlink % 1f) > 0.3f);
            eyes[i].localScale = shut ? new Vector3(eyeScale[i].x, eyeScale[i].y * 0.1f, eyeScale[i].z) : eyeScale[i];
            pupils[i].gameObject.SetActive(!shut);
        }
    }

    // Accessories that let a hat be pulled off and stacked on another wizard -----------

    public Transform HeadT => head;
    public Transform HatT => hatBase;
    /// <summary>
    /// False when the wizard has no hat root or its hat was switched off with SetHatVisible.
    /// </summary>
    public bool HatVisible => hatBase != null && hatBase.gameObject.activeSelf;
    public void SetHatVisible(bool on) { if (hatBase != null) hatBase.gameObject.SetActive(on); }

    /// <summary>Parents another hat on top of this one's head at a random jaunty angle.</summary>
    public void StackHat(Transform hat)
    {
        // The hat is reparented keeping its world pose, but its local pose and scale are
        // overwritten right after, so only head space matters.
        hat.SetParent(head, true);
        // Each stacked hat sits 0.30 above the level below. With the own hat visible, the first
        // stacked hat goes at 0.45; without it, at 0.15, the own hat's height.
        int above = stackedHats.Count + (HatVisible ? 1 : 0);
        hat.localPosition = new Vector3(Random.Range(-0.03f, 0.03f), 0.15f + 0.30f * above, Random.Range(-0.03f, 0.03f));
        hat.localRotation = Quaternion.Euler(Random.Range(-14f, 14f), Random.Range(0f, 360f), Random.Range(-14f, 14f));
        // The scale is reset to 1 in head space, so Big Head scales stacked hats along with the
        // head.
        hat.localScale = Vector3.one;
        foreach (var r in hat.GetComponentsInChildren<Renderer>())
            r.shadowCastingMode = FirstPersonHidden
                ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                : UnityEngine.Rendering.ShadowCastingMode.On;
        // StackCount and ClearStack work from this list; hats removed from the scene some other
        // way still count until ClearStack.
        stackedHats.Add(hat);
    }

    public int StackCount => stackedHats.Count;

    public void ClearStack()
    {
        // Entries already destroyed elsewhere are skipped before the list is emptied.
        foreach (var hat in stackedHats) if (hat != null) Object.Destroy(hat.gameObject);
        stackedHats.Clear();
    }
    readonly System.Collections.Generic.List<Transform> stackedHats = new System.Collections.Generic.List<Transform>();
    /// <summary>
    /// Current head scale, eased toward 2.3 under Big Head and back to 1.
    /// </summary>
    float headScale = 1f;

    // States --------------------------------------------------------

    void LateUpdate()
    {
        // The parent Combatant is looked up only on the first LateUpdate; a wizard moved under
        // another combatant later keeps its first owner.
        if (!ownerLooked) { owner = GetComponentInParent<Combatant>(); ownerLooked = true; }
        float dt = Time.deltaTime;

        // Big Head: the hat brim has never been more abusable.
        bool bigHead = owner != null && owner.Has(EffectType.BigHead);
        // At 4 per second, growing from 1 to 2.3 takes about 0.33 s.
        headScale = Mathf.MoveTowards(headScale, bigHead ? 2.3f : 1f, dt * 4f);
        head.localScale = Vector3.one * headScale;

        // Balloon: puffs out then bobs, like a child's balloon that refuses to land.
        bool balloon = owner != null && owner.Has(EffectType.Balloon);
        // At full puff the root is about 1.75 wide and deep (±0.04 bob) and 1.2 tall, on top of
        // Update's squash.
        puff = Mathf.MoveTowards(puff, balloon ? 1f : 0f, dt * 3f);
        if (puff > 0.001f)
        {
            float bob = Mathf.Sin(Time.time * 5f) * 0.04f * puff;
            root.localScale = Vector3.Scale(root.localScale, new Vector3(1f + puff * 0.75f + bob, 1f + puff * 0.2f, 1f + puff * 0.75f - bob));
        }

        // Dancing: keep the dance going and light up the disco.
        bool dancing = owner != null && owner.Has(EffectType.Dancing);
        bool flat = owner != null && owner.Has(EffectType.Flat);
        bool creamed = owner != null && owner.Has(EffectType.Creamed);
        // Restarts Dance whenever the effect is active and no dance is running, so it loops for as
        // long as the effect lasts.
        if (dancing && oneShot != WizardAnim.Dance) Play(WizardAnim.Dance);
        // Called every frame so the light also switches off when the effect ends.
        DiscoLight(dancing);

        // Flat: squashed into the floor.
        flatAmt = Mathf.MoveTowards(flatAmt, flat ? 1f : 0f, dt * (flat ? 14f : 2.5f));
        // Flattening reaches full in about 0.07 s at rate 14; recovery takes 0.4 s at rate 2.5.
        // Fully flat, the root is 1.55 wide and 0.28 tall.
        if (flatAmt > 0.001f)
            root.localScale = Vector3.Scale(root.localScale,
                new Vector3(1f + flatAmt * 0.55f, 1f - flatAmt * 0.72f, 1f + flatAmt * 0.55f));

        // Creamed: cream pie splat on the face.
        if (creamed && cream == null) BuildCream();
        // The splat is built once, then only toggled; SetActive runs only when the state changes.
        if (cream != null && cream.gameObject.activeSelf != creamed) cream.gameObject.SetActive(creamed);

        bool chickened = owner != null && owner.Has(EffectType.Chicken);
        if (chickened && chicken == null) BuildChicken();
        if (chicken != null)
        {
            // Swaps the models only on change. Hiding body also hides the head and held item
            // beneath it, and the feather burst plays on both the change into and out of chicken
            // form.
            if (chicken.gameObject.activeSelf != chickened)
            {
                chicken.gameObject.SetActive(chickened);
                body.gameObject.SetActive(!chickened);   // feathers in place of the robe
                footL.gameObject.SetActive(!chickened);
                footR.gameObject.SetActive(!chickened);
                PotionWorld.I.Burst(transform.position + Vector3.up * 0.8f, Color.white, 24, 3f, 0.15f, 0.6f, 1f, true);
            }
            if (chickened)
            {
                // The chicken bob uses plain Time.time and a faster speed term (2 instead of 1.6)
                // than the wizard's gait.
                float gait = Time.time * (6f + speed * 2f);
                chicken.localPosition = new Vector3(0, Mathf.Abs(Mathf.Sin(gait)) * 0.08f, 0);
                chicken.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(gait) * 8f);

                // Wings flap fast when airborne, lazily otherwise.
                float flap = Mathf.Abs(velocity.y) > 0.5f ? Mathf.Sin(Time.time * 40f) * 50f
                                                          : Mathf.Sin(Time.time * 3f) * 6f;
                // Flapping is fast (±50° at 40 rad/s) when the vertical speed exceeds 0.5 and a
                // lazy ±6° otherwise.
                chickenWingL.localRotation = Quaternion.Euler(0, 0, 20f + flap);
                chickenWingR.localRotation = Quaternion.Euler(0, 0, -20f - flap);
                chickenHead.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 9f) * 25f, 0, 0);

                if (Time.time > nextCluck)
                {
                    // Clucks every 1.2–3 s with a randomly varied pitch.
                    nextCluck = Time.time + Random.Range(1.2f, 3f);
                    SoundFX.PlayPitched(SoundFX.Cluck, transform.position, 0.6f, Random.Range(0.9f, 1.2f));
                }
            }
        }
    }

    void DiscoLight(bool on)
    {
        // The light is created on the first frame the effect is on and is then kept, only toggled.
        if (on && disco == null)
        {
            var go = new GameObject("DiscoLight");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 2.6f;
            disco = go.AddComponent<Light>();
            disco.type = LightType.Point;
            disco.range = 7f;
            disco.intensity = 4f;
        }
        // Until the effect first turns on there is no light, and nothing else happens.
        if (disco == null) return;
        if (disco.enabled != on) disco.enabled = on;
        if (!on) return;

        // Hue sweeps on the wall clock, so the whole room strobes together.
        disco.color = Color.HSVToRGB((Time.time * 1.6f) % 1f, 0.85f, 1f);

        // Sparkle notes tick on the beat while the song goes.
        if (Time.time > nextDiscoNote)
        {
            // The step comes from the clock, not a counter, so every dancer plays the same note at
            // the same time: 8 notes cycling every 2 s. At time 10.3, 41 mod 8 gives step 1.
            nextDiscoNote = Time.time + 0.25f;
            int step = (int)(Time.time * 4f) % DiscoScale.Length;
            SoundFX.PlayPitched(SoundFX.DiscoNote, transform.position + Vector3.up, 0.35f, DiscoScale[step]);
            // Sparkles on even steps only, coloured with the light's current hue.
            if (step % 2 == 0)
                PotionWorld.I.Burst(transform.position + Vector3.up * 2.2f, disco.color, 6, 2.5f, 0.1f, 0.5f, 1f, true);
        }
    }

    // Cosmetics baked onto the model ----------------------------------

    public int SkinId { get; private set; }

    /// <summary>Cream pie splat with a cherry on top, hidden until needed.</summary>
    void BuildCream()
    {
        // Parented to the head, so it scales with Big Head and follows every nod.
        var pw = PotionWorld.I;
        cream = new GameObject("Cream").transform;
        cream.SetParent(head, false);
        var m = pw.Mat(new Color(1f, 0.98f, 0.92f));
        var cherryMat = pw.Mat(new Color(0.85f, 0.1f, 0.15f));

        // A squashed blob over the face with two side lumps and some drips.
        LowPoly.Part("Splat", LowPoly.Gem, m, cream, new Vector3(0, 0.03f, 0.17f), new Vector3(0.34f, 0.28f, 0.13f));
        LowPoly.Part("Blob", LowPoly.Gem, m, cream, new Vector3(0.11f, 0.13f, 0.17f), Vector3.one * 0.12f);
        LowPoly.Part("Blob", LowPoly.Gem, m, cream, new Vector3(-0.12f, -0.07f, 0.17f), Vector3.one * 0.11f);
        LowPoly.Part("Drip", LowPoly.Gem, m, cream, new Vector3(0.04f, -0.14f, 0.18f), new Vector3(0.06f, 0.15f, 0.06f));
        LowPoly.Part("Drip", LowPoly.Gem, m, cream, new Vector3(-0.07f, -0.16f, 0.16f), new Vector3(0.05f, 0.11f, 0.05f));
        LowPoly.Part("Cherry", LowPoly.Gem, cherryMat, cream, new Vector3(0.02f, 0.18f, 0.22f), Vector3.one * 0.07f);
        // The shadow mode is taken from FirstPersonHidden at build time.
        foreach (var r in cream.GetComponentsInChildren<Renderer>())
            r.shadowCastingMode = FirstPersonHidden
                ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                : UnityEngine.Rendering.ShadowCastingMode.On;
        // Built hidden; LateUpdate shows it while the Creamed effect lasts.
        cream.gameObject.SetActive(false);
    }

    void BuildChicken()
    {
        var pw = PotionWorld.I;
        // Parented to root rather than body, so it stays visible when the body is hidden for
        // chicken form.
        chicken = new GameObject("Chicken").transform;
        chicken.SetParent(root, false);
        var white = pw.Mat(new Color(0.97f, 0.96f, 0.92f));
        var red = pw.Mat(new Color(0.9f, 0.15f, 0.15f));
        var orange = pw.Mat(new Color(1f, 0.6f, 0.1f));
        var black = pw.Mat(new Color(0.05f, 0.05f, 0.06f));

        // Body: a squashed gem with a tail of upright feathers at the back.
        LowPoly.Part("Body", LowPoly.Gem, white, chicken, new Vector3(0, 0.55f, 0), new Vector3(0.7f, 0.6f, 0.85f));
        LowPoly.Part("Tail", LowPoly.Cone7, white, chicken, new Vector3(0, 0.75f, -0.38f), new Vector3(0.22f, 0.35f, 0.22f), Quaternion.Euler(-50, 0, 0));

        // Head with beak, comb and wattle.
        chickenHead = new GameObject("ChickenHead").transform;
        chickenHead.SetParent(chicken, false);
        chickenHead.localPosition = new Vector3(0, 0.95f, 0.28f);
        LowPoly.Part("Head", LowPoly.Gem, white, chickenHead, Vector3.zero, Vector3.one * 0.36f);
        LowPoly.Part("Beak", LowPoly.Cone7, orange, chickenHead, new Vector3(0, -0.02f, 0.2f), new Vector3(0.08f, 0.16f, 0.08f), Quaternion.Euler(90, 0, 0));
        LowPoly.Part("Wattle", LowPoly.Gem, red, chickenHead, new Vector3(0, -0.12f, 0.15f), new Vector3(0.07f, 0.12f, 0.05f));
        for (int f = 0; f < 3; f++)
            LowPoly.Part("Comb", LowPoly.Gem, red, chickenHead, new Vector3(0, 0.2f, -0.06f + f * 0.07f), new Vector3(0.05f, 0.12f, 0.08f));
        for (int s = -1; s <= 1; s += 2)
        {
            LowPoly.Part("Eye", LowPoly.Gem, black, chickenHead, new Vector3(0.13f * s, 0.05f, 0.1f), Vector3.one * 0.06f);
            LowPoly.Part("Leg", LowPoly.Cyl8, orange, chicken, new Vector3(0.12f * s, 0f, 0f), new Vector3(0.03f, 0.3f, 0.03f));
            LowPoly.Part("Foot", LowPoly.Cube, orange, chicken, new Vector3(0.12f * s, 0.01f, 0.06f), new Vector3(0.1f, 0.02f, 0.14f));
            // Wings hang downward at first; the flap on LateUpdate raises them at the shoulders.
            var wing = new GameObject(s < 0 ? "WingL" : "WingR").transform;
            wing.SetParent(chicken, false);
            // Each wing pivots at the shoulder, with its feathers offset outward so roll about
            // that pivot lifts them.
            wing.localPosition = new Vector3(0.33f * s, 0.65f, 0);
            LowPoly.Part("Feathers", LowPoly.Gem, white, wing, new Vector3(0.12f * s, -0.05f, 0), new Vector3(0.28f, 0.1f, 0.45f));
            if (s < 0) chickenWingL = wing;
            else chickenWingR = wing;
        }
        // The shadow mode is taken from FirstPersonHidden at build time.
        foreach (var re in chicken.GetComponentsInChildren<Renderer>())
            re.shadowCastingMode = FirstPersonHidden
                ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                : UnityEngine.Rendering.ShadowCastingMode.On;
        // Built hidden; LateUpdate shows it and hides the wizard when the effect applies.
        chicken.gameObject.SetActive(false);
    }

    /// <summary>
    /// Adds per-skin parts and material swaps after the base build. Any skin not named in the
    /// switch gets none of these, but can still get an aura.
    /// </summary>
    void ApplySkinExtras(Cosmetics.SkinDef def)
    {
        // Matches exact names among direct children only, so hiding "Nose" leaves "NoseBulb" in
        // place.
        void Hide(Transform parent, string name)
        {
            foreach (Transform ch in parent) if (ch.name == name) ch.gameObject.SetActive(false);
        }
        var pw = PotionWorld.I;
        // -1 when the definition is not an element of Cosmetics.Skins.
        SkinId = System.Array.IndexOf(Cosmetics.Skins, def);
        var gem = LowPoly.Gem; var cone = LowPoly.Cone7; var cyl = LowPoly.Cyl8;
        var cube = LowPoly.Cube; var octa = LowPoly.Octa;
        Material Glow(Color color, float glow) => pw.Mat(color, glow);
        void Pupils(Color color, float glow)
        {
            // Swaps the shared material on both pupils.
            foreach (var p in pupils) p.GetComponent<Renderer>().sharedMaterial = Glow(color, glow);
        }
        void EyeWhites(Color color)
        {
            foreach (var e in eyes) e.GetComponent<Renderer>().sharedMaterial = pw.Mat(color);
        }
        void HideMonocle()
        {
            // The prefix catches both the rim bars and the chain.
            foreach (Transform ch in head)
                if (ch.name.StartsWith("Monocle")) ch.gameObject.SetActive(false);
        }

        switch (def.name)
        {
            case "Frost Archmage":
                // Ice spikes on both shoulders and a snowflake brooch.
                for (int side = -1; side <= 1; side += 2)
                {
                    // Three ice spikes per shoulder, each a little higher, further forward,
                    // shorter and pitched another 20°.
                    for (int i = 0; i < 3; i++)
                        LowPoly.Part("IceSpike", octa, Glow(new Color(0.7f, 0.92f, 1f), 0.8f), body,
                                     new Vector3(0.22f * side, 1.14f + i * 0.02f, -0.04f + i * 0.06f),
                                     new Vector3(0.06f, 0.18f - i * 0.03f, 0.06f), Quaternion.Euler(-20 + i * 20, 0, -35 * side));
                }
                LowPoly.Part("Snowflake", octa, Glow(new Color(0.85f, 0.97f, 1f), 1.5f), body,
                             new Vector3(0, 0.95f, 0.26f), new Vector3(0.12f, 0.12f, 0.03f), Quaternion.Euler(0, 0, 45));
                Pupils(new Color(0.4f, 0.8f, 1f), 1.5f);
                break;
            case "Fire Lord":
                for (int side = -1; side <= 1; side += 2)
                {
                    LowPoly.Part("Horn", cone, Glow(new Color(0.15f, 0.08f, 0.06f), 0), head, new Vector3(0.13f * side, 0.18f, 0), new Vector3(0.06f, 0.2f, 0.06f), Quaternion.Euler(0, 0, -30 * side));
                    LowPoly.Part("HornTip", cone, Glow(new Color(1f, 0.45f, 0.1f), 2f), head, new Vector3(0.21f * side, 0.30f, 0), new Vector3(0.035f, 0.08f, 0.035f), Quaternion.Euler(0, 0, -45 * side));
                }
                LowPoly.Part("Flame", gem, Glow(new Color(1f, 0.55f, 0.1f), 2.5f), body, new Vector3(0, 0.75f, 0.33f), new Vector3(0.1f, 0.14f, 0.04f));
                Pupils(new Color(1f, 0.6f, 0.1f), 2.5f);
                break;
            case "Bone Mage":
                EyeWhites(new Color(0.05f, 0.04f, 0.06f));
                Pupils(new Color(0.4f, 1f, 0.5f), 3f);
                Hide(head, "Cheek"); Hide(head, "NoseBulb");
                // Ribcage down the front.
                for (int i = 0; i < 4; i++)
                    LowPoly.Part("Rib", cube, pw.Mat(new Color(0.93f, 0.91f, 0.82f)), body,
                                 new Vector3(0, 0.86f + i * 0.07f, 0.28f - i * 0.02f), new Vector3(0.28f - i * 0.03f, 0.025f, 0.03f));
                LowPoly.Part("Spine", cube, pw.Mat(new Color(0.93f, 0.91f, 0.82f)), body, new Vector3(0, 0.96f, 0.29f), new Vector3(0.03f, 0.3f, 0.03f));
                break;
            case "Swamp Frog":
                for (int i = 0; i < 2; i++)
                {
                    // The eyes are raised and enlarged to 0.17, and eyeScale is updated too, so
                    // blinks and pupil travel use the new size. UpdateEyes then places the pupils
                    // at depth 0.17 × 0.42 ≈ 0.071.
                    eyes[i].localPosition += new Vector3(0, 0.08f, -0.02f);
                    eyes[i].localScale = eyeScale[i] = Vector3.one * 0.17f;
                    pupils[i].localPosition = eyes[i].localPosition + new Vector3(0, 0, 0.075f);
                    pupils[i].localScale = Vector3.one * 0.08f;
                }
                Hide(head, "Nose"); Hide(head, "NoseBulb"); Hide(head, "Ear");
                mouth.localScale = new Vector3(0.26f, 0.03f, 0.05f);
                // Attached to hatBase, so the lily pad hides along with the hat.
                LowPoly.Part("LilyPad", cyl, pw.Mat(new Color(0.3f, 0.7f, 0.3f)), hatBase, new Vector3(0, 0.01f, 0), new Vector3(0.6f, 0.02f, 0.6f));
                LowPoly.Part("Flower", gem, Glow(new Color(1f, 0.6f, 0.8f), 0.6f), hatBase, new Vector3(0.18f, 0.06f, 0.1f), Vector3.one * 0.09f);
                HideMonocle();
                break;
            case "Captain Potionbeard":
                HideMonocle();
                // Covers eyes[1], where the monocle was before it was hidden.
                LowPoly.Part("EyePatch", cube, pw.Mat(new Color(0.05f, 0.04f, 0.05f)), head,
                             eyes[1].localPosition + new Vector3(0, 0, 0.05f), new Vector3(0.13f, 0.12f, 0.03f));
                LowPoly.Part("PatchStrap", cube, pw.Mat(new Color(0.05f, 0.04f, 0.05f)), head,
                             new Vector3(0, 0.1f, 0.05f), new Vector3(0.38f, 0.02f, 0.3f), Quaternion.Euler(0, 0, -18));
                LowPoly.Part("Earring", cyl, Glow(new Color(1f, 0.8f, 0.3f), 1f), head,
                             new Vector3(-0.2f, -0.06f, -0.02f), new Vector3(0.04f, 0.01f, 0.04f), Quaternion.Euler(0, 0, 90));
                // Two bones crossed at ±35° on the hat front, behind the small skull.
                for (int side = -1; side <= 1; side += 2)
                    LowPoly.Part("Bone", cube, pw.Mat(Color.white), hatBase,
                                 new Vector3(0, 0.15f, 0.19f), new Vector3(0.2f, 0.025f, 0.02f), Quaternion.Euler(0, 0, 35 * side));
                LowPoly.Part("Skull", gem, pw.Mat(Color.white), hatBase, new Vector3(0, 0.15f, 0.2f), new Vector3(0.1f, 0.1f, 0.04f));
                LowPoly.Part("Sash", cube, pw.Mat(new Color(0.8f, 0.15f, 0.15f)), body, new Vector3(0, 0.72f, 0), new Vector3(0.68f, 0.09f, 0.68f));
                break;
            case "Robo-Wizard 3000":
                Pupils(new Color(0.3f, 1f, 1f), 3f);
                Hide(head, "Cheek");
                LowPoly.Part("Antenna", cyl, pw.Mat(new Color(0.3f, 0.32f, 0.36f)), head, new Vector3(0.1f, 0.2f, 0), new Vector3(0.012f, 0.25f, 0.012f), Quaternion.Euler(0, 0, -15));
                LowPoly.Part("AntennaBall", gem, Glow(new Color(1f, 0.25f, 0.2f), 3f), head, new Vector3(0.16f, 0.45f, 0), Vector3.one * 0.06f);
                for (int side = -1; side <= 1; side += 2)   // bolts at the neck
                    LowPoly.Part("Bolt", cyl, pw.Mat(new Color(0.4f, 0.42f, 0.46f)), head, new Vector3(0.19f * side, -0.02f, 0), new Vector3(0.05f, 0.04f, 0.05f), Quaternion.Euler(0, 0, 90));
                for (int i = 0; i < 3; i++)  // status lights on the robe
                    LowPoly.Part("Light", gem, Glow(i == 1 ? new Color(1f, 0.8f, 0.2f) : new Color(0.3f, 1f, 0.5f), 2.5f),
                                 body, new Vector3(-0.08f + i * 0.08f, 0.95f, 0.22f), Vector3.one * 0.05f);
                LowPoly.Part("Panel", cube, pw.Mat(new Color(0.35f, 0.37f, 0.42f)), body, new Vector3(0, 0.95f, 0.20f), new Vector3(0.28f, 0.14f, 0.03f));
                break;
            case "Pumpkin King":
                EyeWhites(new Color(0.08f, 0.04f, 0.02f));
                Pupils(new Color(1f, 0.85f, 0.2f), 3.5f);
                Hide(head, "Cheek"); Hide(head, "NoseBulb");
                HideMonocle();
                // The skin replaces the head, so a carved grin takes over from the stock mouth.
                mouth.GetComponent<Renderer>().sharedMaterial = Glow(new Color(1f, 0.7f, 0.15f), 2.5f);
                mouth.localScale = new Vector3(0.22f, 0.05f, 0.05f);
                // Six lobes 60° apart, on an oval of 0.15 by 0.13 around the head centre.
                for (int seg = 0; seg < 6; seg++)
                {
                    float a = seg * Mathf.PI / 3f;
                    LowPoly.Part("Rind", gem, pw.Mat(new Color(0.95f, 0.5f, 0.1f)), head,
                                 new Vector3(Mathf.Cos(a) * 0.15f, 0f, Mathf.Sin(a) * 0.13f), new Vector3(0.14f, 0.36f, 0.14f));
                }
                LowPoly.Part("Leaf", gem, pw.Mat(new Color(0.3f, 0.6f, 0.2f)), hatBase, new Vector3(0.18f, 0.08f, 0.05f), new Vector3(0.16f, 0.02f, 0.09f), Quaternion.Euler(0, 30, -20));
                break;
            case "Galaxy Sage":
                // A spiral of stars around the robe.
                for (int i = 0; i < 9; i++)
                {
                    // A step of 2.4 rad scatters the stars around the robe. The radius narrows
                    // going up: 0.39 at height 0.15, 0.23 at 0.95.
                    float a = i * 2.4f, height = 0.15f + (i % 5) * 0.2f, radius = Mathf.Lerp(0.42f, 0.2f, height / 1.1f);
                    // Heights cycle through five levels (0.15 to 0.95) as i mod 5 runs, and each
                    // star is turned by its angle so it faces outward.
                    LowPoly.Part("Star", octa, Glow(i % 3 == 0 ? new Color(1f, 0.85f, 0.4f) : Color.white, 2.5f), body,
                                 new Vector3(Mathf.Sin(a) * radius, height, Mathf.Cos(a) * radius), new Vector3(0.06f, 0.06f, 0.02f),
                                 Quaternion.Euler(0, a * Mathf.Rad2Deg, 45));
                }
                LowPoly.Part("Planet", gem, Glow(new Color(0.5f, 0.8f, 1f), 1.5f), hatBase, new Vector3(0.2f, 0.25f, 0.05f), Vector3.one * 0.08f);
                LowPoly.Part("Ring", cyl, Glow(new Color(1f, 0.8f, 0.5f), 1f), hatBase, new Vector3(0.2f, 0.25f, 0.05f), new Vector3(0.13f, 0.005f, 0.13f), Quaternion.Euler(20, 0, 15));
                Pupils(new Color(0.85f, 0.7f, 1f), 2f);
                break;
            case "Golden Emperor":
                // Cape on the back, a collar and a medal.
                LowPoly.Part("Cape", cube, Glow(new Color(0.7f, 0.1f, 0.15f), 0.1f), body, new Vector3(0, 0.65f, -0.3f), new Vector3(0.55f, 1.05f, 0.03f), Quaternion.Euler(-8, 0, 0));
                LowPoly.Part("Collar", cyl, pw.Mat(Color.white), body, new Vector3(0, 1.18f, 0), new Vector3(0.22f, 0.06f, 0.22f));
                LowPoly.Part("Medal", octa, Glow(new Color(0.4f, 0.7f, 1f), 2f), body, new Vector3(0, 1.0f, 0.24f), new Vector3(0.09f, 0.09f, 0.03f), Quaternion.Euler(0, 0, 45));
                break;
            case "Candy Witch":
                // Candy down the robe and a swirl lollipop on the back.
                var candyCols = new[]
                {
                    new Color(1f, 0.3f, 0.4f), new Color(0.4f, 0.9f, 1f),
                    new Color(1f, 0.9f, 0.3f), new Color(0.6f, 1f, 0.5f)
                };
                // Four candies step up the robe front by 0.2 and in by 0.05 to follow its taper.
                for (int i = 0; i < 4; i++)
                    LowPoly.Part("Candy", gem, Glow(candyCols[i], 0.8f), body,
                                 new Vector3(0, 0.3f + i * 0.2f, 0.4f - i * 0.05f), Vector3.one * 0.07f);
                var lolli = new GameObject("Lollipop").transform;
                lolli.SetParent(body, false);
                lolli.localPosition = new Vector3(-0.3f, 0.6f, -0.2f);
                lolli.localRotation = Quaternion.Euler(0, 0, 25);
                LowPoly.Part("Stick", cyl, pw.Mat(Color.white), lolli, Vector3.zero, new Vector3(0.015f, 0.6f, 0.015f));
                LowPoly.Part("Swirl", cyl, Glow(new Color(1f, 0.4f, 0.7f), 0.6f), lolli, new Vector3(0, 0.7f, 0), new Vector3(0.14f, 0.03f, 0.14f), Quaternion.Euler(90, 0, 0));
                LowPoly.Part("Swirl2", cyl, pw.Mat(Color.white), lolli, new Vector3(0, 0.7f, 0.01f), new Vector3(0.07f, 0.035f, 0.07f), Quaternion.Euler(90, 0, 0));
                break;
            case "Santa Wizard":
                // White fur trim, a wide black belt and a gift sack.
                foreach (Transform ch in body)
                    if (ch.name == "Hem") ch.GetComponent<Renderer>().sharedMaterial = pw.Mat(Color.white);
                // Cuffs sit under the arms, so all descendants are searched, including inactive
                // ones; the hem is a direct child of body.
                foreach (var r in body.GetComponentsInChildren<Renderer>(true))
                    if (r.name == "Cuff") r.sharedMaterial = pw.Mat(Color.white);
                LowPoly.Part("BellyBelt", cyl, pw.Mat(new Color(0.1f, 0.08f, 0.08f)), body, new Vector3(0, 0.72f, 0), new Vector3(0.35f, 0.08f, 0.35f));
                LowPoly.Part("Sack", gem, pw.Mat(new Color(0.55f, 0.38f, 0.22f)), body, new Vector3(0, 0.9f, -0.35f), new Vector3(0.38f, 0.45f, 0.3f));
                break;
            case "Shadow Ninja":
                // A mask concealing everything but the eyes, a red scarf, and a katana on the back.
                Hide(head, "Nose"); Hide(head, "NoseBulb"); Hide(head, "Cheek");
                HideMonocle();
                // The whole mouth is hidden, tooth included.
                mouth.gameObject.SetActive(false);
                Pupils(Color.white, 2f);
                LowPoly.Part("Mask", gem, pw.Mat(new Color(0.06f, 0.05f, 0.08f)), head, new Vector3(0, -0.07f, 0.03f), new Vector3(0.38f, 0.24f, 0.36f));
                LowPoly.Part("Scarf", cyl, pw.Mat(new Color(0.85f, 0.12f, 0.15f)), body, new Vector3(0, 1.15f, 0), new Vector3(0.2f, 0.07f, 0.2f));
                for (int side = -1; side <= 1; side += 2)
                    LowPoly.Part("ScarfTail", cube, pw.Mat(new Color(0.85f, 0.12f, 0.15f)), body,
                                 new Vector3(0.05f * side, 1.0f, -0.2f), new Vector3(0.07f, 0.3f, 0.02f), Quaternion.Euler(25, 0, 10 * side));
                var katana = new GameObject("Katana").transform;
                katana.SetParent(body, false);
                katana.localPosition = new Vector3(0, 0.85f, -0.26f);
                katana.localRotation = Quaternion.Euler(0, 0, 40);
                LowPoly.Part("Blade", cube, Glow(new Color(0.85f, 0.88f, 0.95f), 0.3f), katana, new Vector3(0, 0.25f, 0), new Vector3(0.03f, 0.6f, 0.01f));
                LowPoly.Part("Handle", cube, pw.Mat(new Color(0.2f, 0.1f, 0.1f)), katana, new Vector3(0, -0.13f, 0), new Vector3(0.035f, 0.18f, 0.035f));
                break;
            case "Mushroom Sprite":
                for (int i = 0; i < 7; i++)
                {
                    // Spot 0 sits at the centre; the others alternate between radii 0.30 and 0.42,
                    // 0.9 rad apart.
                    float a = i * 0.9f, r = i == 0 ? 0f : 0.3f + (i % 2) * 0.12f;
                    LowPoly.Part("Spot", gem, pw.Mat(Color.white), hatBase,
                                 new Vector3(Mathf.Cos(a) * r, 0.03f, Mathf.Sin(a) * r), new Vector3(0.09f, 0.02f, 0.09f));
                }
                LowPoly.Part("Glow", gem, Glow(new Color(0.6f, 1f, 0.7f), 2f), body, new Vector3(0.25f, 0.62f, 0.2f), Vector3.one * 0.05f);
                break;
        }

        // An aura is added only when the skin's aura colour has nonzero alpha; three named skins
        // make it rise.
        if (def.aura.a > 0f)
        {
            var aura = new GameObject("SkinAura").transform;
            aura.SetParent(transform, false);
            var ap = aura.gameObject.AddComponent<SkinAura>();
            ap.color = def.aura;
            ap.rising = def.name == "Fire Lord" || def.name == "Bone Mage" || def.name == "Pumpkin King";
        }
    }
}
