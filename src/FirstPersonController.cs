/*
 * First-person movement and camera, run once per frame from Update. Update first handles cursor
 * locking for the lobby and pause menus, then runs Look and Move only while the player can act.
 * Move applies jumps, dash, crouch, speed, status effects and stomps, then makes a single
 * CharacterController.Move call. After that it places the camera for head bob, landing dip and
 * FOV. Other code pushes the player through AddImpulse, ResetMotion and SetPitch, and the static
 * GravityScale and MenuOpen flags are shared by every instance.
 */
using UnityEngine;

[RequireComponent(typeof(CharacterController))]
public class FirstPersonController : MonoBehaviour
{
    // Scales gravity for every controller in the scene:
    // lower = floaty/moon, 0 = weightless.
    public static float GravityScale = 1f;

    [Header("Movement")]
    public float walkSpeed = 4.5f;
    public float sprintSpeed = 7.5f;
    public float crouchSpeed = 2.2f;
    public float acceleration = 12f;
    public float airControl = 0.35f;
    public float jumpHeight = 1.25f;
    public float gravity = -22f;

    [Header("Look")]
    public Transform cameraRoot;
    public float mouseSensitivity = 2.2f;
    public float maxPitch = 85f;

    [Header("Crouch")]
    public float standHeight = 1.8f;
    public float crouchHeight = 1.1f;
    public float cameraOffsetFromTop = 0.18f;

    [Header("Head bob")]
    public float bobAmount = 0.045f;
    public float bobSpeed = 9f;

    /// <summary>
    /// camBaseY stays 0 until Move first seeds it from the camera's own height; lastFallSpeed holds
    /// the previous frame's vertical velocity for landing detection.
    /// </summary>
    float camBaseY, landDip, lastFallSpeed; bool wasGrounded = true;
    [System.NonSerialized] public bool Ragdolled;
    [System.NonSerialized] public bool Fly;

    CharacterController cc;
    Combatant combatant;
    Vector3 horizontalVelocity;
    Vector3 impulse;          // decaying external push (explosions, knockback)
    float verticalVelocity;
    float pitch;
    float bobTimer;
    float currentHeight;
    /// <summary>
    /// Refilled to 0.12 s while grounded, so a jump still counts for a moment after walking off a
    /// ledge.
    /// </summary>
    float coyoteTimer;
    /// <summary>
    /// Holds a jump press for 0.15 s, so a press made just before landing still jumps.
    /// </summary>
    float jumpBuffer;
    Camera cam;
    float baseFov;
    bool padSprint, airJumpUsed;
    Vector3 dashVelocity;
    /// <summary>
    /// dashUntil ends the 0.16 s burst; dashReadyAt is the 1.1 s cooldown counted from the press.
    /// </summary>
    float dashUntil;
    float dashReadyAt;
    float stepTimer;
    float nextStomp;
    // Set while a 3D menu owns the cursor: Esc and game input are left
    // to the menu.
    public static bool MenuOpen;

    public Vector3 Velocity => cc != null ? cc.velocity : Vector3.zero;
    public bool Grounded => cc != null && cc.isGrounded;

    void Awake()
    {
        cc = GetComponent<CharacterController>();
        combatant = GetComponent<Combatant>();
        if (cameraRoot == null && Camera.main != null) cameraRoot = Camera.main.transform;
        cam = cameraRoot != null ? cameraRoot.GetComponent<Camera>() : null;
        baseFov = cam != null ? cam.fieldOfView : 75f;
        currentHeight = standHeight;
    }

    void Start()
    {
        SetCursorLocked(true);
    }

    public void SetPitch(float p) { pitch = p; }

    public void ResetMotion()
    {
        horizontalVelocity = Vector3.zero; impulse = Vector3.zero; verticalVelocity = 0f;
    }

    public void AddImpulse(Vector3 v)
    {
        // An upward push replaces downward speed instead of adding to it: falling at -10 and
        // adding (5, 8, 0) gives vertical 8. The horizontal part goes into impulse, which decays
        // in Move.
        verticalVelocity = Mathf.Max(verticalVelocity, 0f) + v.y;
        impulse += new Vector3(v.x, 0f, v.z);
    }

    public static void SetCursorLocked(bool locked)
    {
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !locked;
    }

