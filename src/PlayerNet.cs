/*
 * Keeps one player's networked state and carries their actions between owner, server and other
 * clients. Five owner-written network variables hold the profile look, title, level, Elo and held
 * item. SendProfile pushes them whenever Profile.Version changes, and change callbacks rebuild or
 * update the CrazyWizard model on every peer. Throwing, casting, emoting, stomping and drinking
 * share one pattern: PlayAnim shows the animation at once, then the effect either runs directly on
 * the server or goes there by a server RPC that replays visuals for other clients. Owner-targeted
 * RPCs deliver server-decided rewards, duel results and duel kits, and the owner also saves
 * inventory and profile on a timer.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using Unity.Netcode.Components;

// Everything a networked wizard carries: their face, their trophies, and the remote-controllable silly bits.
public class PlayerNet : NetworkBehaviour, IInteractable
{
    /// <summary>
    /// With owner write permission only the owning client assigns these; the server and other
    /// clients just read them and react to changes.
    /// </summary>
    readonly NetworkVariable<FixedString64Bytes> lookCode = new NetworkVariable<FixedString64Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    readonly NetworkVariable<FixedString64Bytes> titleText = new NetworkVariable<FixedString64Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    readonly NetworkVariable<int> level = new NetworkVariable<int>(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    readonly NetworkVariable<int> elo = new NetworkVariable<int>(1000, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// Forwarded to Wizard.SetHeld on change and again on every rebuild, so a freshly built model
    /// still shows the held item.
    /// </summary>
    readonly NetworkVariable<int> heldCode = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    public Transform body, cameraRoot;
    public CrazyWizard Wizard { get; private set; }

    /// <summary>
    /// An empty lookCode falls back to colours from the client id: client 5 gets robe 5 % 8 = 5 and
    /// hat (5 + 3) % 8 = 0. The code is decoded on every access, including each HatColor and
    /// RobeColor read.
    /// </summary>
    public WizardLook Look => lookCode.Value.Length > 0 ? WizardLook.Decode(lookCode.Value.ToString()) : new WizardLook { robe = (int)(OwnerClientId % 8), hat = (int)((OwnerClientId + 3) % 8) };
    public Color HatColor => Look.HatColor;
    public Color RobeColor => Look.RobeColor;
    public string Title => titleText.Value.ToString();
    public int Level => level.Value;
    public int Elo => elo.Value;

    static readonly Color[] Palette = { new Color(0.45f,0.3f,0.8f), new Color(0.85f,0.3f,0.3f), new Color(0.25f,0.6f,0.85f), new Color(0.3f,0.7f,0.35f), new Color(0.9f,0.65f,0.2f), new Color(0.85f,0.4f,0.7f), new Color(0.2f,0.7f,0.65f), new Color(0.5f,0.5f,0.55f) };
    static readonly Color[] HatPalette = { new Color(0.25f,0.2f,0.55f), new Color(0.95f,0.75f,0.2f), new Color(0.9f,0.35f,0.5f), new Color(0.55f,0.3f,0.15f), new Color(0.3f,0.55f,0.95f), new Color(0.3f,0.75f,0.4f), new Color(0.6f,0.25f,0.7f), new Color(0.95f,0.5f,0.2f) };
    /// <summary>
    /// Profile.Version last pushed into the network variables; -1 means nothing has been sent yet.
    /// </summary>
    int profileVersionSent = -1;
    /// <summary>
    /// Starts at 0, so the owner's first Update after spawning saves immediately and then every 5
    /// seconds.
    /// </summary>
    float nextInventorySave;
    Combatant me;
    FirstPersonController fpc;
    /// <summary>
    /// Time stamps of knockouts inside the 4-second window; their count is the multi-kill size.
    /// streak counts knockouts since the last ResetStreak.
    /// </summary>
    readonly List<float> koTimes = new List<float>();
    int streak;
    /// <summary>
    /// Field-by-field copy of the inventory made before a duel kit replaces it; null when there is
    /// nothing to restore.
    /// </summary>
    PotionStack[] savedSlots;
    int savedSelected;
    /// <summary>
    /// Indexed by the multi-kill count and clamped to the last entry; indices 0 and 1 are never
    /// read because CountKo only announces from 2 up.
    /// </summary>
    static readonly string[] MultiNames = { "", "", "DOUBLE WOBBLE!", "TRIPLE WOBBLE!", "QUADRA WOBBLE!", "WOBBLE-TASTIC!!" };

    void Awake()
    {
        // Cached in Awake so they exist before OnNetworkSpawn and the damage handler use them.
        me = GetComponent<Combatant>();
        fpc = GetComponent<FirstPersonController>();
    }

    public override void OnNetworkSpawn()
    {
        // Only the owner's copy gets camera, listener, movement, hands, interactor, HUD and wand;
        // every copy gets a ragdoll, so remote avatars can still fall over.
        bool mine = IsOwner;
        cameraRoot.GetComponent<Camera>().enabled = mine;
        cameraRoot.GetComponent<AudioListener>().enabled = mine;
        fpc.enabled = mine;
        GetComponent<PotionHands>().enabled = mine;
        GetComponent<PlayerInteractor>().enabled = mine;
        GetComponent<PlayerHUD>().enabled = mine;
        if (GetComponent<PlayerRagdoll>() == null) gameObject.AddComponent<PlayerRagdoll>();
        if (mine && GetComponent<PlayerWand>() == null) gameObject.AddComponent<PlayerWand>();

        // The owner writes its profile fields before RebuildWizard, so the model is built from its
        // own look; SendProfile loads the profile itself if it isn't loaded yet.
        if (mine) SendProfile();
        RebuildWizard();
        // Each hit makes the model dizzy for 1.2 s; the null check matters because no model is
        // built while body is unassigned.
        me.OnDamaged += _ => { if (Wizard != null) Wizard.Dizzy(1.2f); };
        // A look change replaces the whole model, while a held-item change only updates the
        // existing one.
        lookCode.OnValueChanged += (_, _) => RebuildWizard();
        heldCode.OnValueChanged += (_, v) => { if (Wizard != null) Wizard.SetHeld(v); };

        if (mine)
        {
            // The profile is loaded before the inventory is filled from it.
            Profile.Load();
            GetComponent<PlayerInventory>().LoadFromProfile();
            Profile.ShowPendingNotices();
            me.SetPlayerName(Lobby.PlayerName);
            // When PartyManager doesn't place the player, the spawn point picked from the client
            // id is used.
            if (!PartyManager.PlaceNewPlayer(this)) TeleportToSpawn();
            FirstPersonController.SetCursorLocked(true);
            Lobby.OnLocalPlayerSpawned();
            StartCoroutine(Resync());
        }
    }

    void RebuildWizard()
    {
        // Removes the old model before building a new one under body, then reapplies the held item
        // and shadow mode, which the fresh renderers don't have yet.
        if (body == null) return;
        if (Wizard != null) Destroy(Wizard.gameObject);
        Wizard = CrazyWizard.Build(body, Look, (int)OwnerClientId + 1);
        Wizard.SetHeld(heldCode.Value);
        ApplyBodyShadows();
    }

    // Outside the lobby our own body is hidden in first person and only casts shadows.
    public void ApplyBodyShadows()
    {
        if (body == null) return;
        // The owner's body outside the lobby switches to shadows-only with its auras off; other
        // players' bodies, and our own in the lobby, render and cast shadows normally.
        bool hideOwnBody = IsOwner && !PartyManager.InLobby;
        if (Wizard != null) Wizard.FirstPersonHidden = hideOwnBody;
        // Passing true includes inactive children, so auras switched off earlier are found again
        // and turned back on in the lobby.
        foreach (var r in body.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = hideOwnBody ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
        foreach (var a in body.GetComponentsInChildren<SkinAura>(true)) a.gameObject.SetActive(!hideOwnBody);
    }

    void SendProfile()
    {
        // Each field is written only when it differs, so unchanged values cause no network
        // variable change; a null title is sent as empty and long titles are cut to 30 characters.
        var p = Profile.Data;
        if (p == null) { Profile.Load(); p = Profile.Data; }
        profileVersionSent = Profile.Version;
        if (lookCode.Value.ToString() != p.look) lookCode.Value = p.look;
        string t = p.title ?? "";
        if (titleText.Value.ToString() != t) titleText.Value = t.Length > 30 ? t.Substring(0, 30) : t;
        if (level.Value != p.level) level.Value = p.level;
        if (elo.Value != p.elo) elo.Value = p.elo;
    }

    /// <summary>
    /// Ignored unless this is the spawned owner, the only peer allowed to write heldCode; an
    /// unchanged code is not resent.
    /// </summary>
    public void SetHeldCode(int code) { if (IsOwner && IsSpawned && heldCode.Value != code) heldCode.Value = code; }

    void Update()
    {
        // Only the owning, spawned copy syncs the profile and saves; the periodic save passes
        // false to SaveIfNeeded, while despawn passes true.
        if (!IsSpawned || !IsOwner) return;
        if (Profile.Version != profileVersionSent) SendProfile();
        if (Time.time > nextInventorySave)
        {
            nextInventorySave = Time.time + 5f;
            Profile.SaveInventory(GetComponent<PlayerInventory>());
            Profile.SaveIfNeeded(false);
        }
    }

    // ---------- animations ----------
    public void PlayAnim(WizardAnim a)
    {
        // Plays locally at once, then AnimRpc goes to non-owners only, so the owner, who already
        // played it, doesn't play it twice.
        if (Wizard != null) Wizard.Play(a);
        if (IsSpawned) AnimRpc((int)a);
    }

    [Rpc(SendTo.NotOwner)]
    void AnimRpc(int a) { if (Wizard != null) Wizard.Play((WizardAnim)a); }

    // ---------- server-mediated rewards ----------
    [Rpc(SendTo.Owner)]
    public void RewardRpc(FixedString32Bytes evt, int n)
    {
        // Events arrive as text. "loot:<index>" adds n of that ingredient, or one golden one when
        // n is at least 100: "loot:3" with n = 2 adds two of ingredient 3, with n = 150 one golden
        // ingredient 3. "combo:<name>" shows a banner; anything else goes to Profile.Count with n.
        string e = evt.ToString();
        if (e.StartsWith("loot:"))
        {
            int i = int.Parse(e.Substring(5));
            var inv = GetComponent<PlayerInventory>();
            if (n >= 100) { inv.golden[i]++; Profile.Count("golden_find", 1);
                PlayerHUD.Toast("Loot: GOLDEN " + PotionLibrary.Ingredients[(Ingredient)i].name + "!", new Color(1f, 0.85f, 0.3f)); }
            else { inv.AddIngredient((Ingredient)i, n); PlayerHUD.Toast("Loot: +" + n + " " + PotionLibrary.Ingredients[(Ingredient)i].name, PotionLibrary.Ingredients[(Ingredient)i].color); }
            return;
        }
        if (e.StartsWith("combo:")) { PlayerHUD.Announce("COMBO: " + e.Substring(6) + "!", new Color(0.6f, 0.95f, 1f)); Profile.Count("combo", 1); return; }
        // "ko" also drives the local streak and multi-kill banners before being counted like any
        // other event.
        if (e == "ko") CountKo();
        Profile.Count(e, n);
    }

    void CountKo()
    {
        streak++;
        // Knockouts at 10, 12 and 13.5 s all survive the third call, giving a count of 3 and
        // "TRIPLE WOBBLE!"; a fourth at 18 s drops all three (18 - 13.5 = 4.5 > 4) and counts 1.
        koTimes.RemoveAll(t => Time.time - t > 4f);   // spree window
        koTimes.Add(Time.time);
        int multi = koTimes.Count;
        // A multi-kill banner takes precedence over streak milestones, and milestones 3, 5 and 8
        // only fire on those exact counts.
        if (multi >= 2)
        {
            // Counts above 5 clamp to the last name: seven knockouts in the window still read
            // index 5.
            PlayerHUD.Announce(MultiNames[Mathf.Min(multi, MultiNames.Length - 1)], new Color(1f, 0.55f, 0.25f));
            Pad.Rumble(0.6f, 0.6f, 0.3f);
        }
        else if (streak == 3) PlayerHUD.Announce("ON A ROLL!", new Color(1f, 0.85f, 0.3f));
        else if (streak == 5) PlayerHUD.Announce("UNSTOPPABLE!", new Color(1f, 0.5f, 0.8f));
        else if (streak == 8) PlayerHUD.Announce("ARCHMAGE MODE!", new Color(0.7f, 0.6f, 1f));
        else PlayerHUD.Announce("WOBBLED!", new Color(1f, 0.9f, 0.6f));
        PlayerHUD.ScreenTint(new Color(1f, 0.85f, 0.4f, 0.18f));
    }

    public void ResetStreak() { streak = 0; koTimes.Clear(); }

    [Rpc(SendTo.Server)]
    void EmoteRpc(FixedString64Bytes line)
    {
        me.Say(line.ToString());
    }

    public void Emote(WizardAnim anim, string line)
    {
        PlayAnim(anim);
        EmoteRpc(line);
    }

    [Rpc(SendTo.Server)]
    void YeetRpc() { me.Yeet(); }

    /// <summary>
    /// Same split as Emote: the animation through PlayAnim, the effect only on the server through
    /// Combatant.Yeet.
    /// </summary>
    public void Yeet()
    {
        PlayAnim(WizardAnim.Throw);
        YeetRpc();
    }

    [Rpc(SendTo.Server)]
    void StompRpc(ulong id)
    {
        // The server checks again that the stomper is alive, the id is still spawned, the target
        // has a Combatant other than the stomper, and the stomper is at least 0.4 higher. An
        // offset of (1, 0.5, 1.5) gives a horizontal distance of about 1.80 and passes; (2, 0.5,
        // 1) gives about 2.24 and fails.
        if (me.Dead) return;
        if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out var no)) return;
        var target = no.GetComponent<Combatant>();
        if (target == null || target == me) return;
        Vector3 d = transform.position - target.transform.position;
        if (d.y < 0.4f || new Vector2(d.x, d.z).magnitude > 2.2f) return;   // must actually be ON them
        target.Stomp(me);
    }

    /// <summary>
    /// Only the network object id travels, and the server looks it up again, so a target despawned
    /// in the meantime is dropped there.
    /// </summary>
    public void Stomp(Combatant target) { if (target != null && target.IsSpawned) StompRpc(target.NetworkObjectId); }

    // ---------- duels ----------
    [Rpc(SendTo.Owner)]
    public void DuelResultRpc(bool won, int opponentElo) { Profile.DuelResult(won, opponentElo); }

    /// <summary>
    /// Teleports at 0.5 s and again 1.5 s later, each time only if a NetworkTransform exists and
    /// the object is still spawned.
    /// </summary>
    IEnumerator Resync()
    {
        // Late joiners can miss the initial teleport; make sure everyone sees us where we actually are.
        foreach (float delay in new float[] { 0.5f, 1.5f })
        {
            yield return new WaitForSeconds(delay);
            if (TryGetComponent(out NetworkTransform nt) && IsSpawned)
                nt.Teleport(transform.position, transform.rotation, transform.localScale);
        }
    }

    public override void OnNetworkDespawn()
    {
        // Only the owner saves and notifies the lobby, passing true to SaveIfNeeded here.
        if (IsOwner) { Profile.SaveInventory(GetComponent<PlayerInventory>()); Profile.SaveIfNeeded(true); }
        if (IsOwner) Lobby.OnLocalPlayerGone();
    }

    public void TeleportTo(Vector3 pos, Quaternion rot)
    {
        GetComponent<PlayerRagdoll>()?.StandUp();
        // The fade flash plays only for the owner and only on jumps longer than 25 units.
        if (IsOwner && Vector3.Distance(pos, transform.position) > 25f) ScreenFX.FadeFlash(3f);
        var cc = GetComponent<CharacterController>();
        // The CharacterController is disabled around the move so it cannot override the direct
        // transform change; NetworkTransform.Teleport then sends the jump to others instead of
        // interpolating to it.
        cc.enabled = false;
        transform.SetPositionAndRotation(pos, rot);
        cc.enabled = true;
        fpc.ResetMotion();
        var nt = GetComponent<NetworkTransform>();
        if (nt != null && IsSpawned) nt.Teleport(pos, rot, transform.localScale);
        PotionWorld.I.Burst(pos + Vector3.up, new Color(0.4f, 0.95f, 0.85f), 30, 3f, 0.15f, 0.7f, -0.3f, true);
        SoundFX.Play2D(SoundFX.Whoosh, 0.7f);
    }

    public void TeleportToSpawn()
    {
        GetComponent<PlayerRagdoll>()?.StandUp();
        var spawns = PotionWorld.I.spawnPoints;
        // Spawn index is the client id modulo the point count: client 5 with 4 points uses index
        // 1. With no points it falls back to (0, 1, 0) and no rotation, and unlike TeleportTo it
        // plays no burst, sound or fade.
        Transform sp = spawns != null && spawns.Length > 0 ? spawns[OwnerClientId % (ulong)spawns.Length] : null;
        Vector3 pos = sp != null ? sp.position : Vector3.up;
        Quaternion rot = sp != null ? sp.rotation : Quaternion.identity;
        var cc = GetComponent<CharacterController>();
        cc.enabled = false;
        transform.SetPositionAndRotation(pos, rot);
        cc.enabled = true;
        fpc.ResetMotion();
        var nt = GetComponent<NetworkTransform>();
        if (nt != null && IsSpawned) nt.Teleport(pos, rot, transform.localScale);
    }

    // ---------- throwing ----------
    // Local predict, then the server launches the real potion and replays the visual on everyone else.
    public void Throw(PotionType type, Vector3 pos, Vector3 vel, float power = 1f)
    {
        PlayAnim(WizardAnim.Throw);
        // The server launches the potion with true and broadcasts the visual; a client launches
        // its local copy with false and asks the server, which also removes invisibility.
        if (IsServer)
        {
            me.RemoveEffect(EffectType.Invisible);
            ThrownPotion.Launch(type, me, pos, vel, true, power);
            ThrowVisualRpc((int)type, pos, vel, power);
        }
        else
        {
            ThrownPotion.Launch(type, me, pos, vel, false, power);
            ThrowRpc((int)type, pos, vel, power);
        }
    }

    [Rpc(SendTo.Server)]
    void ThrowRpc(int type, Vector3 pos, Vector3 vel, float power)
    {
        me.RemoveEffect(EffectType.Invisible);
        // The server clamps the client's power to 1–1.9 for the real potion, so 2.5 becomes 1.9.
        ThrownPotion.Launch((PotionType)type, me, pos, vel, true, Mathf.Clamp(power, 1f, 1.9f));
        ThrowVisualRpc(type, pos, vel, power);
    }

    [Rpc(SendTo.NotServer)]
    void ThrowVisualRpc(int type, Vector3 pos, Vector3 vel, float power)
    {
        if (IsOwner) return;   // we predicted already
        ThrownPotion.Launch((PotionType)type, me, pos, vel, false, power);
    }

    // ---------- spells ----------
    // Cast DIRECTION is sent, not inferred — the client's aim is her own. Projectiles go from the server
    // (authoritative bolts); point-blank spells resolve server-side and every client replays the FX.
    public void Cast(Spell spell, Vector3 origin, Vector3 dir)
    {
        PlayAnim(WizardAnim.Cast);
        // Zap, Fireball and Meteor count as projectiles; CastRpc checks the same three, so both
        // lists must stay in step.
        bool projectile = spell == Spell.Zap || spell == Spell.Fireball || spell == Spell.Meteor;
        if (projectile)
        {
            if (IsServer) { me.RemoveEffect(EffectType.Invisible); SpellBolt.Launch(spell, me, origin, dir, true); CastVisualRpc((int)spell, origin, dir); }
            else { SpellBolt.Launch(spell, me, origin, dir, false); CastRpc((int)spell, origin, dir); }
        }
        else
        {
            // A client plays nothing locally for other spells; their effect and FX come from
            // ServerCast, whose FxRpc reaches every peer including the caster.
            if (IsServer) { me.RemoveEffect(EffectType.Invisible); ServerCast(spell, origin, dir); }
            else CastRpc((int)spell, origin, dir);
        }
    }

    [Rpc(SendTo.Server)]
    void CastRpc(int spell, Vector3 origin, Vector3 dir)
    {
        var s = (Spell)spell;
        me.RemoveEffect(EffectType.Invisible);
        if (s == Spell.Zap || s == Spell.Fireball || s == Spell.Meteor)
        {
            SpellBolt.Launch(s, me, origin, dir, true);
            CastVisualRpc(spell, origin, dir);
        }
        else ServerCast(s, origin, dir);
    }

    [Rpc(SendTo.NotServer)]
    void CastVisualRpc(int spell, Vector3 origin, Vector3 dir)
    {
        if (IsOwner) return;
        SpellBolt.Launch((Spell)spell, me, origin, dir, false);
    }

    void ServerCast(Spell s, Vector3 origin, Vector3 dir)
    {
        // A dead caster gets neither effect nor FX. Spells without a case here, such as Blink,
        // still send their FX.
        if (me.Dead) return;
        switch (s)
        {
            case Spell.WobbleBlast:
                Vector3 flat = new Vector3(dir.x, 0, dir.z).normalized;
                // Loops over a snapshot, so the loop is unaffected if Combatant.All changes while
                // damage is dealt.
                foreach (var c in Combatant.All.ToArray())
                {
                    if (c == me || c.Dead || !c.IsSpawned) continue;
                    Vector3 to = c.transform.position + Vector3.up - origin;
                    // Targets are measured from origin to a point 1 unit above their feet, within
                    // 7.5 units and 50° of the full aim direction, while the push uses the
                    // flattened aim.
                    if (to.magnitude > 7.5f || Vector3.Angle(dir, to) > 50f) continue;
                    // Falloff runs from 1 at the origin to 0.6 at the edge: at 3.75 units it is
                    // 0.8, giving a horizontal push of 8.8 and a lift of 4.8.
                    float falloff = Mathf.Lerp(1f, 0.6f, to.magnitude / 7.5f);
                    c.Damage(5f, me);
                    c.Knockback(flat * 11f * falloff + Vector3.up * 6f * falloff, true);
                    me.HitConfirmed();
                }
                break;
            case Spell.Heal:
                me.Heal(25f);
                me.AddEffect(EffectType.Regen, 3f);
                break;
        }
        FxRpc((int)s, origin, dir);
    }

    /// <summary>
    /// Broadcasts a spell's FX with no gameplay effect.
    /// </summary>
    public void CastFx(Spell s, Vector3 pos, Vector3 dir) { FxRpc((int)s, pos, dir); }

    [Rpc(SendTo.Everyone)]
    void FxRpc(int spell, Vector3 pos, Vector3 dir)
    {
        // Runs on every peer. The blast places six bursts 1.1 units apart along the aim, the third
        // argument growing from 11 to 26. Heal centres on this player's position rather than pos;
        // other spells have no FX.
        var info = SpellBook.Get((Spell)spell);
        var world = PotionWorld.I;
        switch ((Spell)spell)
        {
            case Spell.WobbleBlast:
                ScreenFX.ShakeAt(pos + dir.normalized * 3f, 0.4f, 14f);
                for (int i = 1; i <= 6; i++)
                    world.Burst(pos + dir.normalized * (i * 1.1f), info.color, 8 + i * 3, 2f + i * 0.6f, 0.12f + i * 0.03f, 0.5f, 0f, true);
                SoundFX.Play(SoundFX.Whoosh, pos, 1.0f);
                SoundFX.Play(SoundFX.Bonk, pos + dir * 3, 0.6f);
                break;
            case Spell.Blink:
                world.Burst(pos, info.color, 40, 4f, 0.12f, 0.6f, -0.2f, true);
                SoundFX.Play(SoundFX.Zap, pos, 0.8f);
                break;
            case Spell.Heal:
                world.Burst(transform.position + Vector3.up, info.color, 40, 2.5f, 0.1f, 1f, -0.6f, true);
                SoundFX.Play(SoundFX.Brew, transform.position, 0.8f);
                break;
        }
    }

    // ---------- drinking ----------
    public void Drink(PotionType type)
    {
        PlayAnim(WizardAnim.Drink);
        // The animation goes through PlayAnim; the potion effect is applied only on the server.
        if (IsServer) PotionLibrary.Drink(type, me);
        else DrinkRpc((int)type);
    }

    [Rpc(SendTo.Owner)]
    public void GivePotionRpc(int type, int count)
    {
        // AddPotion returns what didn't fit, so the toast shows only what was added: 5 given with
        // 2 left over shows "+3".
        int leftover = GetComponent<PlayerInventory>().AddPotion((PotionType)type, count, false);
        var info = PotionLibrary.Get((PotionType)type);
        PlayerHUD.Toast("+" + (count - leftover) + " " + info.name, info.color);
        SoundFX.Play2D(SoundFX.Pickup, 0.7f);
    }

    [Rpc(SendTo.Server)]
    void DrinkRpc(int type) { PotionLibrary.Drink((PotionType)type, me); }

    // ---------- IInteractable: duel challenge ----------
    public string Prompt(PlayerInventory inv)
    {
        // Null means no prompt: none on one's own player, without a DuelManager, while the local
        // player is in a duel, or when this player is dead.
        if (IsOwner || DuelManager.I == null || DuelManager.InMyDuel || me.Dead) return null;
        return "[E] Challenge " + me.Name + " to a 1v1 duel";
    }

    /// <summary>
    /// Challenges the client that owns this player object.
    /// </summary>
    public void Interact(PlayerInventory inv) { DuelManager.I.Challenge(OwnerClientId); }

    [Rpc(SendTo.Owner)]
    public void DuelKitRpc(int mode)   // 0 and 3 save the real stock first, 2 restores it, 3+ gives the Gust kit
    {
        var inv = GetComponent<PlayerInventory>();
        // Modes: 0 saves then gives the standard kit; 1 gives the standard kit without saving; 2
        // restores and returns, and does nothing if nothing was saved; 3 saves then gives the Gust
        // kit; 4 and above give the Gust kit without saving.
        if (mode == 0 || mode == 3) // save my real stock before giving the kit
        {
            // Copies each field into new stacks because the slot objects themselves are cleared in
            // place below; keeping references would lose the saved stock.
            savedSlots = new PotionStack[inv.slots.Length];
            for (int i = 0; i < inv.slots.Length; i++)
                savedSlots[i] = new PotionStack { type = inv.slots[i].type, count = inv.slots[i].count, golden = inv.slots[i].golden };
            savedSelected = inv.selected;
        }
        if (mode == 2)
        {
            if (savedSlots == null) return;
            for (int i = 0; i < inv.slots.Length; i++)
            { inv.slots[i].type = savedSlots[i].type; inv.slots[i].count = savedSlots[i].count; inv.slots[i].golden = savedSlots[i].golden; }
            inv.selected = savedSelected;
            savedSlots = null;
            return;
        }
        // Every slot is emptied and the selection reset before the kit is added.
        foreach (var st in inv.slots) { st.type = PotionType.None; st.count = 0; st.golden = false; }
        inv.selected = 0;
        if (mode >= 3)
        {
            inv.AddPotion(PotionType.Gust, 8, false);
            inv.AddPotion(PotionType.Vortex, 2, false);
            inv.AddPotion(PotionType.Levitation, 1, false);
        }
        else
        {
            inv.AddPotion(PotionType.Fire, 4, false);
            inv.AddPotion(PotionType.Gust, 3, false);
            inv.AddPotion(PotionType.Frost, 2, false);
            inv.AddPotion(PotionType.Lightning, 2, false);
            inv.AddPotion(PotionType.Healing, 2, false);
        }
    }
}
