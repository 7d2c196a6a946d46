/*
 * Lists a host's party publicly through Unity Lobby, browses other open parties, and runs a
 * friends list with presence through Unity Friends. Awake publishes the single instance as I.
 * Update drives the timed upkeep: a heartbeat for the host's listing every 15 s, the live player
 * count and mode at most every 3 s when it changes, presence every 5 s when it changes, and a
 * friends refresh every 30 s. Lobby upkeep starts only after AdvertiseLobby sets myLobbyId, and
 * friend work only after InitFriends sets FriendsReady. Results are exposed as public lists and
 * status strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Friends;
using Unity.Services.Friends.Exceptions;
using Unity.Services.Friends.Models;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using UnityEngine;

/// Online services:
///  - PUBLIC PARTIES via a lobby browser, so anyone can play without exchanging codes.
///  - FRIENDS with presence, so friends can see when you're online and what you're doing.
/// Friends require a player name (NAME#1234) -- it's built from your wizard's name.
public class OnlineServices : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; if several instances wake, the last one wins.
    /// </summary>
    public static OnlineServices I;

    // --- Public lobbies ---
    public class LobbyEntry
    {
        public string id, name, code, host, mode;
        public int players, max;
    }

    /// <summary>
    /// Rebuilt in full by each successful RefreshLobbies. The Clear happens after the query
    /// returns, so a failed query leaves the previous results in place.
    /// </summary>
    public readonly List<LobbyEntry> Lobbies = new List<LobbyEntry>();
    public string LobbyStatus = "";
    /// <summary>
    /// Blocks overlapping RefreshLobbies calls and is cleared on both the success path and the
    /// failure path.
    /// </summary>
    public bool Refreshing;

    // --- Friends ---
    public class FriendEntry
    {
        public string id;
        public string name;
        public string status;   // "Online", "In the menu", "Duelling", ...
        public string code;     // Party code they're playing in (if any)
        public bool online;
        public bool incoming;   // A request waiting for our answer
        public bool outgoing;   // A request we sent
    }

    /// <summary>
    /// After RebuildFriends the order is incoming requests, online friends, offline friends, then
    /// outgoing requests, with each group sorted by name.
    /// </summary>
    public readonly List<FriendEntry> Friends = new List<FriendEntry>();
    public string FriendStatus = "";
    public string MyFriendName = "";
    public bool FriendsReady;

    // Host's lobby advertisement
    string myLobbyId;
    /// <summary>
    /// A value of -1 makes the first Update after listing push a count, because any real count (0
    /// or more) differs from it.
    /// </summary>
    int lastPlayers = -1;
    /// <summary>
    /// This field and the three below it are Time.time deadlines that Update compares against the
    /// current time.
    /// </summary>
    float heartbeatAt;
    float lobbyUpdateAt;
    float presenceAt;
    float friendsRefreshAt;
    /// <summary>
    /// Holds the last pushed "status|code" key, so presence that has not changed is not sent again.
    /// </summary>
    string lastPresence = "";

    void Awake() { I = this; }

    // ---------------------------------------------------------------------
    // Hosting a listed party
    // ---------------------------------------------------------------------

    public async Task AdvertiseLobby(string code, bool isPublic)
    {
        // A private party gets no listing, so myLobbyId stays unchanged and Update does no lobby
        // upkeep.
        if (!isPublic) return;
        try
        {
            // These keys are public so that any query can read them. RefreshLobbies skips any
            // lobby that has no "code" entry.
            var options = new CreateLobbyOptions
            {
                IsPrivate = false,
                Data = new Dictionary<string, DataObject>
                {
                    { "code", new DataObject(DataObject.VisibilityOptions.Public, code) },
                    { "host", new DataObject(DataObject.VisibilityOptions.Public, Lobby.PlayerName) },
                    { "mode", new DataObject(DataObject.VisibilityOptions.Public, "Lobby") }
                }
            };
            var lobby = await LobbyService.Instance.CreateLobbyAsync(Lobby.PlayerName + "'s party", Lobby.MaxPlayers, options);
            myLobbyId = lobby.Id;
            // The first heartbeat goes out 15 s after creation, and Update reschedules it every 15
            // s after that.
            heartbeatAt = Time.time + 15f;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Lobby create failed: " + e.Message);
            // On failure myLobbyId stays unchanged, so nothing is kept alive, and the reason
            // appears in LobbyStatus.
            LobbyStatus = "Could not list the party publicly: " + e.Message;
        }
    }

    public async void CloseMyLobby()
    {
        if (string.IsNullOrEmpty(myLobbyId)) return;
        // The id is cleared before the await. Update and HasPublicLobby therefore stop treating
        // the listing as live at once, and a second call returns early instead of deleting again.
        string id = myLobbyId;
        myLobbyId = null;
        // This makes the next listing push its first count.
        lastPlayers = -1;
        try { await LobbyService.Instance.DeleteLobbyAsync(id); }
        catch (Exception e) { Debug.LogWarning("Lobby delete: " + e.Message); }
    }

    public bool HasPublicLobby => !string.IsNullOrEmpty(myLobbyId);

    public async void RefreshLobbies()
    {
        if (Refreshing) return;
        Refreshing = true;
        LobbyStatus = "Searching for parties ...";
        try
        {
            await Lobby.SignIn();
            // Asks for up to 25 lobbies with at least one free slot, newest first.
            var options = new QueryLobbiesOptions
            {
                Count = 25,
                // Only parties with a free slot.
                Filters = new List<QueryFilter>
                {
                    new QueryFilter(QueryFilter.FieldOptions.AvailableSlots, "0", QueryFilter.OpOptions.GT)
                },
                Order = new List<QueryOrder>
                {
                    new QueryOrder(false, QueryOrder.FieldOptions.Created)
                }
            };
            var response = await LobbyService.Instance.QueryLobbiesAsync(options);
            Lobbies.Clear();
            foreach (var l in response.Results)
            {
                if (l.Data == null || !l.Data.ContainsKey("code")) continue;
                // The count falls back to slot maths: MaxPlayers 8 with 5 AvailableSlots gives 3.
                int inParty = l.MaxPlayers - l.AvailableSlots;
                // A "players" value written by UpdateLobby overrides that count when it parses as
                // an integer.
                if (l.Data.TryGetValue("players", out var pv) && int.TryParse(pv.Value, out int live))
                    inParty = live;   // The host's live count beats the slot maths
                Lobbies.Add(new LobbyEntry
                {
                    id = l.Id,
                    name = l.Name,
                    code = l.Data["code"].Value,
                    host = l.Data.TryGetValue("host", out var h) ? h.Value : "?",
                    mode = l.Data.TryGetValue("mode", out var m) ? m.Value : "Lobby",
                    players = inParty,
                    max = l.MaxPlayers
                });
            }
            LobbyStatus = Lobbies.Count == 0 ? "No public parties right now - create one!" : Lobbies.Count + " public parties";
        }
        catch (Exception e)
        {
            LobbyStatus = "Could not load parties: " + e.Message;
        }
        // This line is reached after both success and failure, because the catch does not return.
        Refreshing = false;
    }

    static async Task Heartbeat(string id)
    {
        try { await LobbyService.Instance.SendHeartbeatPingAsync(id); }
        catch (Exception e) { Debug.LogWarning("Heartbeat: " + e.Message); }
    }

    static async Task UpdateLobby(string id, int players)
    {
        try
        {
            // The PartyState.Lobby state gives "Lobby", the enum's default value gives "Playing",
            // and any other state gives its enum name. Lobby is checked first, so it wins if it is
            // also the default.
            string state = PartyManager.State == PartyState.Lobby ? "Lobby"
                : PartyManager.State == default(PartyState) ? "Playing" : PartyManager.State.ToString();
            await LobbyService.Instance.UpdateLobbyAsync(id, new UpdateLobbyOptions
            {
                Data = new Dictionary<string, DataObject>
                {
                    { "players", new DataObject(DataObject.VisibilityOptions.Public, players.ToString()) },
                    { "mode", new DataObject(DataObject.VisibilityOptions.Public, state) }
                }
            });
        }
        catch (Exception e) { Debug.LogWarning("Lobby update: " + e.Message); }
    }

    void OnApplicationQuit()
    {
        if (!string.IsNullOrEmpty(myLobbyId))
        {
            // OnApplicationQuit blocks for up to 1500 ms waiting for the delete. Any error or
            // timeout is ignored so that quitting continues.
            try { LobbyService.Instance.DeleteLobbyAsync(myLobbyId).Wait(1500); } catch { }
        }
    }

    // ---------------------------------------------------------------------
    // Friends
    // ---------------------------------------------------------------------

    public async void InitFriends()
    {
        if (FriendsReady) return;
        FriendStatus = "Connecting to friends ...";
        try
        {
            // Sign-in comes first because the name update and the friends service both act on the
            // authenticated player.
            await Lobby.SignIn();
            await SyncPlayerName();
            await FriendsService.Instance.InitializeAsync();
            // Every relationship or presence event rebuilds the whole Friends list instead of
            // patching it.
            FriendsService.Instance.RelationshipAdded += _ => RebuildFriends();
            FriendsService.Instance.RelationshipDeleted += _ => RebuildFriends();
            FriendsService.Instance.PresenceUpdated += _ => RebuildFriends();
            // FriendsReady is set before RebuildFriends and PushPresence, because both return
            // early without it.
            FriendsReady = true;
            FriendStatus = "";
            RebuildFriends();
            PushPresence(true);
        }
        catch (Exception e)
        {
            FriendStatus = "Friends are offline: " + e.Message;
            Debug.LogWarning(e);
        }
    }

    /// The friends system identifies you as NAME#1234. We reuse your wizard name; if the
    /// current player name already starts with it, it stays, otherwise the account is renamed.
    public async Task SyncPlayerName()
    {
        try
        {
            string name = "";
            // The name typed in the lobby UI takes precedence over the stored player name when it
            // is not blank.
            string current = Lobby.I != null && !string.IsNullOrWhiteSpace(Lobby.I.NameInput)
                ? Lobby.I.NameInput : Lobby.PlayerName;
            // Keeps only letters, digits, '_' and '-', so "Sir Merlin!" becomes "SirMerlin". An
            // empty result becomes "Wizard", and names are cut to 40 characters.
            foreach (char c in current) if (char.IsLetterOrDigit(c) || c == '_' || c == '-') name += c;
            if (name.Length == 0) name = "Wizard";
            if (name.Length > 40) name = name.Substring(0, 40);

            string now = AuthenticationService.Instance.PlayerName;
            // The service appends "#number". The current name is kept if it already starts with
            // "SirMerlin#"; otherwise the account is renamed and the full name the service returns
            // is used. On failure MyFriendName keeps its old value.
            if (string.IsNullOrEmpty(now) || !now.StartsWith(name + "#"))
                now = await AuthenticationService.Instance.UpdatePlayerNameAsync(name);
            MyFriendName = now;
        }
        catch (Exception e) { Debug.LogWarning("Name sync: " + e.Message); }
    }

    // --- A wizard's activity, sent along with presence so friends can see what they're doing. ---
    [Serializable]
    public class WizardActivity
    {
        public string status;   // "In a party lobby", "Duelling", "Playing solo", "In the menu"
        public string code;     // Party code they're in, when there is one
    }

    string CurrentPresence(out string code)
    {
        code = "";
        var lobby = Lobby.I;
        // Order matters. Not connected means menu; then party lobby, then duel. A join code with
        // neither of those means a party game, and no code means solo play.
        if (lobby == null || !lobby.Connected) return "In the menu";
        if (!string.IsNullOrEmpty(Lobby.JoinCode)) code = Lobby.JoinCode;
        if (PartyManager.InLobby) return "In a party lobby";
        if (DuelManager.InMyDuel) return "Duelling";
        if (code.Length > 0) return "Playing in a party";
        return "Playing solo";
    }

    async void PushPresence(bool force)
    {
        if (!FriendsReady) return;
        string status = CurrentPresence(out string code);
        // For example, "Duelling|" when no join code is set.
        string key = status + "|" + code;
        // lastPresence is updated before the send. A failed push is therefore not retried until
        // the presence changes or a forced push happens.
        if (!force && key == lastPresence) return;
        lastPresence = key;
        try
        {
            await FriendsService.Instance.SetPresenceAsync(Availability.Online,
                new WizardActivity { status = status, code = code });
        }
        catch (Exception e) { Debug.LogWarning("Presence: " + e.Message); }
    }

    void RebuildFriends()
    {
        if (!FriendsReady) return;
        Friends.Clear();
        foreach (var r in FriendsService.Instance.Friends)
        {
            var f = new FriendEntry
            {
                id = r.Member.Id,
                name = r.Member.Profile?.Name ?? r.Member.Id
            };
            // A member with no presence falls back to the enum's default value.
            var av = r.Member.Presence?.Availability ?? default(Availability);
            // Online, Busy and Away all count as online; every other availability shows as
            // "Offline".
            f.online = av == Availability.Online || av == Availability.Busy || av == Availability.Away;
            f.status = f.online ? "Online" : "Offline";
            if (f.online)
            {
                try
                {
                    // A readable activity replaces "Online" with the friend's own status and party
                    // code. If reading it throws, the entry keeps "Online".
                    var activity = r.Member.Presence.GetActivity<WizardActivity>();
                    if (activity != null) { f.status = activity.status; f.code = activity.code; }
                }
                catch { /* Older client without activities -- plain Online */ }
            }
            Friends.Add(f);
        }
        foreach (var r in FriendsService.Instance.IncomingFriendRequests)
            Friends.Add(new FriendEntry { id = r.Member.Id, name = r.Member.Profile?.Name ?? r.Member.Id, incoming = true, status = "wants to be your friend" });
        foreach (var r in FriendsService.Instance.OutgoingFriendRequests)
            Friends.Add(new FriendEntry { id = r.Member.Id, name = r.Member.Profile?.Name ?? r.Member.Id, outgoing = true, status = "request sent" });
        // Sort weights are incoming 0, online 1, offline 2 and outgoing 3. Ties are broken by
        // name, ignoring case.
        Friends.Sort((a, b) =>
        {
            int w(FriendEntry e) => e.incoming ? 0 : e.online ? 1 : e.outgoing ? 3 : 2;
            int cmp = w(a).CompareTo(w(b));
            return cmp != 0 ? cmp : string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase);
        });
    }

    public async void AddFriend(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) { FriendStatus = "Type your friend's name like Merlin#1234"; return; }
        // "Merlin" is rejected here, while "Merlin#1234" is sent to the service.
        if (!name.Contains("#"))
        {
            FriendStatus = "Use the full name with the #number, like Merlin#1234";
            return;
        }
        try
        {
            await FriendsService.Instance.AddFriendByNameAsync(name);
            FriendStatus = "Friend request sent to " + name + "!";
            RebuildFriends();
        }
        catch (Exception e) { FriendStatus = "Could not add " + name + ": " + Short(e); }
    }

    public async void Accept(string id)
    {
        try
        {
            await FriendsService.Instance.AddFriendAsync(id);
            FriendStatus = "New friend!";
            Profile.Count("friend");
            RebuildFriends();
        }
        catch (Exception e) { FriendStatus = Short(e); }
    }

    /// <summary>
    /// The outgoing flag matches FriendEntry.outgoing and picks which kind of request is deleted.
    /// </summary>
    public async void Decline(string id, bool outgoing)
    {
        try
        {
            if (outgoing) await FriendsService.Instance.DeleteOutgoingFriendRequestAsync(id);
            else await FriendsService.Instance.DeleteIncomingFriendRequestAsync(id);
            RebuildFriends();
        }
        catch (Exception e) { FriendStatus = Short(e); }
    }

    public async void Remove(string id)
    {
        try
        {
            await FriendsService.Instance.DeleteFriendAsync(id);
            RebuildFriends();
        }
        catch (Exception e) { FriendStatus = Short(e); }
    }

    public async void RefreshFriends()
    {
        // When the friends service is not ready, refreshing means trying to connect instead.
        if (!FriendsReady)
        {
            InitFriends();
            return;
        }
        // A failed refresh is ignored, and the list is rebuilt from whatever the service already
        // holds.
        try { await FriendsService.Instance.ForceRelationshipsRefreshAsync(); }
        catch { }
        RebuildFriends();
    }

    static string Short(Exception e)
    {
        string m = e.Message ?? "error";
        // Any message containing "not found", in any case, becomes a friendly notice. Other
        // messages are cut to 90 characters.
        if (m.ToLowerInvariant().Contains("not found")) return "No wizard with that name.";
        return m.Length > 90 ? m.Substring(0, 90) : m;
    }

    // ---------------------------------------------------------------------
    // Updates: presence follows the wizard; the listed party is kept fresh
    // ---------------------------------------------------------------------

    void Update()
    {
        if (!string.IsNullOrEmpty(myLobbyId))
        {
            // A host that loses its connection unlists the party.
            if (Lobby.I == null || !Lobby.I.Connected)
            {
                CloseMyLobby();
            }
            else
            {
                if (Time.time > heartbeatAt)
                {
                    heartbeatAt = Time.time + 15f;
                    Heartbeat(myLobbyId);
                }
                // Counts only spawned player combatants, and the result is pushed as the live
                // "players" value.
                int players = 0;
                foreach (var c in Combatant.All)
                    if (c.isPlayer && c.IsSpawned) players++;
                // A count is pushed only when it changes and at most once every 3 s. lastPlayers
                // is not updated during the cooldown, so a change made then is still sent
                // afterwards.
                if (players != lastPlayers && Time.time > lobbyUpdateAt)
                {
                    lastPlayers = players;
                    lobbyUpdateAt = Time.time + 3f;
                    UpdateLobby(myLobbyId, players);
                }
            }
        }

        // Checked every 5 s; PushPresence(false) sends only when the status or code has changed.
        if (FriendsReady && Time.time > presenceAt) { presenceAt = Time.time + 5f; PushPresence(false); }
        if (FriendsReady && Time.time > friendsRefreshAt)
        {
            // Every 30 s the relationships are refreshed from the service and the list is rebuilt.
            friendsRefreshAt = Time.time + 30f;
            RefreshFriends();
        }
    }
}
