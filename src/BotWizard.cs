/*
 * Server-only AI for the bot wizards. Activate and Deactivate write replicated variables, and
 * every peer reacts through the change handlers that rebuild the model and toggle its visibility
 * and colliders. On the server, FixedUpdate runs the behaviour each physics step: it releases the
 * body after a teleport, waits out tumbles, picks a target every half second, chooses a goal point
 * by game mode, keeps that point inside the arena, then steers, jumps, yeets and throws. Throws
 * are launched for real on the server and copied to the other peers as visuals. The static AllBots
 * list lets the roster helpers find free and active bots.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

// Server-controlled AI opponent. Bots are pre-spawned NetworkObjects parked until the server
// activates one to fill a slot. They share the Combatant logic with players, so potions hit them
// and they score kills. Each is a CrazyWizard whose look is derived from its skin index.
[RequireComponent(typeof(Combatant), typeof(Rigidbody))]
public class BotWizard : NetworkBehaviour
{
    Combatant me;
    Rigidbody rb;
    Transform model;
    CrazyWizard wizard;
    /// <summary>
    /// Written only by the server. Its change handler runs ApplyActive on each peer, which shows or
    /// hides the model and its colliders.
    /// </summary>
    readonly NetworkVariable<bool> active = new NetworkVariable<bool>();
    readonly NetworkVariable<int> skin = new NetworkVariable<int>();
    readonly NetworkVariable<FixedString32Bytes> botName = new NetworkVariable<FixedString32Bytes>();
    /// <summary>
    /// -1 means no team, and Think then skips the teammate filter.
    /// </summary>
    readonly NetworkVariable<int> team = new NetworkVariable<int>(-1);
    /// <summary>
    /// The skin the current model was built for, so Rebuild can skip a change that keeps the same
    /// skin.
    /// </summary>
    int builtSkin = -1;
    /// <summary>
    /// Captured in Awake; Deactivate sends the bot back here.
    /// </summary>
    Vector3 parkPos;

    /// <summary>
    /// An unspawned bot counts as inactive whatever its variable holds.
    /// </summary>
    public bool Active => IsSpawned && active.Value;
    public int Team => team.Value;

    static readonly string[] Names = { "Grumbold", "Wobblina", "Sir Fizzle", "Old Barnaby", "Hexley", "Mildred", "Bubbles McGee", "Zapzorg", "Granny Sparks", "Mortimer" };
    /// <summary>
    /// Filled in Awake and emptied in OnDestroy, so it can hold unspawned bots; the helpers below
    /// check IsSpawned.
    /// </summary>
    public static readonly List<BotWizard> AllBots = new List<BotWizard>();
    static readonly PotionType[] FunnyPotions =
        { PotionType.Chicken, PotionType.Balloon, PotionType.BigHead, PotionType.Sneeze, PotionType.Banana, PotionType.Pie, PotionType.Disco };
    static readonly string[] Brag = { "TOO EASY!", "GET WOBBLED!", "WHO'S NEXT?", "I AM THE GREATEST!", "BOW BEFORE ME!" };
    static readonly string[] Panic = { "AAAAH!", "NOT THE FACE!", "MERCY!", "I'M TOO OLD FOR THIS!", "HELP!" };
    static readonly string[] Rage = { "WAAAAGH!", "COME HERE!", "SMASH!", "GRAAAH!" };

    void Awake()
    {
        me = GetComponent<Combatant>();
        rb = GetComponent<Rigidbody>();
        parkPos = transform.position;
        AllBots.Add(this);
    }

    public override void OnDestroy()
    {
        AllBots.Remove(this);
        base.OnDestroy();
    }

    public override void OnNetworkSpawn()
    {
        active.OnValueChanged += (_, __) => ApplyActive();
        skin.OnValueChanged += (_, __) => Rebuild();
        botName.OnValueChanged += (_, n) => me.displayName = n.ToString();
        // Handlers only report later changes, so the current name, model and active state are
        // applied directly here.
        me.displayName = botName.Value.Length > 0 ? botName.Value.ToString() : "Bot";
        Rebuild();
        ApplyActive();
    }

    void Rebuild()
    {
        // Skip the rebuild if a model already exists for this skin.
        if (builtSkin == skin.Value && model != null) return;
        builtSkin = skin.Value;
        if (model != null) Destroy(model.gameObject);
        model = new GameObject("BotModel").transform;
        model.SetParent(transform, false);
        int s = skin.Value;
        // Every part comes from the one skin index. For example, s = 4 gives robe (28+2)%12 = 6,
        // hat (20+3)%12 = 11, hatStyle 4, beard 0, wand 4, and build seed 504.
        var look = new WizardLook { skin = s % Cosmetics.Skins.Length, robe = (s * 7 + 2) % 12, hat = (s * 5 + 3) % 12, hatStyle = s % 5,
                                    beard = (s + 1) % 5, wand = s % 5 };
        wizard = CrazyWizard.Build(model, look, 500 + s);
        // The new model starts enabled, so it must be hidden again if the bot is parked.
        ApplyActive();
    }

    void ApplyActive()
    {
        bool on = active.Value;
        if (model != null) model.gameObject.SetActive(on);
        foreach (var c in GetComponents<Collider>()) c.enabled = on;   // parked bots stay out of the way
        // Only the server parks the body. FixedUpdate makes it dynamic again after the next Place.
        if (IsServer && rb != null && !on) rb.isKinematic = true;
        if (on) me.displayName = botName.Value.ToString();
    }

    // ---------- roster management (server) ----------

    public static BotWizard FreeBot()
    {
        // Returns the first spawned, parked bot in list order, or null when all are in use.
        foreach (var b in AllBots) if (b.IsSpawned && !b.active.Value) return b;
        return null;
    }

    public static int ActiveCount()
    {
        int n = 0;
        foreach (var b in AllBots) if (b.Active) n++;
        return n;
    }

    public void Activate(int index, Vector3 pos, Quaternion rot)
    {
        if (!IsServer) return;
        // The name cycles with index, so index 12 gives "Sir Fizzle (Bot)".
        botName.Value = Names[index % Names.Length] + " (Bot)";
        // Gives a skin in 1..Length-1, which needs at least two skins. For example, with six
        // skins, index 2 gives 1 + 6 % 5 = 2.
        skin.Value = 1 + (index * 3) % (Cosmetics.Skins.Length - 1);     // never the default skin
        // Index 0 gives 0.35, index 5 gives 0.75, and index 9 and above clamp to 1.
        skill = Mathf.Clamp01(0.35f + index * 0.08f);
        // The personality cycles Normal, Coward, Showoff, Clumsy, Berserker by index.
        personality = (Personality)(index % 5);
        // Set before Place so that Place records placedAt and the body is freed 0.1 s later.
        active.Value = true;
        me.ResetForRound();
        me.ResetScore();
        Place(pos, rot);
    }

    public void Deactivate()
    {
        if (!IsServer) return;
        // Cleared before Place, so placedAt is not stamped and the parked body stays kinematic.
        active.Value = false;
        team.Value = -1;
        Place(parkPos, Quaternion.identity);
    }

    public void SetTeam(int t) { if (IsServer) team.Value = t; }

    // Server-side teleport. The body stays kinematic briefly so physics doesn't fight the move.
    public void Place(Vector3 pos, Quaternion rot)
    {
        if (!IsServer) return;
        // Body, transform, network teleport and physics sync are all set together, so no system
        // holds the old pose or interpolates toward the new one.
        rb.isKinematic = true;
        transform.SetPositionAndRotation(pos, rot);
        rb.position = pos; rb.rotation = rot;
        var nt = GetComponent<NetworkTransform>();
        if (nt != null) nt.Teleport(pos, rot, Vector3.one);
        Physics.SyncTransforms();
        // A teleported bot should not keep waiting out an old tumble.
        tumbleUntil = 0f;
        if (active.Value) placedAt = Time.time;   // FixedUpdate unfreezes shortly after
    }

    /// <summary>
    /// Starts in the past so the first release check in FixedUpdate passes.
    /// </summary>
    float placedAt = -9f;

    // Same spawn spot math as a human.
    public void RespawnSpot(out Vector3 pos, out Quaternion rot)
    {
        if (PartyManager.I != null) { PartyManager.I.SpawnPointFor(me, out pos, out rot); return; }
        // Without a PartyManager, the bot spawns at a random point in a 12 by 12 square centred on
        // the origin.
        pos = new Vector3(Random.Range(-6f, 6f), 0.5f, Random.Range(-6f, 6f)); rot = Quaternion.identity;
    }

    // ---------- hit reaction ----------

    public void Tumble(Vector3 velocity)
    {
        if (!IsServer || !active.Value) return;
        rb.freezeRotation = false;
        // The spin axis is horizontal and perpendicular to the hit. It gets 8 units of spin plus
        // up to 5 random, and VelocityChange ignores mass.
        rb.AddTorque(Vector3.Cross(Vector3.up, velocity).normalized * 8f + Random.insideUnitSphere * 5f, ForceMode.VelocityChange);
        // FixedUpdate skips steering until then, and afterwards until the bot is grounded or 3
        // more seconds pass.
        tumbleUntil = Time.time + 2.2f;
        DizzyRpc();
    }

    [Rpc(SendTo.Everyone)] void DizzyRpc()
    {
        if (wizard != null) wizard.Dizzy(2.5f);
        SoundFX.Play(SoundFX.Yelp, transform.position, 0.7f);
    }

    [Rpc(SendTo.Everyone)] void AnimRpc(int anim) { if (wizard != null) wizard.Play((WizardAnim)anim); }

    /// <summary>
    /// The server already launched the real potion in ThrowAtPoint. The other peers get a copy that
    /// passes false where the server passes true.
    /// </summary>
    [Rpc(SendTo.NotServer)]
    void ThrowVisualRpc(int type, Vector3 pos, Vector3 v)
    {
        ThrownPotion.Launch((PotionType)type, me, pos, v, false, 1f);
    }

    // ---------- the brain ----------

    void FixedUpdate()
    {
        if (!IsServer || !IsSpawned || !active.Value) return;
        var st = PartyManager.State;
        if (st == PartyState.Lobby) { if (!rb.isKinematic) rb.isKinematic = true; return; }   // lobby: hold still
        // Once 0.1 s have passed since Place, the body turns dynamic again with upright rotation
        // and zeroed velocity.
        if (rb.isKinematic && Time.time > placedAt + 0.1f)
        {
            rb.isKinematic = false; rb.freezeRotation = true;
            rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        }
        if (rb.isKinematic) return;
        // Runs before the Dead and tumble checks, so velocity estimates keep updating while the
        // bot is down.
        TrackVelocities();
        if (me.Dead) return;
        if (tumbleUntil > 0f)
        {
            if (Time.time < tumbleUntil) return;
            if (Grounded() || Time.time > tumbleUntil + 3f) { tumbleUntil = 0f; rb.freezeRotation = true; rb.angularVelocity = Vector3.zero;
                                                              rb.MoveRotation(Quaternion.Euler(0, transform.eulerAngles.y, 0)); }
            else return;
        }
        if (st == PartyState.Lobby) { Steer(Vector3.zero, 0f); return; }
        Quirks();
        // Net vertical acceleration is 3 − 2·vy, so the bot settles rising at 1.5 m/s.
        if (me.Has(EffectType.Balloon))
            rb.AddForce(Vector3.up * (-Physics.gravity.y + 3f - rb.linearVelocity.y * 2f), ForceMode.Acceleration);
        var p = PartyManager.I;
        // Without a PartyManager, the arena is the origin with radius 14.
        Vector3 ctr = Vector3.zero; float radius = 14f;
        if (p != null) p.Arena(out ctr, out radius);
        if (Time.time > nextThink) { nextThink = Time.time + 0.5f; Think(ctr, radius); }

        Vector3 pos = transform.position, goal = pos;
        // Skill 0.35 gives 5.62 and skill 1 gives 6.4.
        float speed = 5.2f + skill * 1.2f;

        bool soccer = st == PartyState.Soccer && p != null && SoccerBall.I != null;
        bool holder = st == PartyState.HotPotion && p != null && p.BombHolder == me;
        bool hunter = st == PartyState.HotPotion && p != null && p.BombHolder != null && p.BombHolder != me;
        if (soccer)
        {
            Vector3 ball = SoccerBall.I.transform.position;
            // `infront` points from the ball toward GoalFor(Team). The bot first gets 1.8 units
            // behind the ball, and once within 1.2 of that spot it runs through the ball toward a
            // point 3 units past it.
            Vector3 infront = (p.GoalFor(Team) - ball); infront.y = 0; infront.Normalize();
            Vector3 behind = ball - infront * 1.8f;
            Vector3 toBehind = behind - pos; toBehind.y = 0;
            goal = toBehind.magnitude > 1.2f ? behind : ball + infront * 3f;
            speed += 1.2f;
        }
        else if (st == PartyState.King && p != null)
        {
            Vector3 hill = p.HillCenter;
            // Head for the hill until within 1.6 units, then wobble within 1.2 units of the
            // current spot.
            goal = (pos - hill).magnitude > 1.6f ? hill : pos + new Vector3(Mathf.Sin(Time.time * 1.3f + skill * 9f), 0, Mathf.Cos(Time.time * 1.1f)) * 1.2f;
        }
        else if (hunter)
        {
            Vector3 away = pos - p.BombHolder.transform.position; away.y = 0;
            // Avoid the bomb holder: move 4 units away plus 3 units sideways.
            goal = pos + away.normalized * 4f + Vector3.Cross(Vector3.up, away.normalized) * strafeDir * 3f;
        }
        else if (target != null)
        {
            Vector3 to = target.transform.position - pos; to.y = 0;
            float dist = to.magnitude;
            // The preferred range is 0.5 for the bomb holder, 1.2 for a Berserker and 7.5
            // otherwise; a hurt Coward widens it to 16.
            float want = holder ? 0.5f : personality == Personality.Berserker ? 1.2f : 7.5f;
            if (personality == Personality.Coward && me.Health < 45) want = 16f;
            Vector3 strafe = Vector3.Cross(Vector3.up, to.normalized) * strafeDir;
            // A ±2 band around `want`. With want 7.5, a distance of 10 charges the target, 4 backs
            // off 3 units while strafing, and 5.5–9.5 circles.
            goal = dist > want + 2f ? target.transform.position : dist < want - 2f ? pos - to.normalized * 3f + strafe * 2f : pos + strafe * 3f;
            if (holder) speed += 1.5f;   // rush in to pass the potion on
        }
        else goal = ctr + new Vector3(Mathf.Sin(Time.time * 0.4f + skill * 5f), 0, Mathf.Cos(Time.time * 0.3f)) * radius * 0.4f;

        // With no target, the branch above wanders on a loop at 0.4 of the radius. Either way,
        // goals past radius − 2.5 are pulled in; with radius 14, anything beyond 11.5 moves to 11.
        Vector3 fromC = goal - ctr; fromC.y = 0;
        if (fromC.magnitude > radius - 2.5f) goal = ctr + fromC.normalized * (radius - 3f);   // never head for the deathline

        Vector3 posFromC = pos - ctr; posFromC.y = 0;
        // Overrides every goal above.
        if (posFromC.magnitude > radius - 1.5f) goal = ctr;   // we're AT the deathline (got flung) — run for middle stage

        Vector3 toG = goal - pos; toG.y = 0;
        // The 0.3-unit dead zone stops jitter once the goal is reached.
        Steer(toG.magnitude > 0.3f ? toG.normalized : Vector3.zero, speed);

        // Face the target except in soccer, otherwise the move direction, turning 8·dt of the way
        // each step.
        Vector3 face = target != null && !soccer ? target.transform.position - pos : toG; face.y = 0;
        if (face.sqrMagnitude > 0.01f)
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, Quaternion.LookRotation(face), Time.fixedDeltaTime * 8f));

        // Jumps come at random 2.5–6 s gaps by setting vertical speed to 7.5.
        if (Time.time > nextJump && Grounded())
        {
            nextJump = Time.time + Random.Range(2.5f, 6f);
            rb.linearVelocity = new Vector3(rb.linearVelocity.x, 7.5f, rb.linearVelocity.z);
        }
        // Flips strafing side every 1–2.5 s for all strafe terms above.
        if (Time.time > strafeFlip) { strafeFlip = Time.time + Random.Range(1f, 2.5f); strafeDir = -strafeDir; }

        // Close range: yeet the target. Berserkers do it often, the others only sometimes.
        if (!soccer && target != null && Time.time > nextYeet && Vector3.Distance(pos, target.transform.position) < 2.3f)
        {
            // The cooldown starts on every in-range check, even when the 35% roll then fails.
            nextYeet = Time.time + (personality == Personality.Berserker ? 1.5f : 4f);
            if (personality == Personality.Berserker || Random.value < 0.35f) { AnimRpc((int)WizardAnim.Throw); me.Yeet(); }
        }

        // Movement and yeets above still run while the bot can't act; only throws stop.
        if (me.CantAct) return;

        if (!soccer && target != null && Time.time > nextThrow)
        {
            float dist = Vector3.Distance(pos, target.transform.position);
            // Throws at 3.5–22 units; the bomb holder throws at any distance under 22.
            if (dist < 22f && (dist > 3.5f || holder))
            {
                // At skill 0.35 the base is 2.6 − 1.4·0.35 = 2.11 s, scaled by 0.8–1.3 and by 0.6
                // for the holder.
                nextThrow = Time.time + Mathf.Lerp(2.6f, 1.2f, skill) * Random.Range(0.8f, 1.3f) * (holder ? 0.6f : 1f);
                ThrowAt(target, PickPotion(st, holder));
            }
        }
        else if (soccer && Time.time > nextThrow)
        {
            // Gust just behind the ball to blow it toward the goal.
            Vector3 ball = SoccerBall.I.transform.position;
            if (Vector3.Distance(pos, ball) < 9f)
            {
                nextThrow = Time.time + Random.Range(2f, 4f);
                // Aims 1.2 units past the ball on the side away from GoalFor(Team), at ball
                // height.
                Vector3 gustAt = ball + (ball - p.GoalFor(Team)).normalized * 1.2f;
                gustAt.y = ball.y;
                ThrowAtPoint(gustAt, PotionType.Gust, 0.6f);
            }
        }
    }

    /// <summary>
    /// Keeps vertical velocity. Horizontal velocity moves toward the wanted speed by at most 30 per
    /// second on the ground, 8 in the air, one tenth of that when slippery; at a 0.02 s step that
    /// is 0.6 per step grounded.
    /// </summary>
    void Steer(Vector3 dir, float speed)
    {
        Vector3 v = rb.linearVelocity;
        Vector3 want = dir * speed * me.SpeedMultiplier;
        float accel = Grounded() ? 30f : 8f;
        if (me.Has(EffectType.Slippery)) accel *= 0.1f;
        Vector3 h = Vector3.MoveTowards(new Vector3(v.x, 0, v.z), want, accel * Time.fixedDeltaTime);
        rb.linearVelocity = new Vector3(h.x, v.y, h.z);
    }

    /// <summary>
    /// Starts 0.3 above the pivot and reaches 0.45 down, so the ground must be within 0.15 below
    /// the pivot. All layers are hit and triggers are ignored.
    /// </summary>
    bool Grounded() => Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, 0.45f,
                                       ~0, QueryTriggerInteraction.Ignore);

    /// <summary>
    /// Lowest score wins: distance, minus 3 for players, plus 0–4 of jitter. The bomb holder ranks
    /// by plain distance and hunts anyone holding the bomb at −20. Leaves the target null if no one
    /// qualifies.
    /// </summary>
    void Think(Vector3 center, float radius)    // pick the best enemy inside the arena
    {
        var p = PartyManager.I;
        bool hot = PartyManager.State == PartyState.HotPotion && p != null;
        Combatant best = null; float bestScore = float.MaxValue;
        foreach (var c in Combatant.All)
        {
            if (c == me || c.Dead || !c.IsSpawned || !c.IsFighter) continue;
            if (Team >= 0 && p != null && p.TeamOf(c) == Team) continue;       // teammate
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d > 40f) continue;
            Vector3 rel = c.transform.position - center; rel.y = 0;
            if (rel.magnitude > radius + 4f) continue;   // don't chase targets off the deck
            float score = d + (c.isPlayer ? -3f : 0f) + Random.Range(0f, 4f);
            if (hot && p.BombHolder == me) score = d;
            if (hot && p.BombHolder == c) score -= 20f;                // hunt the holder
            if (score < bestScore) { bestScore = score; best = c; }
        }
        target = best;
    }

    void Quirks()   // each mind has its own habits
    {
        // Brags on a kill gain and resyncs downward when the kill count drops, such as after
        // ResetScore.
        if (me.Kills > lastKills)
        {
            lastKills = me.Kills;
            if (personality == Personality.Showoff || Random.value < 0.35f)
            { AnimRpc((int)(Random.value < 0.6f ? WizardAnim.Dance : WizardAnim.Laugh)); me.Say(Brag[Random.Range(0, Brag.Length)]); }
        }
        else if (me.Kills < lastKills) lastKills = me.Kills;
        // One roll every 5–9 s. If a case guard fails the turn is spent, and Normal has no case.
        if (Time.time < nextQuirk) return;
        nextQuirk = Time.time + Random.Range(5f, 9f);
        switch (personality)
        {
            case Personality.Coward when me.Health < 45 && Time.time > nextScream:
                nextScream = Time.time + 4f; me.Say(Panic[Random.Range(0, Panic.Length)]); break;
            case Personality.Berserker when target != null && Random.value < 0.4f:
                me.Say(Rage[Random.Range(0, Rage.Length)]); break;
            case Personality.Clumsy when Random.value < 0.3f:       // drinks something wrong
                AnimRpc((int)WizardAnim.Drink);
                PotionLibrary.Drink(Random.value < 0.5f ? FunnyPotions[Random.Range(0, FunnyPotions.Length)] : PotionLibrary.RandomPotion(), me);
                me.Say(Random.value < 0.5f ? "OOPS!" : "WRONG BOTTLE!"); break;
            case Personality.Showoff when target != null && Random.value < 0.3f: AnimRpc((int)WizardAnim.Taunt); me.Say(Lines.Taunt()); break;
        }
    }

    PotionType PickPotion(PartyState state, bool holder)
    {
        // Modes won by pushing use only Gust (85%) or Vortex.
        if (state == PartyState.KnockOff || state == PartyState.Shrinking || state == PartyState.HotPotion)
            return Random.value < 0.85f ? PotionType.Gust : PotionType.Vortex;   // win matches, don't fling pies
        // The rolls are taken in turn: 6% MegaWobble, then about 15% a funny potion.
        if (Random.value < 0.06f) return PotionType.MegaWobble;
        if (Random.value < 0.16f) return FunnyPotions[Random.Range(0, FunnyPotions.Length)];
        // The counter game: strip a slowed opponent's tempo, blow a burning one out.
        if (target != null && target.Has(EffectType.Slow) && Random.value < 0.6f) return PotionType.Lightning;
        if (target != null && target.Has(EffectType.Burn) && Random.value < 0.4f) return PotionType.Gust;
        // Fire is listed twice, so it is picked 2 times in 7.
        return BrawlPotions[Random.Range(0, BrawlPotions.Length)];
    }

    static readonly PotionType[] BrawlPotions =
        { PotionType.Fire, PotionType.Fire, PotionType.Frost, PotionType.Lightning, PotionType.Gust, PotionType.Poison, PotionType.Confusion };

    void ThrowAt(Combatant t, PotionType type)
    {
        Vector3 aim = t.transform.position + Vector3.up * 1f;
        // An untracked target leads with zero velocity.
        vel.TryGetValue(t, out Vector3 tv);
        // Flight time is distance / 15 clamped to 0.35–1.1 s, so 9 units gives 0.6 s.
        float flight = Mathf.Clamp(Vector3.Distance(transform.position, aim) / 15f, 0.35f, 1.1f);
        // Leads by 30–90% of predicted travel and scatters up to 2.2 units at skill 0 and 0.7 at
        // skill 1.
        Vector3 lead = aim + tv * flight * Mathf.Lerp(0.3f, 0.9f, skill)
                           + Random.insideUnitSphere * Mathf.Lerp(2.2f, 0.7f, skill);   // bad shots at low skill
        ThrowAtPoint(lead, type, flight);
    }

    void ThrowAtPoint(Vector3 aim, PotionType type, float flight = 0.6f)   // `flight` = seconds in the air
    {
        Vector3 from = transform.position + Vector3.up * 1.7f + transform.forward * 0.5f;   // from the casting hand
        // Solves from + v·t + ½·g·t² = aim for v; at t = 0.6 and g = −9.81 it adds about 2.94
        // upward.
        Vector3 v = (aim - from) / flight - 0.5f * Physics.gravity * flight;
        ThrownPotion.Launch(type, me, from, v, true, 1f);
        ThrowVisualRpc((int)type, from, v);
        AnimRpc((int)WizardAnim.Throw);
    }

    void TrackVelocities()
    {
        foreach (var c in Combatant.All)
        {
            if (!c.IsFighter) continue;
            Vector3 pos = c.transform.position;
            if (lastPos.TryGetValue(c, out Vector3 prev))
                vel[c] = Vector3.Lerp(vel.TryGetValue(c, out Vector3 old) ? old : Vector3.zero,
                                      (pos - prev) / Time.fixedDeltaTime, 0.2f);
            lastPos[c] = pos;
        }
    }

    Combatant target;
    /// <summary>
    /// Timer fields hold Time.time deadlines and start at 0, so each acts on the first eligible
    /// step.
    /// </summary>
    float nextThink, nextThrow, nextJump, strafeFlip, tumbleUntil, skill;
    float nextYeet, nextQuirk, nextScream;
    /// <summary>
    /// Always ±1; it sets which side the strafe terms point.
    /// </summary>
    float strafeDir = 1f;
    /// <summary>
    /// The kill count last seen by Quirks.
    /// </summary>
    int lastKills;
    Personality personality;
    /// <summary>
    /// This bot's own position and velocity history for every fighter, used for lead aiming.
    /// </summary>
    readonly Dictionary<Combatant, Vector3> lastPos = new Dictionary<Combatant, Vector3>();
    readonly Dictionary<Combatant, Vector3> vel = new Dictionary<Combatant, Vector3>();
    enum Personality { Normal, Coward, Showoff, Clumsy, Berserker }
}
