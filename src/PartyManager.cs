/*
 * Runs the party layer of a networked game on the server, where a replicated integer selects the
 * active mode and every client reacts to its changes through RefreshLocal. StartMode first stops
 * whatever ran before and clears stats. It then writes the new state and starts that mode's
 * coroutines: Brawl refills, three elimination rounds for KnockOff, Shrinking and HotPotion, King
 * of the Hill or Soccer, plus a ChaosLoop of random events in Brawl and King. The elimination,
 * King of the Hill and Soccer coroutines end by celebrating the winners, showing awards built from
 * the stats gathered through Stat and TrackFlight, and calling BackToLobby. Outside hooks such as
 * OnFighterDied, OnKnockedOut and OnPotionHit feed the shared alive set, the bomb holder and
 * respawn placement. Visual and UI changes reach clients through RPCs whose strings are cut to fit
 * fixed-capacity buffers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// The network variable stores these as int and State casts them back, so server and clients must
/// agree on each numeric value.
/// </summary>
public enum PartyState : int
{
    Free = 0,         // ordinary game, no party running
    Lobby = 1,
    Brawl = 2,        // FFA: hit each other, refills
    Wild = 3,         // chill crafting zone
    KnockOff = 4,
    Shrinking = 5,    // Slither.io style closing ring
    HotPotion = 6,
    King = 7,
    Soccer = 8,
}


public class PartyManager : NetworkBehaviour
{
    /// <summary>
    /// Indexed by client id modulo its length, and index 0 is also the lobby arena centre, so it
    /// must hold at least one spot.
    /// </summary>
    public Transform[] stageSpots;
    public Transform wildSpawn, knockCenter, spectatorSpot, soccerCenter;
    /// <summary>
    /// Offset from knockCenter's height, not an absolute height: with the centre at y = 2, a
    /// fighter below 2 + (-10) = -8 counts as fallen.
    /// </summary>
    public float knockKillY = -10f;

    /// <summary>
    /// Set in Awake; the static accessors below fall back to Free while it is null or not yet
    /// spawned.
    /// </summary>
    public static PartyManager I;
    /// <summary>
    /// KnockRounds is the round count in Elimination; MaxFighters caps players plus active bots in
    /// AddBot.
    /// </summary>
    public const int KnockRounds = 3, MaxFighters = 8;

    /// <summary>
    /// Only the server writes it; clients follow it through the OnValueChanged handler added in
    /// OnNetworkSpawn.
    /// </summary>
    readonly NetworkVariable<int> state = new(0);
    public static PartyState State => I != null && I.IsSpawned ? (PartyState)I.state.Value : PartyState.Free;
    public static bool InLobby => State == PartyState.Lobby;
    public static bool IsParty => State != PartyState.Free;

    Coroutine modeGame, chaosGame;
    /// <summary>
    /// modeRunning is set by each mode coroutine and gates respawn handling; elimination marks the
    /// last-standing modes, where knocked-out fighters are kept at the spectator spot.
    /// </summary>
    bool modeRunning, elimination;
    /// <summary>
    /// Shrinking ring radius, reset to 9.5 at each round start and lerped down to 2.5; Arena and
    /// SpawnPointFor also read it.
    /// </summary>
    float circleRadius = 9.5f;
    /// <summary>
    /// bombFuseEnd is an absolute Time.time deadline; lastPass records the last bomb hand-over for
    /// the pass cooldowns.
    /// </summary>
    float bombFuseEnd, lastPass, lastRescue;
    /// <summary>
    /// Index 0 is red and index 1 is blue; Soccer recreates the array at the start of each match.
    /// </summary>
    int[] teamScore = new int[2];
    /// <summary>
    /// Changed only through SetBomb, so every change is also broadcast with BombRpc.
    /// </summary>
    public Combatant BombHolder { get; private set; }

    /// <summary>
    /// Fighters still in the current elimination round; the round loop ends when this drops to one,
    /// or to zero if the round began with a single fighter.
    /// </summary>
    readonly HashSet<Combatant> alive = new();
    readonly Dictionary<Combatant, int> wins = new();              // knockoff round wins
    readonly Dictionary<Combatant, float> points = new();          // king of the hill
    readonly Dictionary<Combatant, int> teams = new();             // soccer: 0 red, 1 blue

    /// <summary>
    /// The order matters: ChaosLoop switches on the index into this array.
    /// </summary>
    static readonly string[] ChaosNames = {
        "METEOR SHOWER!", "POTION RAIN!", "LOW GRAVITY!", "GIANT PARTY!", "TINY TROUBLE!",
        "SPEED FRENZY!", "BOUNCY CASTLE!", "EVERYONE IS A CHICKEN!", "BIG HEAD MODE!",
        "REVERSED CONTROLS!", "DUCK RAIN!", "HOLY COW!", "BANANA FLOOR!", "PIE FIGHT!",
        "DISCO PARTY!", "SUPER WOBBLE!",
    };
    /// <summary>
    /// The potion-rain event picks uniformly from this list for each drop.
    /// </summary>
    static readonly PotionType[] RainPotions =
        { PotionType.Fire, PotionType.Frost, PotionType.Gust, PotionType.Lightning, PotionType.Confusion, PotionType.MegaWobble, PotionType.Healing };

    void Awake() { I = this; }

    // --- stats & awards ---------------------------------------------------------
    readonly Dictionary<string, Dictionary<Combatant, float>> stats = new();

    /// <summary>
    /// Server-only running total per key and fighter; the inner map is created on first use and a
    /// missing entry starts from 0, so two Stat(c, "ko") calls leave 2.
    /// </summary>
    public void Stat(Combatant c, string key, float add = 1f)
    {
        if (!IsServer || c == null || !c.IsFighter) return;
        if (!stats.TryGetValue(key, out var m)) stats[key] = m = new();
        m.TryGetValue(c, out var v);
        m[c] = v + add;
    }

    /// <summary>
    /// Keeps the largest value seen instead of a sum; it has no server check of its own and is only
    /// reached from Flight, which runs on the server.
    /// </summary>
    void StatMax(Combatant c, string key, float value)
    {
        if (!stats.TryGetValue(key, out var m)) stats[key] = m = new();
        if (!m.TryGetValue(c, out var v) || value > v) m[c] = value;
    }

    /// <summary>
    /// Starts a server coroutine that measures how far the fighter travels horizontally from the
    /// given point over the next few seconds.
    /// </summary>
    public void TrackFlight(Combatant c, Vector3 from)
    {
        if (IsServer) StartCoroutine(Flight(c, from));
    }

    IEnumerator Flight(Combatant c, Vector3 from)
    {
        // Samples every 0.1 s for 4.2 s, about 42 samples; moving 3 m east and 4 m north of the
        // start gives 5.
        float best = 0, end = Time.time + 4.2f;
        while (Time.time < end && c != null)
        {
            var d = c.transform.position - from; d.y = 0;
            best = Mathf.Max(best, d.magnitude);
            yield return new WaitForSeconds(0.1f);
        }
        // Nothing is recorded if the fighter was destroyed during the flight.
        if (c != null) StatMax(c, "flight", best);
    }

    /// <summary>
    /// Called when a mode starts and after awards are sent, so awards only cover the mode just
    /// played.
    /// </summary>
    void ResetStats() => stats.Clear();

    /// <summary>
    /// Server only: named winners who are alive and still among the fighters become giant, dance
    /// and shout a taunt, and every other living fighter turns into a chicken.
    /// </summary>
    public void Celebrate(IEnumerable<Combatant> winners)
    {
        if (!IsServer) return;
        // A set gives quick lookups, and a winner passed twice is treated once.
        var set = new HashSet<Combatant>(winners);
        var lines = new[] { "WHO'S THE WIZARD NOW?!", "BOW BEFORE ME!", "TOO EASY!", "I'M THE GREATEST!", "GG EZ" };
        foreach (var c in Fighters())
        {
            if (c == null || c.Dead) continue;
            if (set.Contains(c))
            {
                c.AddEffect(EffectType.Giant, 7f);
                c.AddEffect(EffectType.Dancing, 6f);
                c.Say(lines[UnityEngine.Random.Range(0, lines.Length)]);
            }
            else c.AddEffect(EffectType.Chicken, 7f);
        }
    }

    /// <summary>
    /// For each stat key, picks the fighter with the highest positive value and packs
    /// "title|name|text" entries joined by ';'. The result is sent to every client and the stats
    /// are cleared.
    /// </summary>
    public void ShowAwards()
    {
        if (!IsServer) return;
        var parts = new List<string>();
        void Best(string key, string title, Func<float, string> fmt)
        {
            if (!stats.TryGetValue(key, out var m) || m.Count == 0) return;
            // bv starts at 0, so a key whose totals are all zero or negative gives no award; the
            // strict > keeps the first fighter met on a tie.
            Combatant best = null; float bv = 0;
            foreach (var kv in m)
                if (kv.Key != null && kv.Value > bv) { bv = kv.Value; best = kv.Key; }
            if (best != null && bv > 0) parts.Add(title + "|" + best.Name + "|" + fmt(bv));
        }
        Best("ko", "Knockout King", v => Mathf.RoundToInt(v) + " knockouts");
        Best("flight", "Longest Flight", v => Mathf.RoundToInt(v) + " m through the air");
        Best("wobble", "Most Wobbled", v => "wobbled " + Mathf.RoundToInt(v) + "x");
        Best("self", "Self-Destructor", v => "played themselves " + Mathf.RoundToInt(v) + "x");
        Best("chicken", "Chicken of the Round", v => "turned into a chicken " + Mathf.RoundToInt(v) + "x");
        Best("yeet", "Master Yeeter", v => Mathf.RoundToInt(v) + " yeets");
        Best("stomp", "Head Stomper", v => "flattened " + Mathf.RoundToInt(v) + " wizards");
        Best("pie", "Pie Face", v => "creamed " + Mathf.RoundToInt(v) + "x");

        // Keeps only the first five awards in the order the Best calls run, so later categories
        // drop out when more than five qualify.
        if (parts.Count > 5) parts.RemoveRange(5, parts.Count - 5);
        string s = string.Join(";", parts);
        // Capped at 500 characters before it becomes the fixed 512-byte RPC argument.
        if (s.Length > 500) s = s.Substring(0, 500);
        // An empty list sends nothing, but the stats are still reset below.
        if (s.Length > 0) AwardsRpc(s);
        ResetStats();
    }

    [Rpc(SendTo.Everyone)]
    void AwardsRpc(FixedString512Bytes packed) =>
        AwardsUI.Show(packed.ToString());

    /// <summary>
    /// Sorts the King-of-the-Hill points from high to low and formats the top three with whole
    /// points, so 12.5 shows as "12"; destroyed fighters are filtered out first.
    /// </summary>
    string Top3()
    {
        var sorted = new List<KeyValuePair<Combatant, float>>(points);
        sorted.RemoveAll(kv => kv.Key == null);
        sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
        var parts = new List<string>();
        for (int i = 0; i < Mathf.Min(3, sorted.Count); i++)
            parts.Add(sorted[i].Key.Name + " " + Mathf.FloorToInt(sorted[i].Value));
        return string.Join("   ·   ", parts);
    }

    /// <summary>
    /// Runs until StopMode stops chaosGame: waits 22–32 s, announces a random event and then plays
    /// it out before the next wait starts.
    /// </summary>
    IEnumerator ChaosLoop()
    {
        int last = -1;
        while (true)
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(22f, 32f));
            int pick;
            // Rerolls until the pick differs from the previous one, so the same event never runs
            // twice in a row.
            do { pick = UnityEngine.Random.Range(0, ChaosNames.Length); } while (pick == last);
            last = pick;
            ChaosRpc(ChaosNames[pick]);
            // Reads the arena for the current State, so events centre on the platform, the soccer
            // pitch or the default area as the mode dictates.
            Arena(out var center, out float radius);
            // Only the loop-based events below use this 10 s window; the others wait for their own
            // fixed times.
            float until = Time.time + 10f;
            // The case numbers are indices into ChaosNames. Reordering that array changes which
            // event runs under which banner. The default case covers picks 3–9 and 12; 12 ("BANANA
            // FLOOR!") gets Slippery.
            switch (pick)
            {
                case 0: // meteors
                    while (Time.time < until)
                    {
                        // Target is a random offset from the arena centre scaled by the arena
                        // radius.
                        var target = center + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * radius;
                        // Starts 26 m above the target with up to 4 m of sideways jitter, so each
                        // meteor comes down at a slight angle.
                        var from = target + Vector3.up * 26f + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0, UnityEngine.Random.Range(-4f, 4f));
                        var d = (target - from).normalized;
                        // The server launches with the last argument true, and non-server clients
                        // launch their own copy with false through ChaosBoltRpc.
                        SpellBolt.Launch(Spell.Meteor, null, from, d, true);
                        ChaosBoltRpc(from, d);
                        // At 0.7 s spacing, about 15 meteors fall during the 10 s window.
                        yield return new WaitForSeconds(0.7f);
                    }
                    break;
                case 1: // rain of potions
                    while (Time.time < until)
                    {
                        // At 0.25 s spacing, about 40 potions drop, each of a random type from
                        // RainPotions.
                        var t = RainPotions[UnityEngine.Random.Range(0, RainPotions.Length)];
                        var p = center + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * radius + Vector3.up * 16f;
                        var v = Vector3.down * 4f;
                        ThrownPotion.Launch(t, null, p, v, true);
                        // The potion type travels as an int and is cast back to PotionType on the
                        // clients.
                        ChaosPotionRpc((int)t, p, v);
                        yield return new WaitForSeconds(0.25f);
                    }
                    break;
                case 2: // low gravity
                    // Low gravity lasts 12 s, past the 10 s window, and is then set back to normal
                    // for everyone.
                    GravityRpc(0.35f);
                    yield return new WaitForSeconds(12f);
                    GravityRpc(1f);
                    break;
                case 13: // pie fight
                    while (Time.time < until)
                    {
                        var p = center + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * radius + Vector3.up * 16f;
                        var v = Vector3.down * 4f;
                        ThrownPotion.Launch(PotionType.Pie, null, p, v, true);
                        ChaosPotionRpc((int)PotionType.Pie, p, v);
                        yield return new WaitForSeconds(0.3f);
                    }
                    break;
                case 14: // disco party
                    // Dancing lasts 4 s, and the extra 2 s of waiting adds to the gap before the
                    // next event.
                    foreach (var c in Fighters())
                        c.AddEffect(EffectType.Dancing, 4f);
                    yield return new WaitForSeconds(6f);
                    break;
                case 15: // super wobble: everything flies further
                    // A static scale read on the server; StopMode and OnNetworkDespawn also reset
                    // it, so stopping the loop mid-event does not leave 2.2 in place.
                    Combatant.KnockbackScale = 2.2f;
                    yield return new WaitForSeconds(10f);
                    Combatant.KnockbackScale = 1f;
                    break;
                case 10: // duck rain! -a pond across the whole arena
                    // Only the centre and radius are sent, and each client builds the ducks
                    // itself; the server applies no damage for this event.
                    DuckRpc(center, radius);
                    yield return new WaitForSeconds(9f);
                    break;
                case 11: // holy cow -a few cows fall on the wizards
                {
                    // Eight cows, 0.8 s apart, drop over about 6.4 s within 85% of the arena
                    // radius.
                    for (int i = 0; i < 8; i++)
                    {
                        var cp = center + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * radius * 0.85f;
                        // Casts down from 20 m above across every layer, ignoring triggers, to
                        // land the cow on the first surface; with no hit the raw random point is
                        // used.
                        if (Physics.Raycast(cp + Vector3.up * 20f, Vector3.down, out var ch, 60f, ~0, QueryTriggerInteraction.Ignore))
                            cp = ch.point;
                        CowRpc(cp);
                        // Clients only see the cow; the server applies the damage itself after the
                        // fall delay.
                        StartCoroutine(CowLands(cp));
                        yield return new WaitForSeconds(0.8f);
                    }
                    break;
                }
                default: // an effect on every fighter (banana floor included)
                {
                    EffectType e = pick == 3 ? EffectType.Giant
                        : pick == 4 ? EffectType.Tiny
                        : pick == 5 ? EffectType.Speed
                        : pick == 6 ? EffectType.Leap
                        : pick == 7 ? EffectType.Chicken
                        : pick == 8 ? EffectType.BigHead
                        : pick == 9 ? EffectType.Confused
                        : EffectType.Slippery;
                    // Confusion lasts 7 s and the others 10 s; waiting the same time means the
                    // next event's countdown starts only after this effect ends.
                    float d = e == EffectType.Confused ? 7f : 10f;
                    foreach (var c in Fighters()) c.AddEffect(e, d);
                    yield return new WaitForSeconds(d);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// After 1.15 s, each living fighter within 3.8 m of the impact takes 12 damage and is thrown 9
    /// outward and 10 upward.
    /// </summary>
    IEnumerator CowLands(Vector3 p)
    {
        yield return new WaitForSeconds(1.15f);
        foreach (var c in Fighters())
        {
            if (c.Dead) continue;
            if ((c.transform.position - p).magnitude > 3.8f) continue;
            c.Damage(12f, null);
            var d = c.transform.position - p; d.y = 0;
            // Within 0.1 m of the impact (squared distance 0.01) there is no usable direction, so
            // a random one is used in place of a near-zero normalize.
            c.Knockback((d.sqrMagnitude > 0.01f ? d.normalized : UnityEngine.Random.onUnitSphere) * 9f + Vector3.up * 10f, true);
            if (UnityEngine.Random.value < 0.5f) c.Say("A COW?!");
        }
    }

    /// <summary>
    /// Props are spawned on every client, host included, from the sent position.
    /// </summary>
    [Rpc(SendTo.Everyone)] void DuckRpc(Vector3 center, float radius) => ChaosProps.DuckRain(center, radius);
    [Rpc(SendTo.Everyone)] void CowRpc(Vector3 p) => ChaosProps.Cow(p);


    // --- hub --------------------------------------------------------------------

    public override void OnNetworkSpawn()
    {
        // The server picks the opening state from the lobby settings and schedules any solo bots.
        if (IsServer)
        {
            state.Value = Lobby.StartAsParty ? (int)PartyState.Lobby : (int)PartyState.Free;
            if (Lobby.SoloBots > 0) StartCoroutine(AddBotsLater(Lobby.SoloBots));
        }
        // Every instance subscribes; the direct call then applies the current value, because
        // OnValueChanged fires only on later changes.
        state.OnValueChanged += (_, __) => RefreshLocal();
        RefreshLocal();
    }

    /// <summary>
    /// Waits 1.5 s, then adds one bot every 0.2 s; each AddBot still checks the fighter cap.
    /// </summary>
    IEnumerator AddBotsLater(int n)
    {
        yield return new WaitForSeconds(1.5f);
        for (int i = 0; i < n; i++)
        {
            AddBot();
            yield return new WaitForSeconds(0.2f);
        }
    }

    /// <summary>
    /// Gravity, the knockback scale and the controller flags are static or global. They are reset
    /// here so leaving a session mid-event does not carry low gravity, super wobble or a locked
    /// menu into the next one.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        FirstPersonController.MenuOpen = false;
        FirstPersonController.GravityScale = 1f;
        Combatant.KnockbackScale = 1f;
        Physics.gravity = new Vector3(0, -9.81f, 0);
        Spectator.SetOut(false);
        if (Menu3D.I != null) Menu3D.I.OnPartyChanged();
    }

    /// <summary>Server: ends the current mode and sends every wizard back to the lobby stage.</summary>
    public void BackToLobby()
    {
        if (!IsServer) return;
        // Stops the running mode first, so its coroutines cannot move fighters or change state
        // after these placements.
        StopMode();
        state.Value = (int)PartyState.Lobby;
        var ps = Players();
        foreach (var c in ps)
        {
            c.ResetForRound();
            c.GetComponent<PlayerNet>().DuelKitRpc(2);          // give back the starter wand
            // The spot is client id modulo spot count: with 4 spots, client 5 gets spot 1.
            // PlaceNewPlayer and RefreshLocal use the same formula, so the client's own check
            // agrees.
            var s = stageSpots[(int)(c.OwnerClientId % (ulong)stageSpots.Length)];
            c.TeleportTo(s.position, s.rotation);
        }
        // Bots continue numbering after the player count: with 3 players and 4 spots the first
        // active bot gets spot 3 and the next spot 0.
        int n = ps.Count;
        foreach (var b in BotWizard.AllBots)
        {
            if (!b.Active) continue;
            b.GetComponent<Combatant>().ResetForRound();
            var s = stageSpots[n++ % stageSpots.Length];
            b.Place(s.position, s.rotation);
        }
    }

    /// <summary>Puts a new joiner on their lobby spot; false outside the lobby.</summary>
    public static bool PlaceNewPlayer(PlayerNet pn)
    {
        // Returns false outside the lobby, leaving placement to the caller.
        if (!InLobby || I == null) return false;
        var s = I.stageSpots[(int)(pn.OwnerClientId % (ulong)I.stageSpots.Length)];
        pn.TeleportTo(s.position, s.rotation);
        return true;
    }

    /// <summary>
    /// Runs on each client for its own wizard. In the lobby the menu is open, the cursor is free,
    /// the menu camera shows and the player camera and listener are off; outside the lobby all of
    /// these are reversed. It does nothing before the local combatant exists.
    /// </summary>
    public static void RefreshLocal()
    {
        var local = Combatant.Local;
        if (local == null) return;
        bool lobby = InLobby;
        var pn = local.GetComponent<PlayerNet>();
        FirstPersonController.MenuOpen = lobby;
        FirstPersonController.SetCursorLocked(!lobby);
        MenuCamera.Show(lobby);
        if (pn != null)
        {
            pn.cameraRoot.GetComponent<Camera>().enabled = !lobby;
            pn.cameraRoot.GetComponent<AudioListener>().enabled = !lobby;
            pn.ApplyBodyShadows();
        }
        if (lobby && pn != null && I != null)
        {
            var s = I.stageSpots[(int)(pn.OwnerClientId % (ulong)I.stageSpots.Length)];
            // Only teleports when more than 1.5 m away, so repeated refreshes do not snap a wizard
            // already standing on its spot.
            if (Vector3.Distance(local.transform.position, s.position) > 1.5f)
                pn.TeleportTo(s.position, s.rotation);      // back to your stage spot
        }
        if (Menu3D.I != null) Menu3D.I.OnPartyChanged();
    }

    // --- players / fighters ------------------------------------------------------

    List<Combatant> Players()
    {
        // Includes every connected client with a player object, dead or alive, sorted by client id
        // so every caller sees the same order.
        var players = new List<Combatant>();
        foreach (var kv in NetworkManager.ConnectedClients)
            if (kv.Value.PlayerObject != null) players.Add(kv.Value.PlayerObject.GetComponent<Combatant>());
        players.Sort((a, b) => a.OwnerClientId.CompareTo(b.OwnerClientId));
        return players;
    }

    public void AddBot()
    {
        if (!IsServer) return;
        // Counts players plus active bots: 6 players and 2 bots already make 8, so the request is
        // refused with a notice.
        if (Players().Count + BotWizard.ActiveCount() >= MaxFighters)
        {
            NoticeRpc(new FixedString128Bytes("The party is full (8 wizards)"));
            return;
        }
        var b = BotWizard.FreeBot();
        // No free bot in the pool means a silent return.
        if (b == null) return;
        // Read before activation, so the new bot takes the next bot slot and its spawn index
        // continues after the players.
        int index = BotWizard.ActiveCount();
        SpawnPointFor(null, out var p, out var r, Players().Count + index);
        b.Activate(index, p, r);
    }

    public void RemoveBot()
    {
        if (!IsServer) return;
        // Scans from the end and deactivates the last active bot in the list, one per call.
        for (int i = BotWizard.AllBots.Count - 1; i >= 0; i--)
            if (BotWizard.AllBots[i].Active) { BotWizard.AllBots[i].Deactivate(); return; }
    }

    /// <summary>
    /// Players come first in client-id order, followed by active bots in AllBots order; mode code
    /// that assigns by index relies on this order.
    /// </summary>
    List<Combatant> Fighters()
    {
        var list = Players();
        foreach (var b in BotWizard.AllBots)
            if (b.Active) list.Add(b.GetComponent<Combatant>());
        return list;
    }

    /// <summary>Centre of the hill / knock-off platform.</summary>
    public Vector3 HillCenter => knockCenter.position;

    /// <summary>
    /// Gives the centre and radius used to scatter chaos events; the Shrinking radius follows the
    /// ring but never drops below 2.5.
    /// </summary>
    public void Arena(out Vector3 center, out float radius)
    {
        switch (State)
        {
            case PartyState.KnockOff: case PartyState.HotPotion: case PartyState.King:
                center = knockCenter.position; radius = 9.5f; break;
            case PartyState.Shrinking:
                center = knockCenter.position; radius = Mathf.Max(2.5f, circleRadius); break;
            case PartyState.Soccer:
                center = soccerCenter != null ? soccerCenter.position : Vector3.zero; radius = 30f; break;
            case PartyState.Wild:
                center = wildSpawn.position; radius = 30f; break;
            case PartyState.Lobby:
                center = stageSpots[0].position; radius = 6f; break;
            default:
                center = new Vector3(0, 0.25f, 0); radius = 13f; break;
        }
    }

    /// <summary>
    /// Team 0's goal sits 25 m toward +x from the pitch centre and team 1's 25 m toward -x; team 0
    /// spawns on the -x half.
    /// </summary>
    public Vector3 GoalFor(int team) =>
        (soccerCenter != null ? soccerCenter.position : Vector3.zero) + new Vector3(team == 0 ? 25 : -25, 0, 0);

    /// <summary>
    /// Returns -1 for fighters with no team, meaning outside Soccer.
    /// </summary>
    public int TeamOf(Combatant c) => teams.TryGetValue(c, out int t) ? t : -1;

    /// <summary>Where a wizard spawns for the current party state.</summary>
    public void SpawnPointFor(Combatant c, out Vector3 pos, out Quaternion rot, int index = -1)
    {
        switch (State)
        {
            case PartyState.Lobby:
            {
                // A random stage spot is used when no index is given; modulo keeps a large index
                // in range.
                int i = index >= 0 ? index : UnityEngine.Random.Range(0, stageSpots.Length);
                var s = stageSpots[i % stageSpots.Length];
                pos = s.position; rot = s.rotation; return;
            }
            // Applies only when a soccer centre is set; otherwise Soccer falls through to the
            // default placement.
            case PartyState.Soccer when soccerCenter != null:
            {
                // Each team spawns on its own half, facing the centre.
                int team = c != null ? TeamOf(c) : 0;
                var ctr = soccerCenter.position;
                // Team 0 spawns 12 m toward -x and team 1 12 m toward +x, with up to 6 m of random
                // sideways spread and 0.6 m up.
                pos = ctr + new Vector3(team == 0 ? -12f : 12f, 0.6f, UnityEngine.Random.Range(-6f, 6f));
                rot = Quaternion.LookRotation(ctr - pos);
                return;
            }
            case PartyState.KnockOff: case PartyState.HotPotion: case PartyState.King: case PartyState.Shrinking:
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // In Shrinking the spawn radius stays 1 m inside the ring: with the ring at 4,
                // fighters appear 3 m out rather than in the fire.
                float r = State == PartyState.Shrinking ? Mathf.Min(6.5f, circleRadius - 1f) : 6.5f;
                pos = knockCenter.position + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r + Vector3.up * 0.5f;
                rot = Quaternion.LookRotation(knockCenter.position - pos);
                return;
            }
            case PartyState.Wild:
                pos = wildSpawn.position + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 4f + Vector3.up * 0.5f;
                rot = wildSpawn.rotation;
                return;
            default:
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Default: a random point on an 8 m circle around the world origin, facing inward.
                pos = new Vector3(Mathf.Cos(a) * 8f, 0.6f, Mathf.Sin(a) * 8f);
                rot = Quaternion.LookRotation(-pos.Flat());
                return;
            }
        }
    }

    /// <summary>
    /// Server only; a mode refused by Demo.Allowed reports the lock and changes nothing.
    /// </summary>
    public void StartMode(PartyState mode)
    {
        if (!IsServer) return;
        if (!Demo.Allowed(mode))
        {
            Demo.Locked(mode.ToString());
            return;
        }
        StopMode();
        ResetStats();
        // Must be written before any placement below, because SpawnPointFor reads State.
        state.Value = (int)mode;
        var players = Players();
        var fighters = Fighters();
        switch (mode)
        {
            case PartyState.Brawl:
                foreach (var c in fighters) { c.ResetForRound(); c.ResetScore(); }
                foreach (var c in players)
                {
                    c.SendHome();
                    c.GetComponent<PlayerNet>().DuelKitRpc(0);
                }
                // Only bots are placed here; players were sent home above.
                foreach (var b in fighters)
                    if (b.bot != null)
                    {
                        SpawnPointFor(b, out var p, out var r);
                        b.bot.Place(p, r);
                    }
                Announce("BRAWL!", "First to " + Combatant.KillsToWin + " knockouts wins  -  watch out for CHAOS!");
                // Brawl runs both the refill loop and the chaos loop; StopMode ends both.
                modeGame = StartCoroutine(BrawlRefills());
                chaosGame = StartCoroutine(ChaosLoop());
                break;

            case PartyState.Wild:
                // Places fighters on a 2.5 m circle at 45° steps: fighter 2 sits at 90°, and eight
                // fighters fill the circle.
                for (int i = 0; i < fighters.Count; i++)
                {
                    fighters[i].ResetForRound();
                    Vector3 off = Quaternion.Euler(0, i * 45f, 0) * new Vector3(0, 0, 2.5f);
                    Put(fighters[i], wildSpawn.position + off, wildSpawn.rotation);
                }
                Announce("Wild Lands", "Gather ingredients and brew together!");
                break;

            case PartyState.KnockOff:
            case PartyState.Shrinking:
            case PartyState.HotPotion:
                // One coroutine serves all three elimination modes and branches on the mode it
                // receives.
                modeGame = StartCoroutine(Elimination(mode));
                break;

            case PartyState.King:
                modeGame = StartCoroutine(KingOfTheHill());
                chaosGame = StartCoroutine(ChaosLoop());
                break;

            case PartyState.Soccer:
                modeGame = StartCoroutine(Soccer());
                break;
        }
    }

    /// <summary>
    /// Stops both coroutines and returns every piece of shared state to neutral: knockback, flags,
    /// alive set, points, teams, bomb, gravity, ring and team marks.
    /// </summary>
    void StopMode()
    {
        if (modeGame != null) StopCoroutine(modeGame);
        if (chaosGame != null) StopCoroutine(chaosGame);
        modeGame = chaosGame = null;
        Combatant.KnockbackScale = 1f;
        modeRunning = elimination = false;
        alive.Clear();
        // The MaxValue client id tells every client to leave spectator view.
        OutRpc(ulong.MaxValue, false);
        points.Clear();
        teams.Clear();
        SetBomb(null);
        GravityRpc(1f);
        RingRpc(0f);
        ClearMarksRpc();
        foreach (var b in BotWizard.AllBots) b.SetTeam(-1);
    }

    // --- fighter damage hooks ------------------------------------------------------

    /// <summary>Server: should this fighter use the mode's respawn handling?</summary>
    public bool InKnockOff(Combatant c) => IsServer && modeRunning && elimination && c != null && c.IsFighter;
    /// <summary>
    /// Unlike InKnockOff, this also covers non-elimination modes such as King of the Hill and
    /// Soccer.
    /// </summary>
    public bool HandlesRespawn(Combatant c) => IsServer && modeRunning && c != null && c.IsFighter;

    /// <summary>
    /// Removing the fighter from alive is what ends a round once one is left; a knocked-out
    /// player's client switches to spectator view.
    /// </summary>
    public void OnKnockedOut(Combatant c)
    {
        alive.Remove(c);
        if (c.isPlayer) OutRpc(c.OwnerClientId, true);
    }

    [Rpc(SendTo.Everyone)]
    void OutRpc(ulong client, bool on)
    {
        // The MaxValue id targets everyone; any other id affects only that client.
        if (client == ulong.MaxValue || client == NetworkManager.Singleton.LocalClientId)
            Spectator.SetOut(on);
    }

    /// <summary>
    /// Bots move through their own Place, and players through TeleportTo.
    /// </summary>
    void Put(Combatant c, Vector3 pos, Quaternion rot)
    {
        if (c == null) return;
        if (c.bot != null) c.bot.Place(pos, rot);
        else c.TeleportTo(pos, rot);
    }

    /// <summary>Rescue a stuck wizard: knocked-out ones go back to the spectator spot, in FFA they respawn.</summary>
    public void Rescue(Combatant c)
    {
        // Knocked-out fighters in elimination go to the spectator spot, fighters still alive in
        // elimination are left alone, and outside elimination a lethal hit sends them through the
        // normal respawn.
        if (elimination && !alive.Contains(c)) Put(c, spectatorSpot.position, spectatorSpot.rotation);
        else if (!elimination) c.Damage(9999f, null);          // FFA: just back to their post
    }

    public void OnFighterDied(Combatant c, Combatant killer)
    {
        // Only fighters in a running mode get placed back after dying.
        if (!IsServer || !modeRunning || !c.IsFighter) return;
        StartCoroutine(PutBack(c));
    }

    IEnumerator PutBack(Combatant c)
    {
        // After 0.5 s, waits until the fighter has respawned or despawned, then places it.
        yield return new WaitForSeconds(0.5f);
        yield return new WaitUntil(() => c == null || !c.IsSpawned || !c.Dead);
        // The mode may have ended while waiting, and BackToLobby has then placed the fighter
        // already.
        if (c == null || !modeRunning) yield break;
        if (elimination && !alive.Contains(c))
        {
            // Eliminated fighters land within about 2 m of the spectator spot so they do not stack
            // on one point.
            Put(c, spectatorSpot.position + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 2f, spectatorSpot.rotation);
            yield break;
        }
        SpawnPointFor(c, out var p, out var r);
        Put(c, p, r);
    }

    /// <summary>Hot Potion: hitting someone with a potion or walking into them passes the bomb.</summary>
    public void OnPotionHit(Combatant thrower, Combatant c)
    {
        // Passes only when the thrower holds the bomb and the target is a different fighter still
        // alive; PassBomb adds its own cooldown.
        if (!IsServer || State != PartyState.HotPotion || thrower == null || c == null) return;
        if (thrower == BombHolder && c != thrower && alive.Contains(c)) PassBomb(c);
    }

    // --- BRAWL ----------------------------------------------------------------------

    IEnumerator BrawlRefills()
    {
        // Refills every 20 s. The loop never exits on its own, so StopMode is what ends it.
        float refill = Time.time + 20f;  
        while (true)
        {
            yield return new WaitForSeconds(0.5f);
            Combatant leader = null;
            foreach (var c in Fighters())
                if (leader == null || c.Kills > leader.Kills) leader = c;
            Hud("BRAWL  -  first to " + Combatant.KillsToWin + " knockouts",
                leader != null && leader.Kills > 0 ? "Leader: " + leader.Name + " (" + leader.Kills + ")" : "Knock someone out!");
            if (Time.time > refill)
            {
                refill = Time.time + 20f;
                foreach (var c in Players()) c.GetComponent<PlayerNet>().DuelKitRpc(1);
                NoticeRpc(new FixedString128Bytes("Potion refill!"));
            }
        }
    }

    // --- ELIMINATION (KnockOff / Shrinking / HotPotion) -------------------------------

    /// <summary>Last wizard(s) standing wins a round; three rounds, most wins takes it all.</summary>
    IEnumerator Elimination(PartyState mode)
    {
        // Set at the start so HandlesRespawn and InKnockOff apply for the whole match.
        modeRunning = true;
        elimination = true;
        wins.Clear();
        foreach (var c in Players()) c.GetComponent<PlayerNet>().DuelKitRpc(3);
        string title = mode == PartyState.KnockOff ? "Knock-Off"
            : mode == PartyState.Shrinking ? "Shrinking Circle" : "Hot Potion";
        string how = mode == PartyState.KnockOff ? "Blast everyone off the platform! Last wizard standing wins"
            : mode == PartyState.Shrinking ? "The ring of fire closes in - stay inside and push the others out!"
            : "Got the hot potion? Hit someone with a potion (or touch them) before it explodes!";

        for (int round = 1; round <= KnockRounds; round++)
        {
            // The fighter list is read again each round, so bots added between rounds take part.
            var f = Fighters();
            alive.Clear();
            circleRadius = 9.5f;
            for (int i = 0; i < f.Count; i++)
            {
                var c = f[i];
                // Spaces fighters evenly on a 6.5 m circle, so four fighters stand at 0°, 90°,
                // 180° and 270°; Max(1, …) avoids dividing by zero when the list is empty.
                float a = i * Mathf.PI * 2f / Mathf.Max(1, f.Count);
                var p = knockCenter.position + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 6.5f + Vector3.up * 0.4f;
                c.ResetForRound();
                Put(c, p, Quaternion.LookRotation(knockCenter.position - p));
                if (round > 1 && c.isPlayer)
                    c.GetComponent<PlayerNet>().DuelKitRpc(4);                 // fresh potions
                if (c.isPlayer) OutRpc(c.OwnerClientId, false);
                alive.Add(c);
            }
            Announce(title + "  -  Round " + round, how);
            // A 1.5 s grace period before the bomb is handed out and the ring starts closing.
            yield return new WaitForSeconds(1.5f);

            if (mode == PartyState.HotPotion)
            {
                SetBomb(RandomAlive());
                // The first fuse of a round lasts 12–18 s.
                bombFuseEnd = Time.time + UnityEngine.Random.Range(12f, 18f);
            }
            float refill = Time.time + 6f;
            float shrinkStart = Time.time;
            float nextHud = 0f;
            float nextBurn = 0f;
            // The fighter count at the round start decides the end: from two or more fighters the
            // round ends with one left, and a solo fighter plays until knocked out; with none the
            // loop is skipped.
            int total = alive.Count;
            while (total > 1 ? alive.Count > 1 : alive.Count > 0)
            {
                // anyone who falls off is knocked out; spectators go back to their spot
                foreach (var c in Fighters())
                    if (!c.Dead && c.transform.position.y < knockCenter.position.y + knockKillY)
                    {
                        // A fighter still alive who falls is killed through Damage; eliminated
                        // fighters who fall are put back near the spectator spot.
                        if (alive.Contains(c)) c.Damage(9999f, null);
                        else Put(c, spectatorSpot.position + VecExt.Flat(UnityEngine.Random.insideUnitSphere) * 2f, spectatorSpot.rotation);
                    }

                if (mode == PartyState.Shrinking)
                {
                    // Lerp clamps its factor, so the ring shrinks from 9.5 to 2.5 over 40 s and
                    // then stays put: at 20 s it is 6.0.
                    circleRadius = Mathf.Lerp(9.5f, 2.5f, (Time.time - shrinkStart) / 40f);
                    RingRpc(circleRadius);
                    // outside the ring = fire
                    if (Time.time > nextBurn)
                    {
                        // Every 0.5 s, each living fighter horizontally outside the ring takes 7
                        // damage and 1 s of burning.
                        nextBurn = Time.time + 0.5f;
                        foreach (var c in Fighters())
                            if (alive.Contains(c) && !c.Dead)
                            {
                                var d = c.transform.position - knockCenter.position; d.y = 0;
                                if (d.magnitude > circleRadius) { c.Damage(7f, null); c.AddEffect(EffectType.Burn, 1f); }
                            }
                    }
                }
                if (mode == PartyState.HotPotion) HotPotionTick();

                if (Time.time > refill)
                {
                    refill = Time.time + 6f;
                    foreach (var c in Players())
                        if (alive.Contains(c)) c.GetComponent<PlayerNet>().DuelKitRpc(4);
                }
                if (Time.time > nextHud)
                {
                    nextHud = Time.time + 0.5f;
                    string extra = mode == PartyState.HotPotion && BombHolder != null
                        ? "Hot potion: " + BombHolder.Name + "  (" + Mathf.CeilToInt(Mathf.Max(0, bombFuseEnd - Time.time)) + ")"
                        : alive.Count + " wizards left";
                    Hud(title + "  -  Round " + round + "/" + KnockRounds, extra);
                }
                yield return new WaitForSeconds(0.1f);
            }
            // The bomb and ring are cleared before the winner banner so neither lingers between
            // rounds.
            SetBomb(null);
            RingRpc(0f);

            string winner = "Nobody";
            // Every survivor earns a round win; with several survivors the banner names the last
            // one iterated, and with none it reads "Nobody".
            foreach (var c in alive)
            {
                winner = c.Name;
                c.Reward("knockoff_win", 1);
                wins[c] = wins.TryGetValue(c, out int w) ? w + 1 : 1;
            }
            Announce(winner + " wins round " + round + "!", Standings(wins));
            yield return new WaitForSeconds(3.5f);
        }

        // Most round wins takes the title; best starts at 0 and the strict > means a tie goes to
        // whoever comes first in dictionary order.
        Combatant champ = null; int best = 0;
        foreach (var kv in wins) if (kv.Key != null && kv.Value > best) { best = kv.Value; champ = kv.Key; }
        Announce((champ != null ? champ.Name : "Nobody") + " is the " + title + " champion!", Standings(wins));
        WinSoundRpc();
        if (champ != null) Celebrate(new[] { champ });
        ShowAwards();
        // Gives 7 s for the banners and awards; modeRunning is cleared before BackToLobby so
        // pending PutBack coroutines bail out.
        yield return new WaitForSeconds(7f);
        modeRunning = false;
        BackToLobby();
    }

    /// <summary>
    /// Returns null when no living fighter remains in the alive set.
    /// </summary>
    Combatant RandomAlive()
    {
        var list = new List<Combatant>(alive);
        list.RemoveAll(c => c == null || c.Dead);
        return list.Count > 0 ? list[UnityEngine.Random.Range(0, list.Count)] : null;
    }

    // ---------- hot potion --------------------------------------------------------

    void HotPotionTick()
    {
        // If the holder is gone, dead or out, a new holder is drawn while two or more remain, with
        // at least 8 s on the fuse: 2 s left becomes 8 s.
        if (BombHolder == null || BombHolder.Dead || !alive.Contains(BombHolder))
        {
            if (alive.Count > 1) { SetBomb(RandomAlive()); bombFuseEnd = Mathf.Max(bombFuseEnd, Time.time + 8f); }
            return;
        }
        // touching the holder passes it on (throwing a potion at them also passes it,
        // see OnPotionHit)
        if (Time.time - lastPass > 1f)
            foreach (var c in alive)
            {
                if (c == BombHolder || c.Dead) continue;
                if (Vector3.Distance(c.transform.position, BombHolder.transform.position) < 1.6f) { PassBomb(c); break; }
            }
        // At fuse end, fighters within 6 m are thrown outward, the holder is launched and killed,
        // and a new 10–16 s fuse is set. The next tick finds no holder and draws a new one.
        if (Time.time >= bombFuseEnd)
        {
            var holder = BombHolder;
            var p = holder.transform.position;
            holder.PlayFx(PotionType.MegaWobble, p + Vector3.up);
            foreach (var c in Fighters())
                if (c != holder && !c.Dead)
                {
                    var d = c.transform.position - p;
                    if (d.magnitude < 6f) c.Knockback(d.normalized * 10f + Vector3.up * 8f, true);
                }
            holder.Knockback(Vector3.up * 18f + UnityEngine.Random.insideUnitSphere * 6f, true); // flung away
            SetBomb(null);
            NoticeRpc(new FixedString128Bytes("BOOM! " + holder.Name + " exploded!"));
            holder.Damage(9999f, null);
            bombFuseEnd = Time.time + UnityEngine.Random.Range(10f, 16f);
        }
    }

    /// <summary>
    /// The 0.6 s cooldown is shared by touch passes and potion-hit passes, so the bomb cannot
    /// bounce straight back.
    /// </summary>
    void PassBomb(Combatant to)
    {
        if (Time.time - lastPass < 0.6f) return;
        lastPass = Time.time;
        SetBomb(to);
    }

    /// <summary>
    /// ulong.MaxValue marks "no holder", and "no owning client" for bots.
    /// </summary>
    void SetBomb(Combatant c)
    {
        BombHolder = c;
        BombRpc(c != null ? c.NetworkObjectId : ulong.MaxValue, c != null && c.isPlayer ? c.OwnerClientId : ulong.MaxValue);
    }

    // --- KING OF THE HILL ------------------------------

    IEnumerator KingOfTheHill()
    {
        // Ends after 90 s, or as soon as someone reaches 25 points.
        modeRunning = true;
        points.Clear();
        foreach (var c in Fighters()) { c.ResetForRound(); SpawnPointFor(c, out var p, out var r); Put(c, p, r); points[c] = 0; }
        foreach (var c in Players()) c.GetComponent<PlayerNet>().DuelKitRpc(0);
        Announce("King of the Hill", "Stand ALONE on the glowing centre to score. First to 25!");
        RingRpc(-2.5f);  
        float end = Time.time + 90f, refill = Time.time + 15f;
        Combatant leader = null;
        while (Time.time < end)
        {
            yield return new WaitForSeconds(0.5f);
            Combatant onHill = null;
            int count = 0;
            foreach (var c in Fighters())
                if (!c.Dead)
                {
                    // Fighters who fall below the kill height are killed here as well.
                    if (c.transform.position.y < knockCenter.position.y + knockKillY) { c.Damage(9999f, null); continue; }
                    var d = c.transform.position - knockCenter.position; d.y = 0;
                    // Counts as on the hill within 2.6 m horizontally and 2 m vertically of the
                    // centre.
                    if (d.magnitude < 2.6f && Mathf.Abs(c.transform.position.y - knockCenter.position.y) < 2f)
                    { onHill = c; count++; }
                }
            // Scores only when exactly one fighter is on the hill: 0.5 points per 0.5 s tick means
            // 25 points take 25 s of standing alone.
            if (count == 1 && onHill != null)
            {
                points.TryGetValue(onHill, out float v);
                points[onHill] = v + 0.5f;          // 0.5 points per 0.5s tick
                if (points[onHill] >= 25f) break;
            }
            // The leader is the fighter with the most points, and stays null while nobody has
            // scored.
            leader = null; float bp = 0;
            foreach (var kv in points)
                if (kv.Key != null && kv.Value > bp) { bp = kv.Value; leader = kv.Key; }
            Hud("King of the Hill  -  " + Mathf.CeilToInt(end - Time.time) + "s  -  " +
                (count == 1 ? onHill.Name + " is King!" : count == 0 ? "The hill is free!" : "CONTESTED!"),
                Top3());
            if (Time.time > refill)
            {
                refill = Time.time + 15f;
                foreach (var c in Players()) c.GetComponent<PlayerNet>().DuelKitRpc(1);
            }
        }
        RingRpc(0f);
        if (leader != null) leader.Reward("knockoff_win", 1);
        Announce((leader != null ? leader.Name : "Nobody") + " is the King of the Hill!", Top3());
        WinSoundRpc();
        if (leader != null) Celebrate(new[] { leader });
        ShowAwards();
        yield return new WaitForSeconds(7f);
        modeRunning = false;
        BackToLobby();
    }

    // --- WIZARD SOCCER -------------------------------------------------------------

    IEnumerator Soccer()
    {
        // Each match starts with fresh teams and a 0–0 score.
        modeRunning = true;
        teams.Clear();
        teamScore = new int[2];
        var fighters = Fighters();
        for (int i = 0; i < fighters.Count; i++)
        {
            var c = fighters[i];
            // Teams alternate in Fighters order: 3 players and 1 bot become red, blue, red, blue.
            teams[c] = i % 2;
            if (c.bot != null) c.bot.SetTeam(i % 2);
            MarkRpc(c.NetworkObjectId, i % 2);
            c.ResetForRound();
        }
        foreach (var c in Players()) c.GetComponent<PlayerNet>().DuelKitRpc(3);
        Announce("Wizard Soccer", "Push the potion ball into the other goal - run into it or blast it with gust potions! First to 3");
        ResetSoccer(fighters);
        float end = Time.time + 150f;
        float refill = Time.time + 8f;
        var kickCooldown = new Dictionary<Combatant, float>();
        var lastP = new Dictionary<Combatant, Vector3>();
        // Ends after 150 s, or when either team reaches 3 goals.
        while (Time.time < end && teamScore[0] < 3 && teamScore[1] < 3)
        {
            // 0.05 s ticks; player speed is estimated from the position change over one tick.
            yield return new WaitForSeconds(0.05f);
            var ball = SoccerBall.I;
            if (ball == null) continue;

            // kicking: bump into the ball (with some of your own run-up added in)
            foreach (var c in Players())
            {
                var pp = c.transform.position;
                // Speed reads zero on a player's first tick; positions are recorded before the
                // death check so the history stays current.
                var v = lastP.TryGetValue(c, out var prev) ? (pp - prev) / 0.05f : Vector3.zero;
                lastP[c] = pp;
                if (c.Dead) continue;
                var d = ball.transform.position - pp; float dy = d.y; d.y = 0;
                // Kicks when horizontally within the ball radius plus 0.7 m and the ball is
                // between 1 m below and 2.2 m above the player.
                if (d.magnitude < ball.Radius + 0.7f && dy < 2.2f && dy > -1f)
                {
                    // Each player can kick at most once every 0.3 s.
                    if (kickCooldown.TryGetValue(c, out float cd) && Time.time <= cd) continue;
                    kickCooldown[c] = Time.time + 0.3f;
                    // Running at 5 m/s gives 7 + 4.5 = 11.5 along the push direction, plus 3
                    // upward.
                    ball.Kick(d.normalized * (7f + v.magnitude * 0.9f) + Vector3.up * 3f);
                }
            }
            // A non-negative result is the index of the team that scored.
            int scoredFor = ball.GoalCheck(GoalFor(0), GoalFor(1));
            if (scoredFor >= 0)
            {
                teamScore[scoredFor]++;
                Announce((scoredFor == 0 ? "RED" : "BLUE") + " SCORES!", "Red " + teamScore[0] + "  :  " + teamScore[1] + " Blue");
                WinSoundRpc();
                // Pauses 2.5 s, then resets the ball and everyone's positions; the pause counts
                // against the 150 s.
                yield return new WaitForSeconds(2.5f);
                ResetSoccer(Fighters());
            }
            // the ball falls off the ends - pop it back
            if (ball.transform.position.y < (soccerCenter != null ? soccerCenter.position.y : 0) - 8f)
                ball.ResetTo(soccerCenter.position + Vector3.up * 3f);

            if (Time.time > refill)
            {
                refill = Time.time + 8f;
                foreach (var p in Players()) p.GetComponent<PlayerNet>().DuelKitRpc(4);
            }
            Hud("Wizard Soccer  -  " + Mathf.CeilToInt(end - Time.time) + "s",
                "RED " + teamScore[0] + "  :  " + teamScore[1] + " BLUE");
        }
        // An equal score gives -1, which matches no team, so nobody is rewarded or celebrated.
        int winner = teamScore[0] == teamScore[1] ? -1 : (teamScore[0] > teamScore[1] ? 0 : 1);
        Announce(winner < 0 ? "It's a draw!" : (winner == 0 ? "RED" : "BLUE") + " TEAM WINS!",
            "Red " + teamScore[0] + "  :  " + teamScore[1] + " Blue");
        foreach (var kv in teams) if (kv.Value == winner && kv.Key != null) kv.Key.Reward("knockoff_win", 1);
        WinSoundRpc();
        if (winner >= 0)
        {
            var won = new List<Combatant>();
            foreach (var kv in teams) if (kv.Value == winner && kv.Key != null) won.Add(kv.Key);
            Celebrate(won);
        }
        ShowAwards();
        yield return new WaitForSeconds(7f);
        modeRunning = false;
        BackToLobby();
    }

    /// <summary>
    /// Puts the ball back 3 m above the pitch centre and every given fighter on its team's half.
    /// </summary>
    void ResetSoccer(List<Combatant> fighters)
    {
        if (SoccerBall.I != null) SoccerBall.I.ResetTo(soccerCenter.position + Vector3.up * 3f);
        foreach (var c in fighters) { SpawnPointFor(c, out var p, out var r); Put(c, p, r); }
    }

    // --- UI RELATED RPC's ------------------------------------------------------

    [Rpc(SendTo.Everyone)]
    void AnnounceRpc(FixedString64Bytes title, FixedString128Bytes sub)
    {
        // Each client shows the banner and plays the bell.
        PlayerHUD.Banner(title.ToString(), sub.ToString(), new Color(1f, 0.75f, 0.35f));
        SoundFX.Play2D(SoundFX.Bell, 0.6f);
    }

    [Rpc(SendTo.Everyone)]
    void HudRpc(FixedString128Bytes line, FixedString128Bytes sub)
    {
        // Stores the HUD mode text and the time it arrived; modes send it about every 0.5 s.
        PlayerHUD.ModeLine = line.ToString();
        PlayerHUD.ModeSub = sub.ToString();
        PlayerHUD.ModeLineTime = Time.time;
    }

    [Rpc(SendTo.Everyone)]
    void NoticeRpc(FixedString128Bytes text)
    {
        PlayerHUD.Toast(text.ToString(), new Color(1f, 0.8f, 0.4f));
    }

    [Rpc(SendTo.Everyone)]
    void WinSoundRpc()
    {
        SoundFX.Play2D(SoundFX.Win, 0.8f);
    }

    [Rpc(SendTo.Everyone)]
    void ChaosRpc(FixedString64Bytes name)
    {
        PlayerHUD.Announce("CHAOS: " + name.ToString(), new Color(1f, 0.4f, 0.7f));
        ScreenFX.Shake(0.4f);
    }

    /// <summary>
    /// Not sent to the server, which launched its own copy with the last argument true.
    /// </summary>
    [Rpc(SendTo.NotServer)]
    void ChaosBoltRpc(Vector3 from, Vector3 dir) => SpellBolt.Launch(Spell.Meteor, null, from, dir, false);
    [Rpc(SendTo.NotServer)]
    void ChaosPotionRpc(int type, Vector3 from, Vector3 v) => ThrownPotion.Launch((PotionType)type, null, from, v, false);

    [Rpc(SendTo.Everyone)]
    void GravityRpc(float scale)
    {
        // Sets both the controller's scale and the physics gravity, so players and rigidbodies are
        // affected alike.
        FirstPersonController.GravityScale = scale;
        Physics.gravity = new Vector3(0, -9.81f * scale, 0);
    }

    [Rpc(SendTo.Everyone)]
    void BombRpc(ulong objectId, ulong ownerClient)
    {
        PartyVisuals.SetBomb(objectId, ownerClient);
    }
    [Rpc(SendTo.Everyone)]
    void RingRpc(float radius)
    {
        // The ring is always centred on knockCenter; only the radius varies.
        PartyVisuals.SetRing(knockCenter.position, radius);
    }
    [Rpc(SendTo.Everyone)]
    void MarkRpc(ulong objectId, int team)
    {
        PartyVisuals.SetTeam(objectId, team);
    }

    [Rpc(SendTo.Everyone)]
    void ClearMarksRpc()
    {
        PartyVisuals.ClearTeams();
    }

    // --- small UI helpers ------------------------------------------------------

    string Standings(Dictionary<Combatant, int> w)
    {
        // Lists each fighter's round wins in dictionary order.
        var parts = new List<string>();
        foreach (var kv in w) if (kv.Key != null) parts.Add(kv.Key.Name + " " + kv.Value);
        return string.Join("   ·   ", parts);
    }

    void Announce(string title, string sub)
    {
        // Cut to 60 and 120 characters to fit the fixed-size RPC strings: a 130-character subtitle
        // loses its last 10.
        AnnounceRpc(new FixedString64Bytes(title.Length > 60 ? title.Substring(0, 60) : title),
                    new FixedString128Bytes(sub.Length > 120 ? sub.Substring(0, 120) : sub));
    }
    void Hud(string line, string sub)
    {
        // Both lines are cut to 120 characters to fit the fixed 128-byte strings.
        HudRpc(new FixedString128Bytes(line.Length > 120 ? line.Substring(0, 120) : line),
               new FixedString128Bytes(sub.Length > 120 ? sub.Substring(0, 120) : sub));
    }

}
