/*
 * Builds a first-person arm under a holder parented to the camera, shows a bottle for the
 * inventory's selected potion, and turns input into throws or drinks. Each Update decides whether
 * input is allowed, handles slot changes, reports a held code to PlayerNet, rebuilds the bottle
 * when the selected type differs from heldType, runs drink timing and throwing, then animates.
 * drinkStart is shared state: it drives both the Drink trigger and the raise-to-face motion
 * through DrinkProgress. Awake must create the holder before Start attaches the arm to it.
 */
using UnityEngine;

/// <summary>First-person hands holding a chosen potion: throw with left click.</summary>
public class PotionHands : MonoBehaviour
{
    PlayerInventory inv;
    Combatant me;
    FirstPersonController fpc;
    PlayerNet net;
    Transform cam, holder;
    GameObject held;
    PotionType heldType;
    float nextThrow;
    float throwAnim;
    public float throwSpeed = 17f, throwUp = 3.5f, throwCooldown = 0.55f;
    public float drinkSeconds = 0.9f;
    /// <summary>
    /// -1 means no drink in progress; otherwise it is the Time.time when the hold began.
    /// </summary>
    float drinkStart = -1f;

    void Awake()
    {
        inv = GetComponent<PlayerInventory>();
        me = GetComponent<Combatant>();
        fpc = GetComponent<FirstPersonController>();
        net = GetComponent<PlayerNet>();
        cam = fpc.cameraRoot;
        holder = new GameObject("PotionHolder").transform;
        // Passing false keeps the holder's local offsets, so the positions set in Animate are
        // relative to the camera.
        holder.SetParent(cam, false);
    }

