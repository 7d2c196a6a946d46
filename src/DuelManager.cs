/*
 * Runs one-on-one duels on the server and mirrors each player's own duel status into static fields
 * on that player's client. A challenge goes through ChallengeRpc, which records a pending request
 * keyed by the target and prompts the target. The target's Y/N answer returns through AnswerRpc,
 * which claims a free arena and calls StartDuel. Each death reported to OnDeath scores a round and
 * starts either NextRound or EndDuel as a coroutine; falling below the arena's killY, giving up
 * and disconnecting feed into the same paths. The per-duel flags roundOver and ending keep a round
 * or a duel from being scored or closed twice while a coroutine is waiting.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Server-authoritative duels.  Any player can challenge another;
/// on accept, both are moved into a free DuelArena and fight first-to-3
/// rounds while Elo updates.  Giving up or leaving forfeits the duel.
/// </summary>
public class DuelManager : NetworkBehaviour
{
    /// <summary>
    /// Duel.arena indexes this array, and an arena counts as busy while any entry in duels holds
    /// its index.
    /// </summary>
    public DuelArena[] arenas;
    public const int WinsNeeded = 3;

    public static DuelManager I;
    /// <summary>
    /// These statics are the local client's view. The prompt fields are set by PromptRpc and
    /// cleared by Answer, by the 15-second timeout in Update, or on despawn. The remaining fields
    /// are overwritten by each StateRpc.
    /// </summary>
    public static string PromptFrom;       // locally displayed "X challenges you"
    public static float PromptTime = -99f;
    public static ulong PromptFromId;
    public static bool InMyDuel;
    public static string Opponent = "";
    public static int MyScore, TheirScore, Round;
    public static string ArenaName = "";

    /// <summary>
    /// a and b are client ids and sa and sb are their round wins. roundOver is true from a scored
    /// death until the next ResetRound, and ending is true from the moment EndDuel starts.
    /// </summary>
    class Duel
    {
        public int arena;
        public ulong a, b;
        public int sa, sb;
        public int round = 1;
        public bool roundOver;
        public bool ending;
    }

    readonly List<Duel> duels = new List<Duel>();
    /// <summary>
    /// Keyed by the challenged client, so a second challenge to the same target replaces the first
    /// one. The value holds the challenger and the server time.
    /// </summary>
    readonly Dictionary<ulong, (ulong from, float t)> pending = new Dictionary<ulong, (ulong from, float t)>();

    void Awake() { I = this; }

    public override void OnNetworkSpawn()
    {
        if (IsServer)
            NetworkManager.OnClientDisconnectCallback += OnLeft;
    }
    public override void OnNetworkDespawn()
    {
        if (IsServer && NetworkManager != null)
            NetworkManager.OnClientDisconnectCallback -= OnLeft;
        InMyDuel = false;
        PromptFrom = null;
        duels.Clear();
    }

    /// <summary>
    /// A linear scan is enough because a player can be in only one duel: ChallengeRpc and AnswerRpc
    /// reject anyone already found here.
    /// </summary>
    Duel Find(ulong id)
    {
        foreach (var d in duels) if (d.a == id || d.b == id) return d;
        return null;
    }
    public bool InDuel(Combatant c)
    {
        // Only the server ever fills duels, so this is false on every client.
        return IsServer && c != null && c.isPlayer && c.IsSpawned && Find(c.OwnerClientId) != null;
    }
    /// <summary>
    /// Returns the lowest unused index, or -1 when all arenas are taken. For example, with three
    /// arenas and duels on 0 and 2, it returns 1.
    /// </summary>
    int FreeArena()
    {
        for (int i = 0; i < arenas.Length; i++)
        {
            bool used = false;
            foreach (var d in duels) if (d.arena == i) used = true;
            if (!used) return i;
        }
        return -1;
    }
    Combatant Player(ulong id)
    {
        // Null for a disconnected client or one without a player object, and callers rely on this
        // to skip an absent fighter.
        return NetworkManager.ConnectedClients.TryGetValue(id, out var c) && c.PlayerObject
            ? c.PlayerObject.GetComponent<Combatant>()
            : null;
    }
    string NameOf(ulong id)
    {
        var c = Player(id);
        return c != null ? c.Name : "Someone";
    }

    // ---- client → server ----

    public void Challenge(ulong target) { ChallengeRpc(target); }
    public void Answer(bool yes)
    {
        // Does nothing without a prompt. The prompt is cleared locally right after sending, so a
        // key held down cannot answer twice.
        if (PromptFrom == null) return;
        AnswerRpc(PromptFromId, yes);
        PromptFrom = null;
    }
    public void GiveUp() { GiveUpRpc(); }

    void Update()
    {
        // Locally displayed challenge prompt.
        if (PromptFrom != null && Time.time - PromptTime > 15f)
            PromptFrom = null;
        // Answer keys are ignored while a menu is open, and Y is checked before N.
        if (PromptFrom != null && !FirstPersonController.MenuOpen && (Input.GetKeyDown(KeyCode.Y) || Pad.YesDown)) Answer(true);
        else if (PromptFrom != null && !FirstPersonController.MenuOpen && (Input.GetKeyDown(KeyCode.N) || Pad.NoDown)) Answer(false);

        // Server: a fighter who slips off the ring loses the round.
        if (!IsServer) return;
        foreach (var d in duels.ToArray())
        {
            // Duels between rounds or already ending are skipped, so a fighter still below killY
            // during the pause is not killed again.
            if (d.roundOver || d.ending) continue;
            float kill = arenas[d.arena].killY;
            var A = Player(d.a);
            var B = Player(d.b);
            // The opponent is passed as the damage source for the forced kill.
            if (A != null && !A.Dead && A.transform.position.y < kill) A.Damage(9999, B);
            if (B != null && !B.Dead && B.transform.position.y < kill) B.Damage(9999, A);
        }
    }

    [Rpc(SendTo.Server)]
    void ChallengeRpc(ulong target, RpcParams p = default)
    {
        ulong from = p.Receive.SenderClientId;
        // A self-challenge or an unknown target is dropped without a message.
        if (from == target || Player(target) == null) return;
        if (Find(from) != null) { Msg(from, "You are already in a duel."); return; }
        if (Find(target) != null) { Msg(from, NameOf(target) + " is already in a duel."); return; }
        // This is only an early notice; AnswerRpc checks again because arenas may fill before the
        // answer arrives.
        if (FreeArena() < 0) { Msg(from, "All duel arenas are busy, try again in a moment."); return; }
        pending[target] = (from, Time.time);
        PromptRpc(NameOf(from), from, RpcTarget.Single(target, RpcTargetUse.Temp));
        Msg(from, "Challenge sent to " + NameOf(target) + "!");
    }

    [Rpc(SendTo.Server)]
    void AnswerRpc(ulong from, bool yes, RpcParams p = default)
    {
        ulong to = p.Receive.SenderClientId;
        // An answer counts only if the answerer's pending entry names this same challenger and is
        // at most 20 seconds old. The client's prompt already expires at 15 seconds.
        if (!pending.TryGetValue(to, out var req) || req.from != from || Time.time - req.t > 20f)
            return;
        // The request is removed before the remaining checks, so it is used up once whatever
        // happens next.
        pending.Remove(to);
        if (Player(from) == null) return;
        if (!yes) { Msg(from, NameOf(to) + " declined your duel."); return; }
        // If either side entered another duel in the meantime, the acceptance is dropped without a
        // message.
        if (Find(to) != null || Find(from) != null) return;
        int arena = FreeArena();
        if (arena < 0)
        {
            Msg(from, "All duel arenas are busy."); Msg(to, "All duel arenas are busy.");
            return;
        }
        StartDuel(arena, from, to);
    }

    [Rpc(SendTo.Server)]
    void GiveUpRpc(RpcParams p = default)
    {
        var d = Find(p.Receive.SenderClientId);
        if (d == null || d.ending) return;
        // The player who did not give up is passed as the winner.
        ulong other = d.a == p.Receive.SenderClientId ? d.b : d.a;
        StartCoroutine(EndDuel(d, other, NameOf(p.Receive.SenderClientId) + " gave up"));
    }

    void OnLeft(ulong id)
    {
        // Only requests where the leaver was the target are removed. A request the leaver sent is
        // later dropped by AnswerRpc's Player(from) check.
        pending.Remove(id);
        var d = Find(id);
        if (d == null || d.ending) return;
        ulong other = d.a == id ? d.b : d.a;
        StartCoroutine(EndDuel(d, other, "the other player left"));
    }

    // ---- server flow ----

    void StartDuel(int arena, ulong a, ulong b)
    {
        var d = new Duel { arena = arena, a = a, b = b };
        duels.Add(d);
        // Loadout codes used: 0 at duel start, 1 on later rounds, 2 at the end.
        foreach (ulong id in new[] { a, b })
        {
            var fighter = Player(id);
            if (fighter != null) fighter.GetComponent<PlayerNet>().DuelKitRpc(0);
        }
        FeedAllRpc(NameOf(a) + " vs " + NameOf(b) + "  -  1v1 in the " + arenas[arena].arenaName + "!");
        ResetRound(d, "Round 1");
    }

    void ResetRound(Duel d, string banner)
    {
        d.roundOver = false;
        var A = Player(d.a);
        var B = Player(d.b);
        var arena = arenas[d.arena];
        if (A != null)
        {
            A.ResetForRound();
            A.TeleportTo(arena.spawnA.position, arena.spawnA.rotation);
            if (d.round > 1) A.GetComponent<PlayerNet>().DuelKitRpc(1);
        }
        if (B != null)
        {
            B.ResetForRound();
            B.TeleportTo(arena.spawnB.position, arena.spawnB.rotation);
            if (d.round > 1) B.GetComponent<PlayerNet>().DuelKitRpc(1);
        }
        SendState(d, banner, true);
    }

    /// <summary>
    /// Each fighter gets the other's name with their own score first. For example, with sa=2 and
    /// sb=1, a sees 2:1 and b sees 1:2.
    /// </summary>
    void SendState(Duel d, string banner, bool active)
    {
        string arena = arenas[d.arena].arenaName;
        if (Player(d.a) != null)
            StateRpc(NameOf(d.b), d.sa, d.sb, d.round, arena, banner, active,
                RpcTarget.Single(d.a, RpcTargetUse.Temp));
        if (Player(d.b) != null)
            StateRpc(NameOf(d.a), d.sb, d.sa, d.round, arena, banner, active,
                RpcTarget.Single(d.b, RpcTargetUse.Temp));
    }

    /// <summary>Called by Combatant when someone in a duel dies.</summary>
    public void OnDeath(Combatant victim)
    {
        var d = Find(victim.OwnerClientId);
        if (d == null || d.roundOver || d.ending) return;
        d.roundOver = true;
        bool aDied = victim.OwnerClientId == d.a;
        // Example: if a dies with sa=1 and sb=2, sb becomes 3, which reaches WinsNeeded, so
        // EndDuel runs with b as the winner.
        if (aDied) d.sb++; else d.sa++;
        ulong winner = aDied ? d.b : d.a;

        if (Mathf.Max(d.sa, d.sb) >= WinsNeeded)
            StartCoroutine(EndDuel(d, winner, null));
        else
            StartCoroutine(NextRound(d, winner));
    }

    IEnumerator NextRound(Duel d, ulong roundWinner)
    {
        SendState(d, NameOf(roundWinner) + " wins round " + d.round + "!", true);
        yield return new WaitForSeconds(3.4f);
        // A give-up or disconnect during the 3.4-second wait sets ending, and the next round is
        // then not started.
        if (!duels.Contains(d) || d.ending) yield break;
        d.round++;
        ResetRound(d, "Round " + d.round);
    }

    IEnumerator EndDuel(Duel d, ulong winner, string reason)
    {
        d.ending = true;
        ulong loser = winner == d.a ? d.b : d.a;
        string result = NameOf(winner) + " wins the duel!";
        // Sent as still active so clients show the result banner during the 4-second wait.
        SendState(d, result, true);
        int scoreWin = winner == d.a ? d.sa : d.sb;
        int scoreLose = winner == d.a ? d.sb : d.sa;
        FeedAllRpc(NameOf(winner) + " beat " + NameOf(loser) + " " + scoreWin + ":" + scoreLose
                   + (reason != null ? " (" + reason + ")" : ""));
        var wa = Player(winner);
        var la = Player(loser);
        if (wa != null) wa.Reward("duel_win", 1);
        // A missing player's rating defaults to 1000, and each side is sent the other's rating.
        int wElo = wa != null ? wa.GetComponent<PlayerNet>().Elo : 1000;
        int lElo = la != null ? la.GetComponent<PlayerNet>().Elo : 1000;
        if (wa != null) wa.GetComponent<PlayerNet>().DuelResultRpc(true, lElo);
        if (la != null) la.GetComponent<PlayerNet>().DuelResultRpc(false, wElo);

        yield return new WaitForSeconds(4f);
        // Only players still connected get the end loadout, a reset and a trip home.
        foreach (ulong id in new[] { d.a, d.b })
        {
            var c = Player(id);
            if (c == null) continue;
            c.GetComponent<PlayerNet>().DuelKitRpc(2);
            c.ResetForRound();
            c.SendHome();
        }
        // The empty banner makes StateRpc skip the banner and sound, while active=false clears
        // InMyDuel.
        SendState(d, "", false);
        // The duel is removed last, so its arena stays busy until the players have been sent home.
        duels.Remove(d);
    }

    void Msg(ulong id, string text)
    {
        MsgRpc(text, RpcTarget.Single(id, RpcTargetUse.Temp));
    }

    // ---- RPCs ----

    [Rpc(SendTo.SpecifiedInParams)]
    void PromptRpc(FixedString64Bytes from, ulong fromId, RpcParams p)
    {
        PromptFrom = from.ToString();
        PromptFromId = fromId;
        PromptTime = Time.time;
        SoundFX.Play2D(SoundFX.Bell, 0.6f);
    }

    [Rpc(SendTo.SpecifiedInParams)]
    void MsgRpc(FixedString128Bytes text, RpcParams p)
    {
        PlayerHUD.Toast(text.ToString(), new Color(1f, 0.85f, 0.5f));
    }

    [Rpc(SendTo.Everyone)]
    void FeedAllRpc(FixedString128Bytes text)
    {
        PlayerHUD.Feed(text.ToString());
    }

    [Rpc(SendTo.SpecifiedInParams)]
    void StateRpc(FixedString64Bytes opponent, int mine, int theirs, int round, FixedString64Bytes arena,
                  FixedString64Bytes banner, bool active, RpcParams p)
    {
        InMyDuel = active;
        Opponent = opponent.ToString();
        MyScore = mine;
        TheirScore = theirs;
        Round = round;
        ArenaName = arena.ToString();
        string tag = banner.ToString();
        if (tag.Length > 0)
        {
            PlayerHUD.Banner(tag,
                "You " + mine + " : " + theirs + " " + Opponent + "   ·   first to " + WinsNeeded,
                new Color(1f, 0.75f, 0.35f));
            // Only banners starting with "Round" ring the bell; "X wins round 2!" and duel results
            // play the win sound.
            SoundFX.Play2D(tag.StartsWith("Round") ? SoundFX.Bell : SoundFX.Win, 0.7f);
        }
    }
}