    void Update()
    {
        // Move still runs with no input, so gravity and pushes keep working while the mouse is
        // free for buttons.
        if (PartyManager.InLobby)       // party lobby: mouse needed for buttons
        {
            if (Cursor.lockState != CursorLockMode.None || !Cursor.visible) SetCursorLocked(false);
            Move(false);
            return;
        }
        // Esc or Pause toggles the lock; a click only re-locks when no pause menu is showing.
        if (!MenuOpen && (Input.GetKeyDown(KeyCode.Escape) || Pad.PauseDown
            || (Pad.BackDown && PauseMenu3D.Open)))
            SetCursorLocked(Cursor.lockState != CursorLockMode.Locked);
        else if (!MenuOpen && Input.GetMouseButtonDown(0) && Cursor.lockState != CursorLockMode.Locked
                 && !PauseMenu3D.Open)
            SetCursorLocked(true);

        if (Ragdolled) return;
        bool dead = combatant != null && combatant.Dead;
        bool canAct = !MenuOpen && !dead && !Spectator.Active && Cursor.lockState == CursorLockMode.Locked;
        if (canAct) Look();
        Move(canAct);
    }

    void Look()
    {
        float mx = Input.GetAxisRaw("Mouse X") * GameSettings.Sensitivity;
        float my = Input.GetAxisRaw("Mouse Y") * GameSettings.Sensitivity
                 * (GameSettings.InvertY ? -1f : 1f);
        var stick = Pad.Look;
        if (stick.sqrMagnitude > 0f)
        {
            // Sticky aim gets even stickier near an opponent in your
            // face; a gentle nudge pulls the camera onto their chest.
            float mag = AimAssistFactor(out Vector2 pull);
            // The stick is scaled to degrees per second (170 horizontal, 120 vertical) and slowed
            // near a foe by the aim-assist factor.
            mx += stick.x * GameSettings.PadSensitivity * 170f * Time.deltaTime * mag;
            my += stick.y * GameSettings.PadSensitivity * 120f * Time.deltaTime * mag
                * (GameSettings.InvertY ? -1f : 1f);
            mx += pull.x * Time.deltaTime;
            my += pull.y * Time.deltaTime;
        }
        if (Confused) { mx = -mx; my = -my; }
        transform.Rotate(0f, mx, 0f);
        // Subtracting my makes mouse-up look up; the clamp keeps the camera short of flipping
        // over.
        pitch = Mathf.Clamp(pitch - my, -maxPitch, maxPitch);
        float roll = Confused ? Mathf.Sin(Time.time * 2.3f) * 12f : 0f;
        // Shake and confusion sway are added only to the rotation sent to the camera, never to
        // pitch, so they don't build up over frames.
        cameraRoot.localRotation = Quaternion.Euler(
            pitch + (Confused ? Mathf.Sin(Time.time * 3.1f) * 4f : 0f) + ScreenFX.ShakeAngles.x,
            ScreenFX.ShakeAngles.y, roll + ScreenFX.ShakeAngles.z);
    }

    bool Confused => combatant != null && combatant.Has(EffectType.Confused);

    // Returns 1 in open space; with a foe near the crosshair it drops
    // toward 0.45, and the pull eases the crosshair onto the foe.
    float AimAssistFactor(out Vector2 pull)
    {
        pull = Vector2.zero;
        if (!GameSettings.AimAssist || cam == null) return 1f;
        Combatant best = null;
        // Only foes within 9 degrees of the view direction are candidates; the closest in angle
        // wins.
        float bestAngle = 9f;
        Vector3 origin = cameraRoot.position;
        Vector3 fwd = cameraRoot.forward;
        foreach (var c in Combatant.All)
        {
            if (c == null || c == combatant || c.Dead || !c.IsSpawned || c.HiddenFromOthers) continue;
            // Aims at a point 1.1 above the foe's feet, and ignores foes nearer than 0.5 or
            // farther than 40.
            Vector3 to = c.transform.position + Vector3.up * 1.1f - origin;
            float dist = to.magnitude;
            if (dist > 40f || dist < 0.5f) continue;
            float ang = Vector3.Angle(fwd, to);
            if (ang < bestAngle) { bestAngle = ang; best = c; }
        }
        if (best == null) return 1f;
        var local = cameraRoot.InverseTransformDirection(
            best.transform.position + Vector3.up * 1.1f - origin);
        float dh = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        float dv = Mathf.Atan2(local.y, local.z) * Mathf.Rad2Deg;
        // Offsets are clamped to ±3 degrees and applied per second: a foe 2 degrees to the right
        // gives pull.x = 10 degrees per second.
        pull = new Vector2(Mathf.Clamp(dh, -3f, 3f), Mathf.Clamp(dv, -3f, 3f)) * 5f;
        // Slowdown is 0.45 with the foe dead centre, 0.725 at 4.5 degrees, and 1 at the 9-degree
        // edge.
        return Mathf.Lerp(0.45f, 1f, bestAngle / 9f);
    }