    void Start()
    {
        var w = PotionWorld.I;
        // Uses the robe colour from PlayerNet when that component exists, otherwise a fixed
        // purple.
        var robe = w.Mat(net != null ? net.RobeColor : new Color(0.45f, 0.3f, 0.8f), 0f);
        var skin = w.Mat(new Color(1f, 0.76f, 0.62f), 0f);
        var cuffMat = w.Mat(new Color(0.85f, 0.62f, 0.2f), 0f);
        var arm = new GameObject("Arm").transform;
        arm.SetParent(holder, false);
        var baseL = new Vector3(0.10f, 0.005f, 0.01f);
        // The sleeve and cuff stretch from the wrist toward this point. FromToRotation turns the
        // cylinder's up axis onto the vector, and its magnitude becomes the sleeve length.
        var toward = new Vector3(0.33f, -0.30f, -0.42f) - baseL;
        LowPoly.Part("Sleeve", LowPoly.Cyl8, robe, arm, baseL + toward.normalized * 0.03f, new Vector3(0.05f, toward.magnitude, 0.05f), Quaternion.FromToRotation(Vector3.up, toward));
        LowPoly.Part("Cuff", LowPoly.Cyl8, cuffMat, arm, baseL + toward.normalized * 0.03f, new Vector3(0.056f, 0.018f, 0.056f), Quaternion.FromToRotation(Vector3.up, toward));
        LowPoly.Part("Wrist", LowPoly.Gem, skin, arm, baseL, Vector3.one * 0.045f);
        LowPoly.Part("Palm", LowPoly.Gem, skin, arm, new Vector3(0.08f, 0.045f, 0.004f), new Vector3(0.028f, 0.075f, 0.066f));
        // Fingers fan around the palm at radius 0.077 and climb 0.019 each. For i=0 (-30°):
        // x≈0.067, z≈-0.039, y=0.028, facing along the tangent.
        float[] fingerAngles = { -30, -62, -94 };
        for (int i = 0; i < fingerAngles.Length; i++)
        {
            float a = fingerAngles[i] * Mathf.Deg2Rad;
            var p = new Vector3(Mathf.Cos(a) * 0.077f, 0.028f + i * 0.019f, Mathf.Sin(a) * 0.077f);
            var rot = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)));
            LowPoly.Part("Finger", LowPoly.Gem, skin, arm, p, new Vector3(0.024f, 0.02f, 0.05f), rot);
            // Only the middle finger (i==1) gets a ring, nudged 0.006 outward from the palm
            // centre.
            if (i == 1) LowPoly.Part("Ring", LowPoly.Gem, cuffMat, arm, p + p.normalized * 0.006f, new Vector3(0.016f, 0.024f, 0.016f), rot);
        }
        float thumbAngle = 45 * Mathf.Deg2Rad;
        LowPoly.Part("Thumb", LowPoly.Gem, skin, arm, new Vector3(Mathf.Cos(thumbAngle) * 0.076f, 0.068f, Mathf.Sin(thumbAngle) * 0.076f), new Vector3(0.022f, 0.02f, 0.042f), Quaternion.LookRotation(new Vector3(-Mathf.Sin(thumbAngle), 0.3f, Mathf.Cos(thumbAngle))));
        // Turns off shadows for every arm renderer, so the view model casts none into the world.
        foreach (var r in arm.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    float swayTime;
    Vector2 slosh, sloshVel;

    /// <summary>
    /// Example: 0.45 s into a 0.9 s drink gives 0.5. Values are clamped to 0..1.
    /// </summary>
    public float DrinkProgress => drinkStart < 0 ? 0f : Mathf.Clamp01((Time.time - drinkStart) / drinkSeconds);

    void Update()
    {
        bool active = !FirstPersonController.MenuOpen && !Spectator.Active && !me.CantAct && !me.Dead && !fpc.Ragdolled && !PlayerWand.WandMode && Cursor.lockState == CursorLockMode.Locked;
        // Visibility ignores menu and cursor state, so the hands stay visible while input is
        // blocked.
        holder.gameObject.SetActive(!fpc.Ragdolled && !PlayerWand.WandMode);
        if (active) SelectInput();
        // shown code: 0 nothing, potion type + 1, 100 wand
        var showType = inv.Selected.Empty ? PotionType.None : inv.Selected.type;
        net.SetHeldCode(PlayerWand.WandMode ? 100 : (showType == PotionType.None ? 0 : (int)showType + 1));
        if (showType != heldType) SetHeld(showType);

        if (active && heldType != PotionType.None)          // drink: hold right click or the pad's alt button
        {
            // Order matters: a press starts the timer, a release cancels it, and an unbroken hold
            // of drinkSeconds drinks. A throw is only possible while no drink is being held.
            if (Input.GetMouseButtonDown(1) || Pad.AltDown) drinkStart = Time.time;
            if (drinkStart >= 0 && !Input.GetMouseButton(1) && !Pad.Alt) drinkStart = -1f;
            if (drinkStart >= 0 && Time.time - drinkStart >= drinkSeconds) Drink();
            if (drinkStart < 0 && (Input.GetMouseButtonDown(0) || Pad.FireDown) && Time.time >= nextThrow)
            {
                Throw();
                Pad.Rumble(0.1f, 0.25f, 0.08f);
            }
        }
        else drinkStart = -1f;

        Animate();
    }

    void SelectInput()
    {
        for (int i = 0; i < PotionLibrary.SlotCount; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) Select(i);
        float dir = Input.mouseScrollDelta.y;
        // Adding SlotCount-1 before the modulo avoids a negative index. With 5 slots and slot 0
        // selected, (0+4)%5 selects slot 4.
        if (dir > 0.1f || Pad.PrevDown) Select((inv.selected + PotionLibrary.SlotCount - 1) % PotionLibrary.SlotCount);
        else if (dir < -0.1f || Pad.NextDown) Select((inv.selected + 1) % PotionLibrary.SlotCount);
    }

    void Select(int i)
    {
        // Reselecting the current slot keeps a drink going; switching slots cancels it.
        if (i == inv.selected) return;
        inv.selected = i;
        drinkStart = -1f;
    }

    void SetHeld(PotionType t)
    {
        if (held != null) Destroy(held);
        heldType = t;
        if (t == PotionType.None) return;
        held = PotionWorld.I.MakeBottle(t, holder);
        held.transform.localScale = Vector3.one * 0.15f;
        foreach (var r in held.GetComponentsInChildren<Renderer>())
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    void Throw()
    {
        var type = inv.TakeSelected(out bool master);
        if (type == PotionType.None) return;
        // A master potion is thrown at 1.5 times the profile's mastery power.
        float power = Profile.MasteryPower(type) * (master ? 1.5f : 1f);
        Profile.UsePotion(type);
        Profile.Count("throw");
        nextThrow = Time.time + throwCooldown;
        throwAnim = 1f;
        Vector3 from = cam.position + cam.forward * 0.6f + cam.right * 0.2f - cam.up * 0.1f;
        // Standing still and looking level, this gives 17 forward and 3.5 up. Sixty percent of the
        // player's own velocity is added on top.
        Vector3 vel = cam.forward * throwSpeed + Vector3.up * throwUp + fpc.Velocity * 0.6f;
        net.Throw(type, from, vel, power);
        // The bottle is cleared at once; the next Update rebuilds it if the slot still holds
        // potions.
        heldType = PotionType.None;
        if (held != null) Destroy(held);
    }

    void Drink()
    {
        // The timer is reset first, so even a failed take ends the hold.
        drinkStart = -1f;
        var type = inv.TakeSelected();
        if (type == PotionType.None) return;
        net.Drink(type);
        Profile.Count("drink");
        SoundFX.Play2D(SoundFX.Gulp, 0.8f);
        var info = PotionLibrary.Get(type);
        PotionWorld.I.Burst(cam.position + cam.forward * 0.5f - cam.up * 0.3f, info.color, 20, 1.5f, 0.06f, 0.5f, 0.5f, true);
        PlayerHUD.Toast("Drank " + info.name + ": " + info.drinkText, info.color);
        PlayerHUD.ScreenTint(info.color);
        heldType = PotionType.None;
        if (held != null) Destroy(held);
    }

    void Animate()
    {
        // throwAnim falls from 1 to 0 in 0.25 s.
        throwAnim = Mathf.MoveTowards(throwAnim, 0f, Time.deltaTime * 4f);
        // walking bob/sway and a springy liquid slosh
        float speed = new Vector3(fpc.Velocity.x, 0, fpc.Velocity.z).magnitude;
        // The sway phase advances faster with horizontal speed.
        swayTime += Time.deltaTime * (1f + speed * 0.9f);
        var restLocal = new Vector3(0.27f, -0.25f, 0.6f);
        Vector3 sway = new Vector3(Mathf.Cos(swayTime * 0.9f) * 0.012f, Mathf.Sin(swayTime * 1.8f) * 0.012f, 0) * (speed > 0.5f ? 1.6f : 0.6f);
        var rot = Quaternion.Euler(-8, -12, 6);

        float dp = DrinkProgress;                          // 0..1 toward the face
        if (dp > 0f)
        {
            // The bottle reaches the face once dp hits 1/2.2≈0.45, about 0.41 s into a 0.9 s
            // drink.
            float e = Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, dp * 2.2f));
            restLocal = Vector3.Lerp(restLocal, new Vector3(0.02f, -0.12f, 0.32f), e);
            rot = Quaternion.Slerp(rot, Quaternion.Euler(-70, 0, 0), e);
            sway *= 0.2f;
        }
        // The sine term pushes the hand forward and up, peaking at throwAnim 0.5. The squared term
        // drops it 0.4 at the start of a throw. Lerping by deltaTime*18 smooths the motion.
        holder.localPosition = Vector3.Lerp(holder.localPosition, restLocal + new Vector3(0, 0.05f, 0.25f) * Mathf.Sin(throwAnim * Mathf.PI)
            - new Vector3(0, 0.4f, 0) * throwAnim * throwAnim + sway, Time.deltaTime * 18f);
        holder.localRotation = Quaternion.Slerp(holder.localRotation, rot, Time.deltaTime * 14f);

        if (held != null)
        {
            var liquid = held.transform.Find("Liquid");
            if (liquid != null)
            {
                // A damped spring (stiffness 90, damping 6) tilts the liquid against the player's
                // camera-local velocity plus a slow wobble, clamped to ±12°.
                Vector3 lag = cam.InverseTransformDirection(fpc.Velocity);
                var target = new Vector2(-lag.z * 3f, lag.x * 3f) + new Vector2(Mathf.Sin(Time.time * 2f), Mathf.Cos(Time.time * 1.6f)) * 2f;
                sloshVel += (target - slosh) * 90f * Time.deltaTime - sloshVel * 6f * Time.deltaTime;
                slosh += sloshVel * Time.deltaTime;
                liquid.localRotation = Quaternion.Euler(Mathf.Clamp(slosh.x, -12f, 12f), 0, Mathf.Clamp(slosh.y, -12f, 12f));
            }
            held.SetActive(!me.Dead);
        }
    }
}
