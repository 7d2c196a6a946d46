/*
 * Drives one enemy's AI, rewards and visuals. On the server, FixedUpdate picks the nearest
 * eligible player every 0.4 s, then steers or hops toward it or back home, lands melee hits, and
 * for the boss adds a slam, fire bolts and spores. Hits from players are timestamped in attackers
 * through OnHitBy, and OnKilled reads that map to choose who is paid. Start builds a primitive
 * model for the kind, and Update animates it on every instance from how far the transform moved
 * and from the squash value that AttackRpc sets.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// World enemy: server-driven aggro AI. Slime hops around green. Troll hits harder with a bigger aggro
/// range. The Mushroom King is the dungeon boss - slam, shockwave, fire bolts, spore cloud.
/// Rewards go to the killer, or to everyone who fought the boss.
/// </summary>
[RequireComponent(typeof(Combatant))]
public class Monster : NetworkBehaviour
{
    /// <summary>
    /// Read by BuildModel in Start, so changing kind after Start changes stats and AI but not the
    /// model.
    /// </summary>
    public MonsterKind kind;
    /// <summary>
    /// OnKilled picks entries with Random.Range(0, loot.Length), so the array must be non-empty
    /// whenever a player is rewarded.
    /// </summary>
    public Ingredient[] loot = { Ingredient.GlowShroom };
    /// <summary>
    /// Used only for the slime's body and core materials.
    /// </summary>
    public Color tint = new Color(0.4f, 0.9f, 0.4f);

    Combatant me;
    Rigidbody rb;
    /// <summary>
    /// Spawn position from Awake. It anchors the return walk, the leash check, the fall reset and
    /// the animation phase offset.
    /// </summary>
    Vector3 home;
    Combatant target;
    /// <summary>
    /// Maps each player combatant to the Time.time of its latest hit. It is only written on the
    /// server.
    /// </summary>
    readonly Dictionary<Combatant, float> attackers = new();
    /// <summary>
    /// These start at zero, so each ability can fire at its first chance.
    /// </summary>
    float nextThink, nextAttack, nextHop, nextSlam, nextBolt, nextSpores;
    Transform model, eyeL, eyeR, armL, armR, club;
    Vector3 lastPos;
    /// <summary>
    /// squash is set to 1 by AttackRpc and decays to 0 in Update over 0.4 s; walk is a smoothed
    /// 0..1 gait amount.
    /// </summary>
    float squash, walk;

    /// <summary>
    /// Also sets the leash: a player counts only while within Aggro*2.2 of home, which is 57.2 for
    /// the boss and 35.2 otherwise.
    /// </summary>
    float Aggro => kind == MonsterKind.MushroomKing ? 26f : 16f;
    float Speed => kind == MonsterKind.Slime ? 3.4f : kind == MonsterKind.Troll ? 2.7f : 2.2f;
    /// <summary>
    /// Chasing stops at 0.8*Reach, inside hitting range; for example, a troll halts at 1.92 and can
    /// hit within 2.4.
    /// </summary>
    float Reach => kind == MonsterKind.Slime ? 1.3f : kind == MonsterKind.Troll ? 2.4f : 4f;
    public bool IsBoss => kind == MonsterKind.MushroomKing;

    void Awake()
    {
        me = GetComponent<Combatant>();
        rb = GetComponent<Rigidbody>();
        home = transform.position;
        lastPos = transform.position;
    }

    void Start() => BuildModel();

    public override void OnNetworkSpawn()
    {
        // A repeated hit from the same player overwrites its time, and null or non-player sources
        // are ignored.
        if (IsServer) me.OnHitBy += src => { if (src != null && src.isPlayer) attackers[src] = Time.time; };
    }

    void FixedUpdate()
    {
        if (!IsServer || !IsSpawned || me.Dead || rb == null) return;
        // If it falls more than 12 below home, it is teleported 1.5 above home with zero velocity
        // and the rest of the step is skipped.
        if (transform.position.y < home.y - 12f) { rb.linearVelocity = Vector3.zero; rb.position = home + Vector3.up * 1.5f; transform.position = rb.position; return; }
        if (Time.time > nextThink)
        {
            // The target is cleared and re-picked on each scan, so a dead or hidden player is
            // dropped within 0.4 s.
            nextThink = Time.time + 0.4f;
            target = null;
            // Starting best at Aggro keeps only players closer than Aggro, and the closest of
            // those wins.
            float best = Aggro;
            foreach (var c in Combatant.All)
            {
                if (!c.isPlayer || c.Dead || !c.IsSpawned || c.HiddenFromOthers) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < best && Vector3.Distance(c.transform.position, home) < Aggro * 2.2f) { best = d; target = c; }
            }
        }
        // Zeroing y ignores height difference, so distance and steering are horizontal only.
        var dir = (target != null ? target.transform.position : home) - transform.position; dir.y = 0;
        float dist = dir.magnitude;
        // Below 0.1 the direction is left at zero instead of dividing by a near-zero length.
        var dirN = dist > 0.1f ? dir / dist : Vector3.zero;
        // It chases until 0.8*Reach, or walks home until within 1.5.
        bool wantMove = target != null ? dist > Reach * 0.8f : dist > 1.5f;
        float speed = Speed * me.SpeedMultiplier;

        var vel = rb.linearVelocity;
        // The slime moves in jumps. When grounded and its 0.6–0.9 s timer has passed, velocity is
        // set to 1.6× speed horizontally plus 4.5 upward (5.44 horizontal at speed 3.4), and
        // physics carries it between hops.
        if (kind == MonsterKind.Slime)
        {
            // Hops: burst on its own timer.
            if (wantMove && Time.time > nextHop && Grounded())
            { nextHop = Time.time + Random.Range(0.6f, 0.9f); rb.linearVelocity = dirN * speed * 1.6f + Vector3.up * 4.5f; }
        }
        else
        {
            var targetVel = wantMove ? dirN * speed : Vector3.zero;
            // Horizontal velocity eases 20% per physics step toward the goal, and y is kept so
            // gravity still acts.
            rb.linearVelocity = new Vector3(Mathf.Lerp(vel.x, targetVel.x, 0.2f), vel.y, Mathf.Lerp(vel.z, targetVel.z, 0.2f));
        }
        // Skipped for a zero direction, because LookRotation needs a non-zero vector.
        if (dirN.sqrMagnitude > 0.01f) rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(dirN), 0.15f));
        // At home with no target, each step has a 5% chance to heal 5% of max health.
        if (target == null && dist < 3f && me.Health < me.maxHealth && Random.value < 0.05f) me.Heal(me.maxHealth * 0.05f);

        if (target == null) return;

        // Melee.
        if (dist < Reach && Time.time > nextAttack)
        {
            // Cooldowns are 1 s slime, 2.4 s troll and 1.6 s boss; damage is 7, 16 and 22
            // respectively.
            nextAttack = Time.time + (kind == MonsterKind.Slime ? 1.0f : kind == MonsterKind.Troll ? 2.4f : 1.6f);
            float dmg = kind == MonsterKind.Slime ? 7f : kind == MonsterKind.Troll ? 16f : 22f;
            target.Damage(dmg, me);
            // Slimes don't knock back; others push along the chase direction and upward.
            if (kind != MonsterKind.Slime) target.Knockback(dirN * 9f + Vector3.up * 7f, true);
            AttackRpc();
        }

        // Boss extras.
        if (IsBoss)
        {
            // Every 6 s while the target is within 10, every living spawned player within a flat
            // 10-unit radius is hit, not just the target.
            if (Time.time > nextSlam && dist < 10f)
            {
                nextSlam = Time.time + 6f; // shockwave: effect and hit at once
                me.PlayFx(PotionType.MegaWobble, transform.position + Vector3.up * 0.5f);
                foreach (var c in Combatant.All.ToArray())
                {
                    if (!c.isPlayer || c.Dead || !c.IsSpawned) continue;
                    var d = c.transform.position - transform.position; d.y = 0;
                    // A player exactly at the centre gets a zero normalized direction, so the push
                    // is straight up (0, 9, 0).
                    if (d.magnitude <= 10f) { c.Damage(18f, me); c.Knockback(d.normalized * 12f + Vector3.up * 9f, true); }
                }
                AttackRpc();
            }
            // Fires every 3.5 s at any distance, from 5.5 above the pivot toward a point 1 unit
            // above the target.
            if (Time.time > nextBolt)
            {
                nextBolt = Time.time + 3.5f;
                var o = transform.position + Vector3.up * 5.5f;
                var d = (target.transform.position + Vector3.up - o).normalized;
                // The server copy is launched with true and the client copies with false through
                // BoltRpc; NotServer keeps the host from launching a second one.
                SpellBolt.Launch(Spell.Fireball, me, o, d, true);
                BoltRpc(o, d);
            }
            // Every 11 s while the target is within 8, each living player within 8 is poisoned for
            // 5.
            if (Time.time > nextSpores && dist < 8f)
            {
                nextSpores = Time.time + 11f;
                me.PlayFx(PotionType.Smoke, transform.position + Vector3.up * 2);
                foreach (var c in Combatant.All)
                    if (c.isPlayer && !c.Dead && Vector3.Distance(c.transform.position, transform.position) < 8f)
                        c.AddEffect(EffectType.Poison, 5f);
            }
        }
    }

    /// <summary>
    /// The ray starts 0.3 above the pivot and reaches 0.6 down, so ground up to 0.3 below the pivot
    /// counts; all layers are tested and triggers are skipped.
    /// </summary>
    bool Grounded() => Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, 0.6f, -1, QueryTriggerInteraction.Ignore);

    [Rpc(SendTo.ClientsAndHost)]
    void AttackRpc() { squash = 1f; SoundFX.Play(kind == MonsterKind.Slime ? SoundFX.Plop : SoundFX.Bonk, transform.position, 0.8f); }

    [Rpc(SendTo.NotServer)]
    void BoltRpc(Vector3 origin, Vector3 dir) { SpellBolt.Launch(Spell.Fireball, me, origin, dir, false); }

    public void OnKilled(Combatant killer)
    {
        // Reward: boss rewards everyone who dealt recent damage, else the killer.
        var contributors = new List<Combatant>();
        // The boss pays everyone who hit it in the last 90 s, while other kinds pay only a player
        // killer.
        if (IsBoss)
        {
            foreach (var kv in attackers)
                if (kv.Key != null && Time.time - kv.Value < 90f) contributors.Add(kv.Key);
        }
        else if (killer != null && killer.isPlayer) contributors.Add(killer);
        // Cleared so a later life starts with no contributors.
        attackers.Clear();

        foreach (var p in contributors)
        {
            var net = p.GetComponent<PlayerNet>();
            // Contributors without a PlayerNet get neither the reward nor loot.
            if (net == null) continue;
            p.Reward(IsBoss ? "boss_kill" : "ko_monster");
            int drops = IsBoss ? 3 : 1;
            for (int i = 0; i < drops; i++)
            {
                // Each drop rolls its own ingredient. It gives 100 instead of the usual qty at 30%
                // for the boss (else 3), 5% for a troll and 3% for a slime (else 2), and the boss
                // gives 3 drops.
                var ing = loot[Random.Range(0, loot.Length)];
                float chance = IsBoss ? 0.3f : (kind == MonsterKind.Troll ? 0.05f : 0.03f);
                int qty = IsBoss ? 3 : 2;
                net.RewardRpc("loot:" + (int)ing, Random.value < chance ? 100 : qty);
            }
        }
        if (IsBoss) AnnounceRpc();
    }

    [Rpc(SendTo.ClientsAndHost)]
    void AnnounceRpc()
    {
        PlayerHUD.Banner("The Mushroom King is defeated!", "Everyone who fought gets loot - he returns in 4 minutes", new Color(1f, 0.8f, 0.3f));
        SoundFX.Play2D(SoundFX.Win, 0.8f);
    }

    // ---------- Model ----------

    void BuildModel()
    {
        // Materials come from PotionWorld.I, so that instance must exist by Start.
        var pw = PotionWorld.I;
        model = new GameObject("Model").transform;
        model.SetParent(transform, false);
        var eye = pw.Mat(Color.white);
        var dark = pw.Mat(new Color(0.05f, 0.05f, 0.08f));

        if (kind == MonsterKind.Slime)
        {
            var body = pw.Mat(tint, 0.4f);
            LowPoly.Part("Body", LowPoly.Gem, body, model, new Vector3(0, 0.42f, 0), new Vector3(1f, 0.85f, 1f));
            LowPoly.Part("Core", LowPoly.Gem, pw.Mat(Color.Lerp(tint, Color.white, 0.5f), 1.2f), model, new Vector3(0, 0.4f, 0), Vector3.one * 0.35f);
            // Update moves GetChild(0) of each eye, so the pupil must be the first child added.
            eyeL = LowPoly.Part("Eye", LowPoly.Gem, eye, model, new Vector3(-0.18f, 0.6f, 0.38f), Vector3.one * 0.2f).transform;
            eyeR = LowPoly.Part("Eye", LowPoly.Gem, eye, model, new Vector3(0.18f, 0.6f, 0.38f), Vector3.one * 0.16f).transform;
            LowPoly.Part("Pupil", LowPoly.Gem, dark, eyeL, new Vector3(0, 0, 0.4f), Vector3.one * 0.45f);
            LowPoly.Part("Pupil", LowPoly.Gem, dark, eyeR, new Vector3(0, 0, 0.4f), Vector3.one * 0.45f);
            LowPoly.Part("Mouth", LowPoly.Gem, dark, model, new Vector3(0, 0.38f, 0.45f), new Vector3(0.25f, 0.06f, 0.05f));
        }
        else if (kind == MonsterKind.Troll)
        {
            var skin = pw.Mat(new Color(0.45f, 0.58f, 0.35f));
            var cloth = pw.Mat(new Color(0.45f, 0.3f, 0.2f));
            LowPoly.Part("Legs", LowPoly.Cyl8, cloth, model, new Vector3(0, 0, 0), new Vector3(0.55f, 0.8f, 0.45f));
            LowPoly.Part("Belly", LowPoly.Gem, skin, model, new Vector3(0, 1.35f, 0), new Vector3(1.5f, 1.4f, 1.2f));
            LowPoly.Part("Head", LowPoly.Gem, skin, model, new Vector3(0, 2.2f, 0.25f), new Vector3(0.75f, 0.65f, 0.7f));
            LowPoly.Part("Nose", LowPoly.Gem, pw.Mat(new Color(0.55f, 0.65f, 0.4f)), model, new Vector3(0, 2.15f, 0.62f), new Vector3(0.3f, 0.25f, 0.3f));
            eyeL = LowPoly.Part("Eye", LowPoly.Gem, eye, model, new Vector3(-0.16f, 2.32f, 0.55f), Vector3.one * 0.14f).transform;
            eyeR = LowPoly.Part("Eye", LowPoly.Gem, eye, model, new Vector3(0.16f, 2.32f, 0.55f), Vector3.one * 0.14f).transform;
            LowPoly.Part("Pupil", LowPoly.Gem, dark, eyeL, new Vector3(0, 0, 0.4f), Vector3.one * 0.5f);
            LowPoly.Part("Pupil", LowPoly.Gem, dark, eyeR, new Vector3(0, 0, 0.4f), Vector3.one * 0.5f);
            // s takes -1 then 1 to mirror the part left and right.
            for (int s = -1; s <= 1; s += 2)
                LowPoly.Part("Tusk", LowPoly.Cone7, eye, model, new Vector3(0.18f * s, 1.95f, 0.55f), new Vector3(0.05f, 0.16f, 0.05f), Quaternion.Euler(-20, 0, 0));
            for (int s = -1; s <= 1; s += 2)
            {
                // The arm pivot sits at the shoulder with its meshes hanging below, so Update's
                // rotations swing it from there.
                var arm = new GameObject("Arm").transform; arm.SetParent(model, false);
                arm.localPosition = new Vector3(0.75f * s, 1.8f, 0);
                LowPoly.Part("ArmMesh", LowPoly.Gem, skin, arm, new Vector3(0, -0.5f, 0), new Vector3(0.38f, 1.1f, 0.38f));
                LowPoly.Part("Fist", LowPoly.Gem, skin, arm, new Vector3(0, -1.05f, 0), Vector3.one * 0.4f);
                if (s < 0) armL = arm; else armR = arm;
            }
            // Parented to the right arm, so it follows that arm's swing and full-strength punch.
            club = LowPoly.Part("Club", LowPoly.Cone7, pw.Mat(new Color(0.4f, 0.28f, 0.18f)), armR, new Vector3(0, -1.05f, 0.3f), new Vector3(0.22f, 1.4f, 0.22f), Quaternion.Euler(80, 0, 0)).transform;
        }
        else // Mushroom King
        {
            var stem = pw.Mat(new Color(0.95f, 0.9f, 0.78f));
            var capMat = pw.Mat(new Color(0.85f, 0.2f, 0.3f), 0.3f);
            LowPoly.Part("Stem", LowPoly.Cyl8, stem, model, Vector3.zero, new Vector3(1.4f, 3.4f, 1.3f));
            // The lathe profile runs from radius 3.2 at the base to a point at height 2.4 with 10
            // segments, and it is cached under "KingCap".
            var cap = LowPoly.Cached("KingCap", () => LowPoly.Lathe(
                new[] { new Vector2(0f, 0f), new Vector2(3.2f, 0f), new Vector2(3f, 0.8f), new Vector2(1.8f, 2.0f), new Vector2(0f, 2.4f) }, 10));
            LowPoly.Part("Cap", cap, capMat, model, new Vector3(0, 3.3f, 0), Vector3.one);
            for (int i = 0; i < 8; i++)
            {
                // Steps of 0.8 rad place the 8 dots over 0 to 5.6 rad, alternating between two
                // heights.
                float a = i * 0.8f;
                LowPoly.Part("Dot", LowPoly.Gem, pw.Mat(Color.white), model, new Vector3(Mathf.Cos(a) * 2.1f, 4.4f + (i % 2) * 0.4f, Mathf.Sin(a) * 2.1f), Vector3.one * 0.6f);
            }
            // Gold crown.
            var gold = pw.Mat(new Color(1f, 0.8f, 0.25f), 1.2f);
            LowPoly.Part("Crown", LowPoly.Cyl8, gold, model, new Vector3(0, 5.6f, 0), new Vector3(0.9f, 0.4f, 0.9f));
            for (int i = 0; i < 5; i++)
            {
                // Five spikes spaced 72° apart.
                float a = i * Mathf.PI * 2 / 5;
                LowPoly.Part("Spike", LowPoly.Cone7, gold, model, new Vector3(Mathf.Cos(a) * 0.75f, 6f, Mathf.Sin(a) * 0.75f), new Vector3(0.2f, 0.5f, 0.2f));
            }
            eyeL = LowPoly.Part("Eye", LowPoly.Gem, eye, model, new Vector3(-0.45f, 2.6f, 1.25f), Vector3.one * 0.6f).transform;
            eyeR = LowPoly.Part("Eye", LowPoly.Gem, eye, model, new Vector3(0.45f, 2.6f, 1.25f), Vector3.one * 0.5f).transform;
            LowPoly.Part("Pupil", LowPoly.Gem, dark, eyeL, new Vector3(0, 0, 0.4f), Vector3.one * 0.45f);
            LowPoly.Part("Pupil", LowPoly.Gem, dark, eyeR, new Vector3(0, 0, 0.4f), Vector3.one * 0.45f);
            LowPoly.Part("Brow", LowPoly.Cube, dark, model, new Vector3(-0.45f, 3.0f, 1.3f), new Vector3(0.6f, 0.12f, 0.1f), Quaternion.Euler(0, 0, -20));
            LowPoly.Part("Brow", LowPoly.Cube, dark, model, new Vector3(0.45f, 3.0f, 1.3f), new Vector3(0.6f, 0.12f, 0.1f), Quaternion.Euler(0, 0, 20));
            LowPoly.Part("Mouth", LowPoly.Gem, pw.Mat(new Color(0.35f, 0.08f, 0.12f)), model, new Vector3(0, 1.9f, 1.3f), new Vector3(0.8f, 0.3f, 0.2f));
            for (int s = -1; s <= 1; s += 2)
            {
                var arm = new GameObject("Arm").transform; arm.SetParent(model, false);
                arm.localPosition = new Vector3(1.4f * s, 2.0f, 0);
                LowPoly.Part("ArmMesh", LowPoly.Gem, stem, arm, new Vector3(0.3f * s, -0.4f, 0), new Vector3(0.6f, 1.2f, 0.6f));
                if (s < 0) armL = arm; else armR = arm;
            }
        }
        // Colliders are stripped from the visual parts, so only the root's own colliders take part
        // in physics.
        foreach (var c in model.GetComponentsInChildren<Collider>()) Destroy(c);
    }

    void Update()
    {
        if (model == null) return;
        // The floor keeps the velocity division finite on a zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        // Velocity comes from the transform alone, so this runs the same on server and clients.
        var vel = (transform.position - lastPos) / dt;
        lastPos = transform.position;
        // walk reaches 1 at 3 units/s of horizontal speed and is smoothed at rate 6/s.
        walk = Mathf.Lerp(walk, Mathf.Clamp01(new Vector2(vel.x, vel.z).magnitude / 3f), dt * 6f);
        squash = Mathf.MoveTowards(squash, 0f, dt * 2.5f);
        // Offsetting by home.x keeps monsters with different spawn x out of step.
        float phase = Time.time + home.x;

        if (kind == MonsterKind.Slime)
        {
            // A rising speed of 4.5 gives 0.36, clamped to 0.3, so the slime is drawn taller and
            // narrower.
            float stretch = Mathf.Clamp(vel.y * 0.08f, -0.25f, 0.3f);
            float bounce = Mathf.Sin(phase * 5f) * 0.04f + Mathf.Sin(squash * 20f) * squash * 0.2f;
            model.localScale = new Vector3(1f - stretch * 0.5f + bounce, 1f + stretch - bounce, 1f - stretch * 0.5f + bounce);
        }
        else
        {
            float stride = phase * (kind == MonsterKind.Troll ? 6f : 3f);
            model.localPosition = new Vector3(0, Mathf.Abs(Mathf.Sin(stride)) * 0.1f * walk, 0);
            model.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(stride) * 5f * walk);
            float swing = Mathf.Sin(stride) * 30f * walk;
            // As squash falls from 1 to 0, the punch traces 0 → -120° at squash 0.5 → 0; the left
            // arm gets half of it.
            float punch = squash > 0 ? -Mathf.Sin(squash * Mathf.PI) * 120f : 0;
            if (armL != null) armL.localRotation = Quaternion.Euler(swing + punch * 0.5f, 0, 0);
            if (armR != null) armR.localRotation = Quaternion.Euler(-swing + punch, 0, 0);
            // The boss's whole model pulses up to about 8% in scale during the punch.
            if (IsBoss) model.localScale = Vector3.one * (1f + Mathf.Sin(squash * 12f) * squash * 0.08f);
        }
        if (eyeL != null)
        {
            // Both pupils share one wandering offset of up to 0.15; every branch assigns eyeR
            // whenever eyeL is set.
            var gaze = new Vector3(Mathf.Sin(phase * 1.3f), Mathf.Cos(phase * 0.9f), 0) * 0.15f;
            eyeL.GetChild(0).localPosition = new Vector3(gaze.x, gaze.y, 0.4f);
            eyeR.GetChild(0).localPosition = new Vector3(gaze.x, gaze.y, 0.4f);
        }
    }
}