    void Move(bool canAct)
    {
        bool grounded = cc.isGrounded;
        coyoteTimer = grounded ? 0.12f : coyoteTimer - Time.deltaTime;

        bool wantsJump = canAct && (Input.GetKeyDown(KeyCode.Space) || Pad.JumpDown);
        jumpBuffer = wantsJump ? 0.15f : jumpBuffer - Time.deltaTime;
        if (grounded) airJumpUsed = false;
        bool chicken = combatant != null && combatant.Has(EffectType.Chicken);
        // An air jump needs the coyote window to be spent. Chicken allows unlimited air jumps, and
        // clearing jumpBuffer stops the ground jump from also firing. With defaults, an air jump
        // gives sqrt(1.25·0.8·44) ≈ 6.6 against 7.4 for a ground jump.
        if (wantsJump && !grounded && coyoteTimer <= 0f
            && (!airJumpUsed || chicken) && !Fly)
        {
            airJumpUsed = true;
            jumpBuffer = 0f;
            float jumpMult = combatant != null ? combatant.JumpMultiplier : 1f;
            verticalVelocity = Mathf.Sqrt(jumpHeight * (chicken ? 0.45f : 0.8f) * jumpMult * -2f * gravity);
            if (chicken) SoundFX.Play2D(SoundFX.Cluck, 0.5f);
            PotionWorld.I.Burst(transform.position + Vector3.up * 0.2f,
                new Color(0.9f, 0.9f, 1f), 14, 2.5f, 0.15f, 0.5f, 1f, true);
            SoundFX.Play2D(SoundFX.Whoosh, 0.35f);
        }
        if (canAct && (Input.GetKeyDown(KeyCode.R) || Pad.DashDown) && Time.time > dashReadyAt)
        {
            Vector2 stick = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical")) + Pad.Move;
            // Dashes toward the movement input, or straight ahead when there is none.
            Vector3 dir = stick.sqrMagnitude > 0.05f
                ? (transform.right * stick.x + transform.forward * stick.y).normalized
                : transform.forward;
            dashVelocity = dir * 17f;
            dashUntil = Time.time + 0.16f;
            dashReadyAt = Time.time + 1.1f;
            // Cancels any fall, so a dash in the air carries flat instead of dropping.
            if (verticalVelocity < 0f) verticalVelocity = 0f;
            SoundFX.Play2D(SoundFX.Whoosh, 0.6f);
            PotionWorld.I.Burst(transform.position + Vector3.up * 0.8f,
                new Color(0.7f, 0.85f, 1f), 18, 3f, 0.12f, 0.4f, 1f, true);
            if (cam != null) cam.fieldOfView += 8f;   // kick-punch; recovers
            Pad.Rumble(0.15f, 0.3f, 0.12f);
        }

        bool wantsCrouch = canAct && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C) || Pad.Crouch);
        // Casts a sphere from just under the current head up to the standing height plus 0.05; any
        // hit keeps the player crouched.
        if (!wantsCrouch && currentHeight < standHeight - 0.01f &&
            Physics.SphereCast(transform.position + Vector3.up * currentHeight - Vector3.up * cc.radius,
                               cc.radius * 0.95f, Vector3.up, out _, standHeight - currentHeight + 0.05f,
                               ~0, QueryTriggerInteraction.Ignore))
            wantsCrouch = true;      // can't uncrouch under a roof
        // Height changes at 6 units per second, so going from 1.8 to 1.1 takes about 0.12 s.
        currentHeight = Mathf.MoveTowards(currentHeight, wantsCrouch ? crouchHeight : standHeight, Time.deltaTime * 6f);
        cc.height = currentHeight;
        // Keeping the centre at half height keeps the feet at the transform's origin while the
        // capsule shrinks.
        cc.center = Vector3.up * (currentHeight / 2f);

        Vector2 keys = canAct ? new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical")) + Pad.Move : Vector2.zero;
        keys = Vector2.ClampMagnitude(keys, 1f);
        if (Confused) keys = -keys;                     // controls inverted

        if (canAct && Pad.SprintToggleDown) padSprint = !padSprint;
        // The toggled pad sprint clears once forward input drops below 0.3.
        if (keys.y < 0.3f) padSprint = false;           // must actually run to stay runny
        bool sprint = canAct && (Input.GetKey(KeyCode.LeftShift) || padSprint) && keys.y > 0.1f && !wantsCrouch;
        float targetSpeed = wantsCrouch ? crouchSpeed : sprint ? sprintSpeed : walkSpeed;
        float mult = combatant != null ? combatant.SpeedMultiplier : 1f;
        targetSpeed *= mult;

        Vector3 wish = (transform.right * keys.x + transform.forward * keys.y) * targetSpeed;
        if (Time.time < dashUntil) wish = dashVelocity;
        // The rate below is accel times targetSpeed: walking gives 12·4.5 = 54, which reaches full
        // speed in about 0.08 s. In the air it is scaled by 0.35, and during a dash it is 400, so
        // the dash velocity takes hold almost at once.
        float accel = Time.time < dashUntil ? 400f : grounded ? acceleration : acceleration * airControl;
        if (combatant != null && combatant.Has(EffectType.Slippery) && Time.time >= dashUntil)
            accel *= 0.1f;                                            // everything slides
        horizontalVelocity = Vector3.MoveTowards(horizontalVelocity, wish, accel * targetSpeed * Time.deltaTime);

        if (grounded && verticalVelocity < 0f) verticalVelocity = -2f; // stick to ground

        // Footsteps: faster cadence sprinting, near-silent crouching.
        float flatSpeed = new Vector2(cc.velocity.x, cc.velocity.z).magnitude;
        if (grounded && flatSpeed > 1.2f && !Fly)
        {
            // The timer counts down by distance covered, so a step sounds every 2.1 m of travel
            // whatever the speed.
            stepTimer -= Time.deltaTime * flatSpeed;
            if (stepTimer <= 0f)
            {
                stepTimer = 2.1f;
                // Floors whose collider name contains "Wood" or "Stage" get the wood step sound.
                bool wood = Physics.Raycast(transform.position + Vector3.up * 0.3f,
                    Vector3.down, out var floor, 1f, ~0, QueryTriggerInteraction.Ignore)
                    && floor.collider.name.IndexOf("Wood", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || (floor.collider != null && floor.collider.name.IndexOf("Stage",
                        System.StringComparison.OrdinalIgnoreCase) >= 0);
                SoundFX.Play2D(wood ? SoundFX.StepWood : SoundFX.Step, wantsCrouch ? 0.12f : 0.3f);
            }
        }
        else stepTimer = Mathf.Min(stepTimer, 0.6f);

        // A ground jump needs both a buffered press and coyote time; clearing both stops it
        // repeating on the next frame.
        if (jumpBuffer > 0f && coyoteTimer > 0f && !wantsCrouch)
        {
            float jumpMult = combatant != null ? combatant.JumpMultiplier : 1f;
            verticalVelocity = Mathf.Sqrt(jumpHeight * jumpMult * -2f * gravity);
            jumpBuffer = 0f;
            coyoteTimer = 0f;
        }

        verticalVelocity += gravity * GravityScale * Time.deltaTime;

        // Balloon eases vertical speed toward +2.6, overriding gravity. Fly below overrides that,
        // and Levitate, applied last, overrides both.
        if (combatant != null && combatant.Has(EffectType.Balloon))
            verticalVelocity = Mathf.MoveTowards(verticalVelocity, 2.6f, 40f * Time.deltaTime);
        if (Fly)
        {
            float flyY = canAct && (Input.GetKey(KeyCode.Space) || Pad.Jump) ? 7f
                       : canAct && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C) || Pad.Crouch) ? -7f : 0f;
            verticalVelocity = flyY;
            // Flight sets horizontal speed directly, with no acceleration.
            horizontalVelocity = wish * 1.8f;
        }
        if (combatant != null && combatant.Has(EffectType.Levitate))
            verticalVelocity = Mathf.MoveTowards(verticalVelocity, 3.2f, 40f * Time.deltaTime);

        // A stomp needs a fall faster than 3 m/s and the feet at least 1 m above the target's
        // origin. It bounces at sqrt(1.25·1.3·44) ≈ 8.5, gives back the air jump and has a 0.5 s
        // cooldown. Only the first target found is stomped.
        if (!grounded && verticalVelocity < -3f && Time.time > nextStomp && combatant != null && !Fly)
        {
            foreach (var col in Physics.OverlapSphere(transform.position + Vector3.down * 0.1f, 0.45f, ~0, QueryTriggerInteraction.Ignore))
            {
                var c = col.GetComponentInParent<Combatant>();
                if (c == null || c == combatant || c.Dead || transform.position.y < c.transform.position.y + 1f) continue;
                nextStomp = Time.time + 0.5f;
                verticalVelocity = Mathf.Sqrt(jumpHeight * 1.3f * -2f * gravity);
                airJumpUsed = false;
                SoundFX.Play2D(SoundFX.Boing, 0.7f);
                Pad.Rumble(0.3f, 0.5f, 0.15f);
                var net = GetComponent<PlayerNet>();
                if (net != null) net.Stomp(c);
                break;
            }
        }

        // Decaying blast impulse adds to controller motion.
        impulse = Vector3.MoveTowards(impulse, Vector3.zero, (grounded ? 30f : 6f) * Time.deltaTime);
        var flags = cc.Move((horizontalVelocity + impulse + Vector3.up * verticalVelocity) * Time.deltaTime);
        if ((flags & CollisionFlags.Above) != 0 && verticalVelocity > 0f)
            verticalVelocity = 0f;   // ceiling hit: fall, don't hover in the rafters
        // Hitting a wall halves the push each frame, so it doesn't keep grinding along the wall.
        if ((flags & CollisionFlags.Sides) != 0)
            impulse *= 0.5f;

        float speed = new Vector3(cc.velocity.x, 0f, cc.velocity.z).magnitude;

        float bobOffset = 0f;
        if (grounded && speed > 0.5f)
        {
            // Bob speed follows movement speed relative to walkSpeed, so sprinting bobs faster.
            bobTimer += Time.deltaTime * bobSpeed * (speed / walkSpeed);
            bobOffset = Mathf.Sin(bobTimer) * bobAmount;

        }
        else bobTimer = 0f;

        // Landing: dip on touchdown, decaying.
        if (grounded && !wasGrounded && lastFallSpeed < -9f)
        {
            landDip = Mathf.Clamp((-lastFallSpeed - 9f) * 0.03f + 0.12f, 0f, 0.4f);
            ScreenFX.Shake(Mathf.Clamp01((-lastFallSpeed - 9f) * 0.04f + 0.15f));
        }
        wasGrounded = grounded;
        lastFallSpeed = cc.velocity.y;
        landDip = Mathf.MoveTowards(landDip, 0f, Time.deltaTime * 1.2f);

        // A zero camBaseY is treated as unset and seeded from the camera's current height; after
        // that it eases toward the target height at a rate of 14 per second.
        camBaseY = Mathf.Lerp(camBaseY <= 0f ? cameraRoot.localPosition.y : camBaseY,
                              currentHeight - cameraOffsetFromTop + bobOffset - landDip,
                              Time.deltaTime * 14f);
        Vector2 shake = ScreenFX.ShakeOffset;
        cameraRoot.localPosition = new Vector3(shake.x, camBaseY + shake.y, 0f);

        if (cam != null)
        {
            baseFov = GameSettings.Fov;
            // Adds 6 for sprinting and 6 for any speed boost; the easing also brings back the dash
            // FOV kick.
            float target = baseFov + (sprint ? 6f : 0f) + (mult > 1.01f ? 6f : 0f);
            cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, target, Time.deltaTime * 6f);
        }
    }

    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        // Kinematic controller physically shoves the things it walks into.
        var rb = hit.collider.attachedRigidbody;
        // Moving down steeply means standing or landing on the body, so it isn't shoved; otherwise
        // each contact adds 3 m/s of flat velocity.
        if (rb == null || rb.isKinematic || hit.moveDirection.y < -0.3f) return;
        rb.AddForce(new Vector3(hit.moveDirection.x, 0f, hit.moveDirection.z) * 3f, ForceMode.VelocityChange);
    }
}
