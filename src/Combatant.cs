/*
 * Server-authoritative fighter state for a networked Unity game, shared by players and bots.
 * Health, the dead flag and scores are network variables written by the server, while potion
 * effects are a per-peer dictionary of expiry times that the server fills and mirrors through
 * RPCs. Server-side entry points such as Damage, Knockback, Yeet and Stomp check IsServer, change
 * state, then send visuals to everyone and movement to the owning client, because players move
 * themselves. When health hits zero, Die credits a recent attacker, updates feed and scores, may
 * start the match-win coroutine, and schedules RespawnLater. Update runs on every peer for scale,
 * visibility and auras, but only the server applies falls, sneezes and half-second damage ticks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Collections;

/// <summary>
/// Everything that can fight, take damage and carry potion effects.
/// One script, shared by players and bots – the match logic never needs
/// to know *who* it is hitting.
/// Server is authoritative: damage, knockback and ragdolls are all executed
/// on the server and replicated to the owner's client (where needed) via RPCs.
/// </summary>
public class Combatant : NetworkBehaviour
{
    public string displayName = "Player";
    public float maxHealth = 100f;
    public float respawnSeconds = 3f;
    /// <summary>
    /// Chooses the movement path throughout: players are moved by their owning client through owner
    /// RPCs, while other combatants are moved on the server by Rigidbody or NetworkTransform.
    /// </summary>
    public bool isPlayer;
    /// <summary>
    /// Makes Damage return early, but knockback, effects and stomps still apply.
    /// </summary>
    [System.NonSerialized] public bool godMode;

    /// <summary>
    /// The starting value of 100 is replaced by maxHealth when the server spawns the object.
    /// </summary>
    readonly NetworkVariable<float> health = new(100f);
    readonly NetworkVariable<bool>  dead   = new(false);
    readonly NetworkVariable<int>   kills  = new(0);
    readonly NetworkVariable<int>   deaths = new(0);
    /// <summary>
    /// Unlike the other network variables, the owner writes this one, so SetPlayerName only takes
    /// effect on the owning client.
    /// </summary>
    readonly NetworkVariable<FixedString32Bytes> playerName = new(default,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    /// <summary>
    /// Before spawn these getters fall back to full health, alive and zero scores, so they never
    /// read an unspawned network variable.
    /// </summary>
    public float Health => IsSpawned ? health.Value : maxHealth;
    public bool Dead    => IsSpawned && dead.Value;
    public int Kills    => IsSpawned ? kills.Value : 0;
    public int Deaths   => IsSpawned ? deaths.Value : 0;
    /// <summary>
    /// Bots, unspawned players and players with an empty name show displayName instead.
    /// </summary>
    public string Name => (isPlayer && IsSpawned && playerName.Value.Length > 0)
        ? playerName.Value.ToString() : displayName;
    /// <summary>
    /// Bots count only while their BotWizard is Active, so targeting, scoring and the kill feed
    /// skip idle bots and plain dummies.
    /// </summary>
    public bool IsFighter => isPlayer || (bot != null && bot.Active);

    /// <summary>
    /// Maps each effect to the Time.time at which it ends; expired entries are not removed, Has
    /// just compares them with the clock. Each peer keeps its own copy, filled from the same
    /// durations.
    /// </summary>
    public readonly Dictionary<EffectType, float> effects = new();
    /// <summary>
    /// Holds one particle emitter per visible effect; a stopped aura is set to null rather than
    /// removed.
    /// </summary>
    readonly Dictionary<EffectType, ParticleSystem> auras = new();

    /// <summary>
    /// Every enabled instance on this peer; targeting, hat throws and match resets all search this
    /// list.
    /// </summary>
    public static readonly List<Combatant> All = new();
    /// <summary>
    /// Static so that only one WinMatch coroutine can run at a time across all combatants.
    /// </summary>
    static bool matchEnding;
    public static int KillsToWin = 5;
    public static float KnockbackScale = 1f;
    /// <summary>
    /// Raised on every peer from the health change callback, not only on the server.
    /// </summary>
    public System.Action<float> OnDamaged;       // amount of damage
    public System.Action<Combatant> OnHitBy;     // who struck the latest blow
    /// <summary>
    /// Captured in Awake and used as the respawn pose for combatants that are not players and not
    /// active bots.
    /// </summary>
    Vector3 homePos;
    Quaternion homeRot;
    float tickTimer;
    /// <summary>
    /// Set by Yeet and Damage; Die uses it to credit a blow landed in the last 10 seconds.
    /// </summary>
    Combatant lastAttacker;
    float lastAttackTime;
    /// <summary>
    /// Caches the invisibility state last applied to the renderers, so Update only walks the
    /// renderers again when it changes.
    /// </summary>
    bool hiddenNow;
    [System.NonSerialized] public BotWizard bot;

    public static Combatant Local;

    /// <summary>
    /// Membership follows enable state, so a disabled combatant drops out of every search.
    /// </summary>
    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }

    void Awake()
    {
        bot = GetComponent<BotWizard>();
        homePos = transform.position;
        homeRot = transform.rotation;
    }

    public override void OnNetworkSpawn()
    {
        // Only the server writes health; clients receive maxHealth through replication.
        if (IsServer) health.Value = maxHealth;
        // Fires OnDamaged only for a drop of more than 0.01, so heals and resets stay silent;
        // going from 100 to 92 invokes it with 8.
        health.OnValueChanged += (oldV, newV) =>
        {
            if (newV < oldV - 0.01f) OnDamaged?.Invoke(oldV - newV);
        };
        dead.OnValueChanged += (_, isDead) => OnDeadChanged(isDead);
        if (IsLocalPlayer) Local = this;
        NameTag3D.Create(this);
        // Applies the current dead state once at spawn, so a late joiner hides a combatant who is
        // already dead. It also plays the matching burst, and the knock-out sound if the combatant
        // is dead.
        OnDeadChanged(dead.Value);
    }

    public override void OnNetworkDespawn()
    {
        if (Local == this) Local = null;
    }

    public void SetPlayerName(string n)
    {
        // Only the owner may write the name; it is cut to 24 characters, then to the 29 UTF-8 bytes
        // a FixedString32Bytes holds, never inside a character, before conversion.
        if (n.Length > 24) n = n.Substring(0, 24);
        // Also drops a trailing high surrogate, so a pair cut by either trim is not left half. A
        // 24-character name of two-byte letters is 48 bytes and is trimmed to 14 characters, which
        // is 28 bytes.
        while (System.Text.Encoding.UTF8.GetByteCount(n) > 29 || (n.Length > 0 && char.IsHighSurrogate(n[n.Length - 1])))
            n = n.Substring(0, n.Length - 1);
        // On a non-owner the call is silently ignored.
        if (IsOwner) playerName.Value = new FixedString32Bytes(n);
    }

    // -------- effects --------

    public float SpeedMultiplier =>
        (Has(EffectType.Speed) ? 1.45f : 1f) * (Has(EffectType.Slow) ? 0.5f : 1f)
        * (Has(EffectType.Giant) ? 0.85f : 1f) * (Has(EffectType.Tiny) ? 1.3f : 1f)
        * (Has(EffectType.Dancing) ? 0.05f : 1f)
        * (Has(EffectType.Flat) ? 0.5f : 1f);
    /// <summary>
    /// Each active effect multiplies in. Leap with Giant gives 1.9 × 1.2 = 2.28, and Dancing's 0
    /// cancels jumping whatever else is active. Speed works the same way: Speed with Tiny gives
    /// 1.45 × 1.3 = 1.885.
    /// </summary>
    public float JumpMultiplier =>
        (Has(EffectType.Leap) ? 1.9f : 1f) * (Has(EffectType.Tiny) ? 0.8f : 1f)
        * (Has(EffectType.Giant) ? 1.2f : 1f) * (Has(EffectType.Dancing) ? 0f : 1f)
        * (Has(EffectType.Flat) ? 0.35f : 1f);
    /// <summary>
    /// Yeet refuses to act while this is true.
    /// </summary>
    public bool CantAct => Has(EffectType.Chicken) || Has(EffectType.Dancing);
    /// <summary>
    /// Giant is checked first, although applying either size effect already removes the other one.
    /// </summary>
    public float SizeTarget => Has(EffectType.Giant) ? 1.6f : (Has(EffectType.Tiny) ? 0.5f : 1f);

    public bool Has(EffectType e) => effects.TryGetValue(e, out float t) && t > Time.time;
    public float Remaining(EffectType e) => effects.TryGetValue(e, out float t) ? Mathf.Max(0f, t - Time.time) : 0f;

    /// <summary>
    /// Runs directly on the server and, through EffectRpc, on every client, so each peer's
    /// dictionary holds its own expiry time.
    /// </summary>
    void ApplyEffectLocal(EffectType e, float seconds)
    {
        // The self-announcement appears only when the effect is newly gained, and only on the
        // owning player's machine.
        if (isPlayer && IsOwner && !Has(e)) AnnounceSelf(e);
        float until = Time.time + seconds;
        // Keeps the later expiry, so a shorter reapplication never cuts a longer effect: with 8 s
        // left, a 3 s dose leaves 8 s.
        if (!effects.TryGetValue(e, out float old) || old < until) effects[e] = until;
        // Opposite pairs cancel, and the newest effect of the pair wins.
        if (e == EffectType.Speed) effects.Remove(EffectType.Slow);
        if (e == EffectType.Slow) effects.Remove(EffectType.Speed);
        if (e == EffectType.Giant) effects.Remove(EffectType.Tiny);
        if (e == EffectType.Tiny) effects.Remove(EffectType.Giant);
    }

    /// <summary>
    /// Skips the server because AddEffect has already applied the effect there. The duration is
    /// sent instead of an end time because each peer measures it against its own clock.
    /// </summary>
    [Rpc(SendTo.NotServer)]
    void EffectRpc(int effect, float seconds) => ApplyEffectLocal((EffectType)effect, seconds);

    static readonly string[] StompLines = { "OOF!", "I'M A PANCAKE!", "MY HAT!", "GET OFF MY HEAD!", "*squish*", "RUDE!" };

    /// <summary>
    /// Only the listed effects show a banner; every other effect applies silently.
    /// </summary>
    static void AnnounceSelf(EffectType e)
    {
        switch (e)
        {
            case EffectType.Chicken: PlayerHUD.Announce("YOU ARE A CHICKEN!", new Color(1f, 0.95f, 0.8f)); break;
            case EffectType.Balloon: PlayerHUD.Announce("YOU ARE A BALLOON!", new Color(1f, 0.5f, 0.65f)); break;
            case EffectType.BigHead: PlayerHUD.Announce("BIG HEAD!", new Color(1f, 0.8f, 0.55f)); break;
            case EffectType.Sneezy: PlayerHUD.Announce("ACHOO!?", new Color(0.95f, 0.9f, 0.55f)); break;
            case EffectType.Slippery: PlayerHUD.Announce("SLIPPERY FEET!", new Color(1f, 0.9f, 0.2f)); break;
            case EffectType.Creamed: PlayerHUD.Announce("PIE IN THE FACE!", new Color(1f, 0.97f, 0.88f)); break;
            case EffectType.Dancing: PlayerHUD.Announce("YOU CAN'T STOP DANCING!", new Color(0.95f, 0.4f, 1f)); break;
            case EffectType.Flat: PlayerHUD.Announce("PANCAKED!", new Color(0.95f, 0.75f, 0.45f)); break;
        }
    }

    public void Say(string text)
    {
        // Only a living, spawned combatant on the server speaks. Text is cut to 60 characters
        // before it is packed into the fixed string.
        if (IsServer && IsSpawned && !Dead)
            SayRpc(new FixedString64Bytes(text.Length > 60 ? text.Substring(0, 60) : text));
    }
    [Rpc(SendTo.Everyone)]
    void SayRpc(FixedString64Bytes text) => Speech.Say(transform, text.ToString());

    /// <summary>
    /// The receiver is sent as a network object id and resolved on each peer by scanning All;
    /// ulong.MaxValue means the hat flies to no one.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    void HatRpc(ulong receiverObject)
    {
        Combatant to = null;
        if (receiverObject != ulong.MaxValue)
            foreach (var c in All)
                if (c.IsSpawned && c.NetworkObjectId == receiverObject) { to = c; break; }
        HatFX.Fly(this, to);
    }

    [Rpc(SendTo.Everyone)]
    void FailCamRpc(Vector3 from) => FailCam.Show(this, from);

    /// <summary>
    /// Called by Knockback on the server, and only for large ragdoll hits.
    /// </summary>
    void OnWobbled(Vector3 velocity)
    {
        PartyManager.I?.Stat(this, "wobble", 1f);
        if (Random.value < 0.6f) Say(Lines.FlyLine());
        // A 45% chance, gated by an 8-second cooldown per combatant; the hat goes to the nearest
        // living fighter within 14 units.
        if (Random.value < 0.45f && Time.time > hatCooldown)
        {
            hatCooldown = Time.time + 8f;
            Combatant nearest = null;
            float bd = 14f;
            foreach (var c in All)
            {
                if (c == this || c.Dead || !c.IsSpawned || !c.IsFighter) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < bd) { bd = d; nearest = c; }
            }
            HatRpc(nearest != null ? nearest.NetworkObjectId : ulong.MaxValue);
        }
        // The fail cam needs a scaled speed above 14, and its 7-second gap is kept in a static
        // field, so it is shared by all combatants.
        if (velocity.magnitude > 14f && Time.time - lastFailCam > 7f && IsFighter)
        {
            lastFailCam = Time.time;
            FailCamRpc(transform.position);
            PartyManager.I?.TrackFlight(this, transform.position);
        }
    }

    static float lastFailCam = -99f;

    // -------- yeet --------
    float lastYeet;
    /// <summary>Strike whoever is in front.</summary>
    public void Yeet()
    {
        // Server only, with a 1.1-second cooldown; dead combatants, chickens and dancers cannot
        // strike.
        if (!IsServer || Dead || Time.time - lastYeet < 1.1f || CantAct) return;
        lastYeet = Time.time;
        // Flattened to the ground plane so that looking up or down does not change who is in
        // front.
        Vector3 fwd = transform.forward; fwd.y = 0; fwd.Normalize();
        Combatant hit = null;
        float best = 2.8f;
        foreach (var c in All)
        {
            if (c == this || c.Dead || !c.IsSpawned || !c.IsFighter) continue;
            Vector3 to = c.transform.position - transform.position; to.y = 0;
            float d = to.magnitude;
            // Hits the nearest fighter within 2.8 units horizontally whose direction has a dot
            // product above 0.25 with the facing, which is within about 75 degrees of straight
            // ahead.
            if (d < best && Vector3.Dot(to.normalized, fwd) > 0.25f)
            { best = d; hit = c; }
        }
        // The ball is kicked on its own test, even when no fighter is hit.
        if (SoccerBall.I != null && Vector3.Distance(SoccerBall.I.transform.position, transform.position + fwd) < 2.8f)
            SoccerBall.I.Kick(fwd * 18f + Vector3.up * 6f);
        if (hit == null) return;
        // Recorded before knockback because a yeet deals no damage, so a fall within the next 10
        // seconds is still credited to this striker.
        hit.lastAttacker = this;
        hit.lastAttackTime = Time.time;
        // At KnockbackScale 1 this base (14 forward, 9 up, magnitude about 16.6) becomes about
        // 21.6 after the 1.3 factor, well past the ragdoll threshold of 5.
        hit.Knockback(fwd * 14f + Vector3.up * 9f, ragdoll: true);
        Say(Random.value < 0.5f ? "YEET!" : "BEGONE!");
        PartyManager.I?.Stat(this, "yeet", 1f);
    }

    /// <summary>
    /// Sent to everyone, the server included, so every peer's dictionary empties.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    void ClearEffectsRpc()
    {
        effects.Clear();
    }
    [Rpc(SendTo.Everyone)]
    void RemoveEffectRpc(int effect) => effects.Remove((EffectType)effect);

    /// <summary>Wipes a single effect off this combatant.</summary>
    public void RemoveEffect(EffectType e)
    {
        // The server checks its own dictionary, and the RPC then removes the effect on all peers,
        // itself included.
        if (IsServer && effects.ContainsKey(e)) RemoveEffectRpc((int)e);
    }

    /// <summary>Server-side: show a potion splash at the given position.</summary>
    public void PlayFx(PotionType type, Vector3 pos)
    {
        if (IsServer) FxRpc((int)type, pos);
    }

    float hatCooldown;
    /// <summary>
    /// Set by Damage for a fall out of the world, read by FunnyFeed, and cleared in Die.
    /// </summary>
    public bool fellToDeath;

    float nextSneeze;
    float lastStomped;

    [Rpc(SendTo.Everyone)]
    void FxRpc(int type, Vector3 pos) => PotionWorld.I.SplashFX(pos, (PotionType)type);

    /// <summary>
    /// Ignored for the dead. The server applies the effect first and then mirrors it to clients.
    /// </summary>
    public void AddEffect(EffectType e, float seconds)
    {
        if (!IsServer || Dead) return;
        ApplyEffectLocal(e, seconds);
        EffectRpc((int)e, seconds);
    }

    /// <summary>Server-side: flattens this combatant for a short while.</summary>
    public void Stomp(Combatant by)
    {
        // Self-stomps and stomps from nowhere are ignored, and a 0.8-second guard stops a single
        // landing from counting repeatedly.
        if (!IsServer || Dead || by == null || by == this || Time.time - lastStomped < 0.8f) return;
        lastStomped = Time.time;
        AddEffect(EffectType.Flat, 3f);
        // Passing the stomper as source credits them if the 8 damage finishes the victim.
        Damage(8f, by);
        if (Random.value < 0.65f) Say(StompLines[Random.Range(0, StompLines.Length)]);
        StompFxRpc();
        if (by.IsFighter) PartyManager.I?.Stat(by, "stomp", 1f);
    }
    [Rpc(SendTo.Everyone)]
    void StompFxRpc()
    {
        SoundFX.PlayPitched(SoundFX.Boing, transform.position + Vector3.up * 1.5f, 0.9f, Random.Range(0.75f, 1f));
        FloatingText.Spawn(transform.position + Vector3.up * 2.4f, "SPLAT!", new Color(1f, 0.8f, 0.4f));
        PotionWorld.I.Burst(transform.position + Vector3.up * 1.6f, new Color(1f, 0.9f, 0.6f), 16, 3f, 0.15f, 0.5f, 1f, true);
    }

    // -------- damage & healing (server) --------

    public void Damage(float amount, Combatant source)
    {
        if (!IsServer || Dead || amount <= 0) return;
        if (godMode) return;
        // The unscaled amount is kept so the 9000 fall threshold is tested before the multipliers.
        float raw = amount;
        // Multipliers stack: Shield with Giant gives 0.5 × 0.7 = 0.35, so a 20-point hit deals 7.
        if (Has(EffectType.Shield)) amount *= 0.5f;
        if (Has(EffectType.Giant)) amount *= 0.7f;
        if (Has(EffectType.Tiny)) amount *= 1.2f;
        if (source != null && source != this) { lastAttacker = source; lastAttackTime = Time.time; OnHitBy?.Invoke(source); }
        // Any normal hit pops a balloon, and its damage still applies afterwards.
        if (Has(EffectType.Balloon) && raw < 9000f)
        {
            RemoveEffect(EffectType.Balloon);
            Say("POP!");
            FxRpc((int)PotionType.Balloon, transform.position + Vector3.up * 1.2f);
        }
        // Only a sourceless hit of 9000 or more, such as the one Update sends below y = -30,
        // counts as a fall.
        if (raw >= 9000f && source == null) fellToDeath = true; // fell out of the world
        health.Value = Mathf.Max(0f, health.Value - amount);
        // The popup rounds up: 8 × 0.35 = 2.8 shows as -3.
        TextRpc(transform.position + Vector3.up * 2.1f, "-" + Mathf.CeilToInt(amount),
            new Color(1f, 0.4f, 0.3f));
        // Health is clamped at zero above, so exactly zero triggers death.
        if (health.Value <= 0f) Die(source);
    }

    /// <summary>Callouts above the head.</summary>
    public void ComboText(string name)
    {
        if (IsServer) TextRpc(transform.position + Vector3.up * 2.8f, name + "!", new Color(0.55f, 0.95f, 1f));
    }

    public void Heal(float amount)
    {
        if (!IsServer || Dead || amount <= 0) return;
        float before = health.Value;
        health.Value = Mathf.Min(maxHealth, before + amount);
        // The popup needs a real gain of at least 1: Regen's 2.5 at 99 shows +1, but at 99.5 the
        // gain is only 0.5 and shows nothing.
        if (health.Value - before >= 1f)
            TextRpc(transform.position + Vector3.up * 2.1f, "+" + Mathf.RoundToInt(health.Value - before),
                new Color(0.4f, 1f, 0.5f));
    }

    public void Knockback(Vector3 velocity, bool ragdoll = false)
    {
        if (!IsServer || Dead) return;
        // All knockback is scaled by 1.3 and the global KnockbackScale before size effects: Giant
        // halves it and Tiny multiplies it by 1.5.
        velocity *= 1.3f * KnockbackScale;
        if (Has(EffectType.Giant)) velocity *= 0.5f;  // heavier
        if (Has(EffectType.Tiny)) velocity *= 1.5f;
        // Only ragdoll requests whose scaled speed is above 5 count as big hits that wobble,
        // ragdoll and tumble.
        bool bigHit = ragdoll && velocity.magnitude > 5f;
        if (bigHit) OnWobbled(velocity);
        if (bigHit)
        {
            RagdollRpc(velocity);
            var dummy = GetComponent<TrainingDummy>();
            // The training dummy only tumbles for non-players, because players move themselves.
            if (!isPlayer) dummy?.Tumble(velocity);   // player owns their own translation
            if (bot != null) bot.Tumble(velocity);
            // After a big hit, players get no impulse RPC; their ragdoll launch carries the
            // motion.
            if (isPlayer) return;                        // the owner ragdolls themselves
        }

        // Smaller hits on players reach the owning client as a controller impulse.
        if (isPlayer)
            KnockbackRpc(velocity);
        else
        {
            // non-player combatants have their own transform on the server
            var rb = GetComponent<Rigidbody>();
            if (bot != null) velocity *= 0.75f; // bots shake off lighter shoves
            // VelocityChange ignores mass, so every body gets the same speed change; kinematic
            // bodies are not pushed.
            if (rb != null && !rb.isKinematic) rb.AddForce(velocity, ForceMode.VelocityChange);
        }
    }

    /// <summary>
    /// Runs on every peer, so all of them see the ragdoll launch where a PlayerRagdoll exists.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    void RagdollRpc(Vector3 velocity)
    {
        var r = GetComponent<PlayerRagdoll>();
        if (r != null) r.Launch(velocity);
    }

    [Rpc(SendTo.Owner)]
    void KnockbackRpc(Vector3 velocity)
    {
        var c = GetComponent<FirstPersonController>();
        if (c != null) c.AddImpulse(velocity);
    }

    public void HitConfirmed()
    {
        // Only players get the owner's hit marker and the "hit" reward.
        if (IsServer && isPlayer) { HitRpc(); Reward("hit", 1); }
    }

    /// <summary>Reward server-side events (hits, KOs…) on whoever caused them.</summary>
    public void Reward(string evt, int n = 1)
    {
        // Rewards go through PlayerNet on the owning client; bots and unspawned players get
        // nothing.
        if (!IsServer || !isPlayer || !IsSpawned) return;
        var pn = GetComponent<PlayerNet>();
        if (pn != null) pn.RewardRpc(new FixedString32Bytes(evt), n);
    }

    [Rpc(SendTo.Owner)]
    void HitRpc() => PlayerHUD.HitMarker();

    // -------- death & respawn --------

    string FunnyFeed(Combatant killer)
    {
        // The checks run in order: self-kill, no killer (split by fall), fall with a killer,
        // chicken victim, then a random verb.
        string who = Name;
        bool wasChicken = Has(EffectType.Chicken);
        if (killer == this) return who + " played themselves!";
        if (killer == null)
            return fellToDeath ? "Gravity: 1  -  " + who + ": 0" : who + " slipped on nothing";
        string killerName = killer.Name + (killer.Has(EffectType.Chicken) ? " (a chicken!)" : "");
        if (fellToDeath) return killerName + " yeeted " + who + " into the void";
        if (wasChicken) return killerName + " defeated " + who + ", who was a chicken";
        return killerName + " " + Verbs[Random.Range(0, Verbs.Length)] + " " + who;
    }

    static readonly string[] Verbs = { "wobbled", "yeeted", "bonked", "flattened", "potioned", "launched", "pancaked", "sent packing" };

    [Rpc(SendTo.Everyone)]
    void SelfOwnRpc(FixedString64Bytes who)
    {
        PlayerHUD.Announce(who.ToString().ToUpperInvariant() + " PLAYED THEMSELVES!", new Color(1f, 0.6f, 0.9f));
        SoundFX.Play2D(SoundFX.DunDun, 0.55f);
    }

    /// <summary>
    /// Receives ulong.MaxValue when there is no other killer, as Die sends for self-kills and
    /// unattributed deaths.
    /// </summary>
    [Rpc(SendTo.Owner)]
    void KilledByRpc(ulong killerObject) => Spectator.KilledBy(killerObject);

    [Rpc(SendTo.Owner)]
    void StreakResetRpc() => GetComponent<PlayerNet>()?.ResetStreak();

    [Rpc(SendTo.Everyone)]
    void TextRpc(Vector3 pos, FixedString32Bytes text, Color color)
    {
        FloatingText.Spawn(pos, text.ToString(), color);
    }

    [Rpc(SendTo.Everyone)]
    void FeedRpc(FixedString128Bytes text)
    {
        PlayerHUD.Feed(text.ToString());
    }

    void Die(Combatant killer)
    {
        // Setting the flag first makes Damage, Heal, AddEffect and Knockback ignore this combatant
        // for the rest of the death.
        dead.Value = true;
        effects.Clear();
        ClearEffectsRpc();

        // The last one to land a blow within 10 seconds gets the glory/blame,
        // even if something else (pits, ticks) finished the job.
        if (killer == null || killer == this)
            if (lastAttacker != null && Time.time - lastAttackTime < 10f) killer = lastAttacker;
        // Cleared so this credit cannot carry over into the next life.
        lastAttacker = null;

        // Duels and Knock-Off bouts don't add to the match score.
        bool koBout = PartyManager.I != null && PartyManager.I.InKnockOff(this);
        // A knock-off bout counts as a duel for scoring, but only real duels are reported to
        // DuelManager.
        bool duel = (DuelManager.I != null && DuelManager.I.InDuel(this)) || koBout;
        if (koBout) PartyManager.I.OnKnockedOut(this);

        if (PartyManager.I != null)
            PartyManager.I.OnFighterDied(this, killer);

        // A score needs a fighter killed by a different fighter outside any duel or bout.
        bool scored = !duel && IsFighter && killer != null && killer != this && killer.IsFighter;
        if (IsFighter || (killer != null && killer.IsFighter))
            FeedRpc(new FixedString128Bytes(FunnyFeed(killer)));
        if (IsFighter && killer == this)
        {
            SelfOwnRpc(new FixedString64Bytes(Name));
            PartyManager.I?.Stat(this, "self", 1f);
        }
        if (killer != null && killer != this && killer.IsFighter)
            PartyManager.I?.Stat(killer, "ko", 1f);
        fellToDeath = false;
        // Deaths are counted for fighters outside duels, including self-kills and falls.
        if (IsFighter && !duel) deaths.Value++;
        if (isPlayer) { StreakResetRpc(); KilledByRpc(killer != null && killer != this ? killer.NetworkObjectId : ulong.MaxValue); }
        if (duel && !koBout) DuelManager.I.OnDeath(this);
        if (scored) killer.Reward("ko", 1);
        if (!isPlayer) GetComponent<Monster>()?.OnKilled(killer);
        if (scored)
        {
            killer.kills.Value++;
            // The win coroutine runs on the killer, and matchEnding stops a second one from
            // starting while the first waits.
            if (killer.kills.Value >= KillsToWin && !matchEnding)
                killer.StartCoroutine(killer.WinMatch());
        }
        // Respawn is always scheduled, whether or not the match was won.
        StartCoroutine(RespawnLater());
    }

    IEnumerator WinMatch()
    {
        // Set before the wait so that kills during the 5-second banner cannot start another win.
        matchEnding = true;
        MatchWonRpc(new FixedString64Bytes(Name));
        PartyManager.I?.Celebrate(new[] { this });
        PartyManager.I?.ShowAwards();
        yield return new WaitForSeconds(5f);

        // Iterates over a copy so that changes to All during the loop cannot break the
        // enumeration.
        foreach (var c in All.ToArray())
        {
            if (!c.IsSpawned) continue;
            c.kills.Value = 0; c.deaths.Value = 0;
            c.effects.Clear(); c.ClearEffectsRpc();
            // Dead combatants are skipped here; their pending RespawnLater restores them.
            if (!c.Dead)
            {
                c.health.Value = c.maxHealth;
                if (c.isPlayer) c.RespawnOwnerRpc();
            }
        }
        NewRoundRpc();
        // Cleared last so the next match can be won.
        matchEnding = false;
    }

    [Rpc(SendTo.Everyone)]
    void MatchWonRpc(FixedString64Bytes winner)
    {
        PlayerHUD.Banner(winner.ToString() + " wins!", "New round in 5 seconds", new Color(1f, 0.8f, 0.35f));
        SoundFX.Play2D(SoundFX.Win, 0.8f);
    }

    [Rpc(SendTo.Everyone)]
    void NewRoundRpc()
    {
        PlayerHUD.Banner("Fight!", "First to " + KillsToWin + " knockouts wins", Color.white);
        SoundFX.Play2D(SoundFX.Pickup, 0.6f);
    }

    IEnumerator RespawnLater()
    {
        yield return new WaitForSeconds(respawnSeconds);
        // Health comes back before the dead flag, so the combatant is never alive with zero
        // health.
        health.Value = maxHealth;

        // When PartyManager handles the respawn, this coroutine does not move the combatant at
        // all.
        bool partyRisesHere = PartyManager.I != null && PartyManager.I.HandlesRespawn(this);
        // Players in a duel take the server-side branch below, like non-players, instead of the
        // owner's spawn teleport.
        bool duelBack = isPlayer && DuelManager.I != null && DuelManager.I.InDuel(this);
        if (isPlayer && !duelBack && !partyRisesHere) RespawnOwnerRpc();
        else if (!partyRisesHere)
        {
            var rb = GetComponent<Rigidbody>();
            // Velocity is zeroed so that a body does not keep its momentum after the teleport.
            if (rb != null && !rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            Vector3 to = homePos; Quaternion rot = homeRot;
            // Active bots choose their own spot; all others return to their Awake pose.
            if (bot != null && bot.Active) bot.RespawnSpot(out to, out rot);
            var nt = GetComponent<NetworkTransform>();
            if (nt != null) nt.Teleport(to, rot, transform.localScale);
            else transform.SetPositionAndRotation(to, rot);
        }
        // Cleared last, so OnDeadChanged reveals the combatant at its new position.
        dead.Value = false;
    }

    public void TeleportTo(Vector3 pos) => TeleportTo(pos, transform.rotation);

    /// <summary>Server-side: move this combatant somewhere else.</summary>
    public void TeleportTo(Vector3 pos, Quaternion rot)
    {
        // Ignored for the dead. Non-players without a NetworkTransform are not moved.
        if (!IsServer || Dead) return;
        if (isPlayer) TeleportOwnerRpc(pos, rot);
        else
        {
            var nt = GetComponent<NetworkTransform>();
            if (nt != null) nt.Teleport(pos, rot, transform.localScale);
        }
    }

    [Rpc(SendTo.Owner)]
    void TeleportOwnerRpc(Vector3 pos, Quaternion rot)
    {
        var pn = GetComponent<PlayerNet>();
        if (pn != null) pn.TeleportTo(pos, rot);
    }

    /// <summary>Server-side: fresh start for a new round.</summary>
    public void ResetForRound()
    {
        // Restores health and clears effects but does not revive, move or rescore.
        if (!IsServer) return;
        health.Value = maxHealth;
        effects.Clear(); ClearEffectsRpc();
    }

    /// <summary>Server-side: wipe the score.</summary>
    public void ResetScore()
    {
        if (!IsServer) return;
        kills.Value = 0; deaths.Value = 0;
    }

    /// <summary>Server-side: sends this player back to spawn.</summary>
    public void SendHome()
    {
        // Only players can be sent home; other combatants are ignored.
        if (IsServer && isPlayer) RespawnOwnerRpc();
    }

    [Rpc(SendTo.Owner)]
    void RespawnOwnerRpc()
    {
        var pn = GetComponent<PlayerNet>();
        if (pn != null) pn.TeleportToSpawn();
    }

    // -------- visuals --------

    void OnDeadChanged(bool isDead)
    {
        // Runs on every peer, including the initial call from OnNetworkSpawn.
        if (isDead) HatFX.Clear(this);
        ApplyVisibility();
        if (isDead) SoundFX.Play(SoundFX.KnockOut, transform.position, 0.8f);
        if (isDead)
            PotionWorld.I.Burst(transform.position + Vector3.up, new Color(0.9f, 0.85f, 0.7f), 40, 5f, 0.3f, 1f, 1f, true);
        else if (IsSpawned)
            PotionWorld.I.Burst(transform.position + Vector3.up, new Color(1f, 0.9f, 0.5f), 30, 3f, 0.2f, 0.8f, -0.3f, true);
    }

    void ApplyVisibility()
    {
        hiddenNow = Has(EffectType.Invisible);
        // Renderers under the owner's camera root stay visible to the owner while invisible, so
        // their first-person view is kept.
        var myCam = GetComponent<PlayerNet>() != null ? GetComponent<PlayerNet>().cameraRoot : null;
        var renderers = GetComponentsInChildren<Renderer>(true);
        foreach (var r in renderers)
        {
            // Particle renderers are skipped so that auras and bursts keep their own lifecycle.
            if (r is ParticleSystemRenderer) continue;
            bool inMyCam = myCam != null && r.transform.IsChildOf(myCam);
            bool vanishForMe = hiddenNow && !(IsOwner && inMyCam);
            // Death hides every other renderer for everyone.
            r.enabled = !Dead && !vanishForMe;
        }
    }

    public bool HiddenFromOthers => Has(EffectType.Invisible) && !IsOwner;

    void Update()
    {
        if (!IsSpawned) return;

        // Effects expire on the clock with no event, so the state is polled every frame.
        if (hiddenNow != Has(EffectType.Invisible)) ApplyVisibility();
        UpdateAuras();

        // potion-scale body
        float cur = transform.localScale.x;
        // Dead bodies shrink or grow back to normal size.
        float target = Dead ? 1f : SizeTarget;
        if (Mathf.Abs(cur - target) > 0.001f)
            transform.localScale = Vector3.one * Mathf.MoveTowards(cur, target, Time.deltaTime * 2.5f);

        // levitation (server lifts non-player combatants against gravity)
        if (IsServer && !isPlayer && Has(EffectType.Levitate))
        {
            // The force cancels gravity and adds 4 up, minus twice the vertical speed, so the net
            // upward acceleration is 4 − 2v and the body settles rising at 2 units per second.
            var rb = GetComponent<Rigidbody>();
            if (rb != null && !rb.isKinematic)
                rb.AddForce(Vector3.up * (-Physics.gravity.y + 4f - rb.linearVelocity.y * 2f), ForceMode.Acceleration);
        }

        // Everything below runs on the server, for living combatants only.
        if (!IsServer || Dead) return;

        // A fall below y = -30 is either rescued by PartyManager or ends in a 9999 sourceless hit,
        // which is marked as a fall.
        if (transform.position.y < -30f)
        {
            if (PartyManager.I != null && PartyManager.I.HandlesRespawn(this)) PartyManager.I.Rescue(this);
            else Damage(9999f, null);
            return;
        }
        if (Has(EffectType.Sneezy) && Time.time > nextSneeze)
        {
            // Sneezes come every 1.2 to 2.6 seconds.
            nextSneeze = Time.time + Random.Range(1.2f, 2.6f);
            Say("ACHOO!");
            Vector3 back = -transform.forward; back.y = 0;
            // No ragdoll flag, so a sneeze never triggers the wobble or fail cam.
            Knockback(back.normalized * 7f + Vector3.up * 4f + Random.insideUnitSphere * 2f);
        }
        // Subtracting 0.5 keeps the leftover time, so a long frame does not lose ticks. Burn deals
        // 6 per second, Poison 4 per second, and Regen heals 5 per second.
        tickTimer += Time.deltaTime;
        if (tickTimer >= 0.5f)
        {
            tickTimer -= 0.5f;
            if (Has(EffectType.Burn)) Damage(3f, null);
            if (Has(EffectType.Poison)) Damage(2f, null);
            if (Has(EffectType.Regen)) Heal(2.5f);
        }
    }

    // -------- effect aura particles (seen on everyone but the local player) --------

    void UpdateAuras()
    {
        // The local player never sees their own auras.
        if (IsLocalPlayer) return;
        foreach (var e in System.Enum.GetValues(typeof(EffectType)))
        {
            var er = (EffectType)e;
            // Invisibility and death hide every aura.
            bool want = Has(er) && !Dead && !Has(EffectType.Invisible);
            auras.TryGetValue(er, out var ps);
            if (want && ps == null)
            {
                // Slow drifts one way, every other effect the other.
                float rise = er == EffectType.Slow ? 0.3f : -0.2f;
                // The emitter is attached to this transform, so it follows the combatant.
                auras[er] = PotionWorld.I.Emitter(transform, Vector3.up * 0.2f,
                    PotionLibrary.EffectColor(er), 14f, 0.8f, 0.12f, 1.2f, rise, 0.45f);
            }
            else if (!want && ps != null)
            {
                ps.Stop();
                // Destruction is delayed 1.5 seconds so the particles already emitted can fade.
                Destroy(ps.gameObject, 1.5f);
                // Set to null so that a later reapplication of the effect creates a fresh emitter.
                auras[er] = null;
            }
        }
    }
}
