/*
 * Builds a first-person arm and wand under the camera root, and each frame regenerates mana,
 * toggles wand mode, picks the selected spell and casts it through PlayerNet. Mana, WandMode and
 * Selected are static, so they are shared by every instance and readable without a reference, and
 * Start resets them. Start must run before Update does anything, because Update returns until the
 * holder exists. TryCast gates each cast on timers, unlock level and mana before choosing the
 * Blink, Meteor or plain projectile path.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlayerWand : MonoBehaviour
{
    public static float Mana = SpellBook.MaxMana;
    public static bool WandMode;
    public static Spell Selected = Spell.Zap;

    private PlayerNet net;
    private Combatant me;
    private FirstPersonController fpc;
    private Transform cam;
    private Transform holder;
    private Transform tip;
    private Renderer tipRenderer;
    private float nextCast, castAnim, switchAnim;
    /// <summary>
    /// Indexed by (int)Spell, so every spell's index must stay below 8; each slot holds the
    /// Time.time at which that spell may fire again.
    /// </summary>
    private readonly float[] cooldownUntil = new float[8];
    /// <summary>
    /// Points at the most recently started wand, which CooldownLeft reads; while none has started,
    /// CooldownLeft returns 0.
    /// </summary>
    private static PlayerWand I;

    public static bool TrailerBypass;
    /// <summary>
    /// For example, a slot holding 12.5 read at Time.time 10 gives 2.5; once the time passes, Max
    /// clamps the result to 0.
    /// </summary>
    public static float CooldownLeft(Spell s) => I == null ? 0 : Mathf.Max(0, I.cooldownUntil[(int)s] - Time.time);

    private void Awake()
    {
        net = GetComponent<PlayerNet>();
        me = GetComponent<Combatant>();
        fpc = GetComponent<FirstPersonController>();
    }

    private void Start()
    {
        I = this;
        // Resets the shared statics each time a wand starts, so a new player begins unarmed with
        // full mana.
        WandMode = false;
        Mana = SpellBook.MaxMana;
        cam = fpc.cameraRoot;
        holder = new GameObject("WandHolder").transform;
        holder.SetParent(cam, false);

        PotionWorld wo = PotionWorld.I;
        Material robeM = wo.Mat(net != null ? net.RobeColor : new Color(0.45f, 0.3f, 0.8f), 0.0f);
        Material skinM = wo.Mat(new Color(1.0f, 0.76f, 0.62f), 0.0f);
        Material woodM = wo.Mat(new Color(0.32f, 0.2f, 0.12f), 0.0f);
        Material goldM = wo.Mat(new Color(0.85f, 0.62f, 0.20f), 0.0f);

        Vector3 pivot = new Vector3(0.02f, -0.03f, -0.02f);
        // The wrist offset is measured from the pivot; the sleeve and cuff are rotated so their +Y
        // points along it, and the sleeve's Y scale is the wrist length.
        Vector3 wrist = new Vector3(0.30f, -0.36f, -0.45f) - pivot;       // pointing out in front-right

        // forearm — wizard robe sleeve, a tapered cylinder along +Y
        LowPoly.Part("Sleeve", LowPoly.Cyl8, robeM, holder,
            pivot + wrist.normalized * 0.03f, new Vector3(0.05f, wrist.magnitude, 0.05f),
            Quaternion.FromToRotation(Vector3.up, wrist));
        LowPoly.Part("Cuff", LowPoly.Cyl8, goldM, holder,
            pivot + wrist.normalized * 0.03f, new Vector3(0.056f, 0.018f, 0.056f),
            Quaternion.FromToRotation(Vector3.up, wrist));
        // fist
        LowPoly.Part("Fist", LowPoly.Gem, skinM, holder, Vector3.zero, new Vector3(0.07f, 0.075f, 0.09f));
        LowPoly.Part("Thumb", LowPoly.Gem, skinM, holder, new Vector3(-0.03f, 0.03f, 0.02f), new Vector3(0.03f, 0.03f, 0.045f));

        // wand — held past the fist, tilted up & toward the crosshair
        Transform wand = new GameObject("Wand").transform;
        wand.SetParent(holder, false);
        // Tilts the whole wand 70 degrees about X, so every part below is placed along the tilted
        // local +Y.
        wand.localRotation = Quaternion.Euler(70f, 0, 0);
        // handle (dark wood cylinder)
        LowPoly.Part("Handle", LowPoly.Cyl8, woodM, wand,
            new Vector3(0, -0.06f, 0), new Vector3(0.016f, 0.12f, 0.016f));
        // tapered shaft
        LowPoly.Part("Shaft", LowPoly.Lathe(new[]
            {
                new Vector2(0.0f, 0f), new Vector2(0.013f, 0f),
                new Vector2(0.007f, 0.30f), new Vector2(0.0f, 0.30f),
            }, 6), woodM, wand, new Vector3(0, 0.05f, 0), Vector3.one);
        // thin gold bands
        LowPoly.Part("Band1", LowPoly.Cyl8, goldM, wand, new Vector3(0, 0.05f, 0), new Vector3(0.019f, 0.012f, 0.019f));
        LowPoly.Part("Band2", LowPoly.Cyl8, goldM, wand, new Vector3(0, -0.07f, 0), new Vector3(0.019f, 0.012f, 0.019f));
        // the tip crystal (glows the spell color)
        GameObject tipGo = LowPoly.Part("Tip", LowPoly.Gem, wo.Mat(Color.white, 3f), wand,
            new Vector3(0, 0.36f, 0), Vector3.one * 0.035f);
        // The tip's transform is the cast origin in TryCast, and its renderer is recolored every
        // frame in Animate.
        tip = tipGo.transform;
        tipRenderer = tipGo.GetComponent<Renderer>();

        foreach (Renderer r in holder.GetComponentsInChildren<Renderer>())
        {
            // The viewmodel hangs off the camera, so turning shadows off keeps it from casting
            // shadows into the world.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Hidden until wand mode is on; Update sets visibility every frame after this.
        holder.gameObject.SetActive(false);
    }

    private void Update()
    {
        // Stays null until Start has built the arm, so nothing runs before then.
        if (holder == null)
        {
            return;
        }

        // Input counts only with no menu, no spectating, a living player able to act, no ragdoll
        // and a locked cursor.
        bool canInput = !FirstPersonController.MenuOpen && !Spectator.Active && !me.CantAct && !me.Dead
                        && !fpc.Ragdolled && Cursor.lockState == CursorLockMode.Locked;

        // mana
        Mana = Mathf.Min(SpellBook.MaxMana, Mana + SpellBook.ManaRegen * Time.deltaTime);

        if (canInput)
        {
            if (Input.GetKeyDown(KeyCode.Q) || Pad.WandDown)
            {
                WandMode = !WandMode;
                switchAnim = 1.0f;
                SoundFX.Play2D(SoundFX.Plop, 0.5f);
            }
        }

        // Visibility follows WandMode even when input is blocked, but the arm is always hidden
        // while ragdolled.
        holder.gameObject.SetActive(WandMode && !fpc.Ragdolled);

        if (!WandMode)
        {
            return;
        }

        if (canInput)
        {
            // select spell
            for (int i = 0; i < SpellBook.All.Length; i++)
            {
                // Digit keys map to spell indices in order: with i = 2, Alpha3 selects spell 2.
                if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                {
                    Selected = (Spell)i;
                }
            }

            float scroll = Input.mouseScrollDelta.y;
            if (scroll > 0.1f || Pad.PrevDown)
            {
                // Adding Length - 1 before the modulo steps back without going negative: with 5
                // spells, index 0 becomes (0 + 4) % 5 = 4.
                Selected = (Spell)(((int)Selected + SpellBook.All.Length - 1) % SpellBook.All.Length);
            }
            else if (scroll < -0.1f || Pad.NextDown)
            {
                Selected = (Spell)(((int)Selected + 1) % SpellBook.All.Length);
            }

            // Spell index 0 fires on every frame the button is held, while the others need a fresh
            // press; TryCast's timers still limit the rate.
            if (Input.GetMouseButtonDown(0) || Pad.FireDown || ((int)Selected == 0 && (Input.GetMouseButton(0) || Pad.Fire)))
            {
                TryCast();
            }
        }

        Animate();
    }

    // Casts the given spell with full mana and its cooldown cleared.
    public void ForceCast(Spell s)
    {
        // Clears mana, the global gate and this spell's cooldown, but the unlock check in TryCast
        // still applies unless TrailerBypass is set.
        Selected = s;
        Mana = SpellBook.MaxMana;
        nextCast = 0f;
        cooldownUntil[(int)s] = 0f;
        TryCast();
    }

    private void TryCast()
    {
        SpellInfo info = SpellBook.Get(Selected);
        // Two gates: a 0.2 s minimum between any casts and a per-spell cooldown.
        if (Time.time < nextCast || Time.time < cooldownUntil[(int)Selected])
        {
            return;
        }

        if (!TrailerBypass && !SpellBook.Unlocked(Selected))
        {
            // Toasts only on a fresh press, so holding the button does not repeat the message
            // every frame.
            if (Input.GetMouseButtonDown(0) || Pad.FireDown)
            {
                PlayerHUD.Toast(info.name + " unlocks at level " + info.level, new Color(1.0f, 0.7f, 0.4f));
            }

            return;
        }

        if (Mana < info.cost)
        {
            if (Input.GetMouseButtonDown(0) || Pad.FireDown)
            {
                PlayerHUD.Toast("Not enough mana!", new Color(0.5f, 0.7f, 1.0f));
                SoundFX.Play2D(SoundFX.Sludge, 0.3f);
            }

            return;
        }

        Mana -= info.cost;
        Profile.Count("cast", 1);
        nextCast = Time.time + 0.2f;
        // With a cooldown of 3 and a factor of 0.5 at Time.time 10, this spell is blocked until
        // 11.5.
        cooldownUntil[(int)Selected] = Time.time + info.cooldown * SpellBook.CooldownFactor;
        castAnim = 1.0f;

        Vector3 origin = tip.position;
        Vector3 aim = cam.forward;
        // Aims from the tip toward the point under the crosshair so shots converge on it; a hit on
        // the player's own colliders falls back to the camera's forward.
        if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 80.0f, ~0, QueryTriggerInteraction.Ignore)
            && !hit.collider.transform.IsChildOf(transform))
        {
            aim = (hit.point - origin).normalized;
        }

        if (Selected == Spell.Blink)
        {
            // Blink is flattened to horizontal and goes 7 m, or stops 0.6 m short of a wall: a
            // wall at 2 m gives 1.4 m, and a wall closer than 0.6 m gives a negative distance that
            // the Max below clamps to 0.
            Vector3 dir = cam.forward;
            dir.y = 0.0f;
            dir.Normalize();
            float d = 7.0f;
            if (Physics.Raycast(transform.position + Vector3.up, dir, out RaycastHit wall, d, ~0, QueryTriggerInteraction.Ignore))
            {
                d = wall.distance - 0.6f;
            }

            net.CastFx(Spell.Blink, transform.position + Vector3.up, dir);
            net.TeleportTo(transform.position + dir * Mathf.Max(0.0f, d) + Vector3.up * 0.15f, transform.rotation);
        }
        else if (Selected == Spell.Meteor)
        {
            // The target is the ground under the crosshair within 50 m, or else 30 m ahead; the
            // meteor starts 26 m above it with up to 4 m of random sideways offset and flies
            // straight at it.
            Vector3 target = Physics.Raycast(cam.position, cam.forward, out RaycastHit gh, 50.0f, ~0, QueryTriggerInteraction.Ignore)
                             && !gh.collider.transform.IsChildOf(transform) ? gh.point : cam.position + cam.forward * 30.0f;
            Vector3 from = target + Vector3.up * 26.0f + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, UnityEngine.Random.Range(-4f, 4f));
            net.Cast(Spell.Meteor, from, (target - from).normalized);
        }
        else
        {
            net.Cast(Selected, origin, aim);
        }
    }

    private void Animate()
    {
        // castAnim falls from 1 to 0 in 0.2 s and switchAnim in 0.25 s; sin(castAnim * PI) is 0 at
        // both ends and peaks midway, which drives the pitch kick and the push forward of up to
        // 0.1.
        castAnim = Mathf.MoveTowards(castAnim, 0f, Time.deltaTime * 5f);
        switchAnim = Mathf.MoveTowards(switchAnim, 0f, Time.deltaTime * 4f);
        float speed = new Vector3(fpc.Velocity.x, 0, fpc.Velocity.z).magnitude;
        float t = Time.time;

        // The bob is 1.5 times larger while moving faster than 0.5 and 0.4 times while still, and
        // a fresh toggle drops the arm by 0.3.
        Vector3 idle = new Vector3(0.24f, -0.24f, 0.5f)
                       + new Vector3(Mathf.Cos(t * 4.0f) * 0.010f, Mathf.Sin(t * 8.0f) * 0.010f, 0f)
                       * (speed > 0.5f ? 1.5f : 0.4f)
                       + new Vector3(0, -0.3f, 0) * switchAnim;
        Quaternion idleRot = Quaternion.Euler(-10f - castAnim * 50f * Mathf.Sin(castAnim * Mathf.PI), -8f, 4f);

        holder.localPosition = Vector3.Lerp(holder.localPosition, idle + new Vector3(0, 0, 0.1f) * Mathf.Sin(castAnim * Mathf.PI),
            Time.deltaTime * 18f);
        holder.localRotation = Quaternion.Slerp(holder.localRotation, idleRot, Time.deltaTime * 16f);

        SpellInfo info = SpellBook.Get(Selected);
        tipRenderer.sharedMaterial = PotionWorld.I.Mat(info.color, 3.0f);
        // Pulses around 0.035 by ±0.006 and swells by up to 0.03 right after a cast.
        tip.localScale = Vector3.one * (0.035f + Mathf.Sin(t * 6.0f) * 0.006f + castAnim * 0.03f);
        // The chance per frame scales with frame time, so sparks average about 12 per second at
        // any frame rate where deltaTime * 12 stays below 1.
        if (UnityEngine.Random.value < Time.deltaTime * 12f)
        {
            PotionWorld.I.Burst(tip.position, info.color, 1, 0.3f, 0.025f, 0.5f, -0.2f, true);
        }
    }
}
