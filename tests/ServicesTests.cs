using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Friends;
using Unity.Services.Friends.Models;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Xunit;

/// The services stand-ins, in-process: each test keeps its records in a folder of its own.
public class ServicesTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "services-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        UnityServices.Reset(null);
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// Signs this process in as the profile (as a second game process would) and returns its player id.
    async Task<string> SignIn(string profile, string name = null)
    {
        UnityServices.Reset(dir);
        await UnityServices.InitializeAsync(new InitializationOptions().SetProfile(profile));
        await AuthenticationService.Instance.SignInAnonymouslyAsync();
        if (name != null) await AuthenticationService.Instance.UpdatePlayerNameAsync(name);
        return ((AuthenticationService)AuthenticationService.Instance).PlayerId;
    }

    [Fact]
    public async Task SignInKeepsTheProfilesPlayerAndTaggedName()
    {
        string id = await SignIn("merlin", "Merlin");
        string name = AuthenticationService.Instance.PlayerName;
        Assert.Matches(@"^Merlin#\d{4}$", name);
        Assert.NotEqual(id, await SignIn("morgana"));
        Assert.Equal(id, await SignIn("merlin"));
        Assert.Equal(name, AuthenticationService.Instance.PlayerName);
        Assert.True(AuthenticationService.Instance.IsSignedIn);
    }

    static DataObject Data(string v) => new DataObject(DataObject.VisibilityOptions.Public, v);

    [Fact]
    public async Task QueryListsActivePublicLobbiesWithSlotsNewestFirst()
    {
        await SignIn("host");
        var now = DateTime.UtcNow;
        Store.Now = () => now;
        var open = await LobbyService.Instance.CreateLobbyAsync("open", 8, new CreateLobbyOptions { Data = new() { { "code", Data("AAAAAA") } } });
        await LobbyService.Instance.CreateLobbyAsync("full", 1);
        await LobbyService.Instance.CreateLobbyAsync("private", 8, new CreateLobbyOptions { IsPrivate = true });
        now = now.AddSeconds(20);
        var newer = await LobbyService.Instance.CreateLobbyAsync("newer", 4);
        await LobbyService.Instance.UpdateLobbyAsync(open.Id, new UpdateLobbyOptions { Data = new() { { "players", Data("3") } } });
        var query = new QueryLobbiesOptions
        {
            Count = 25,
            Filters = new() { new QueryFilter(QueryFilter.FieldOptions.AvailableSlots, "0", QueryFilter.OpOptions.GT) },
            Order = new() { new QueryOrder(false, QueryOrder.FieldOptions.Created) }
        };
        await SignIn("seeker");
        var found = (await LobbyService.Instance.QueryLobbiesAsync(query)).Results;
        Assert.Equal(new[] { "newer", "open" }, found.Select(l => l.Name));
        Assert.Equal(("AAAAAA", "3", 7), (found[1].Data["code"].Value, found[1].Data["players"].Value, found[1].AvailableSlots));
        query.Count = 1;
        Assert.Equal("newer", (await LobbyService.Instance.QueryLobbiesAsync(query)).Results.Single().Name);
        await Assert.ThrowsAnyAsync<Exception>(() => LobbyService.Instance.DeleteLobbyAsync(open.Id));   // only its host may
    }

    [Fact]
    public async Task LobbyWithoutHeartbeatDropsFromQueriesAndDeleteRemovesIt()
    {
        await SignIn("host");
        var now = DateTime.UtcNow;
        Store.Now = () => now;
        var kept = await LobbyService.Instance.CreateLobbyAsync("kept", 8);
        await LobbyService.Instance.CreateLobbyAsync("stale", 8);
        now = now.AddSeconds(20);
        await LobbyService.Instance.SendHeartbeatPingAsync(kept.Id);
        now = now.AddSeconds(15);
        Assert.Equal("kept", (await LobbyService.Instance.QueryLobbiesAsync()).Results.Single().Name);
        await LobbyService.Instance.DeleteLobbyAsync(kept.Id);
        Assert.Empty((await LobbyService.Instance.QueryLobbiesAsync()).Results);
        await Assert.ThrowsAnyAsync<Exception>(() => LobbyService.Instance.SendHeartbeatPingAsync(kept.Id));
    }

    public class Activity { public string status; public string code; }

    [Fact]
    public async Task FriendRequestsByNameAcceptDeclineCancelAndRemove()
    {
        string alice = await SignIn("alice", "Alice");
        string aliceName = AuthenticationService.Instance.PlayerName;
        string bob = await SignIn("bob", "Bob");
        var b = FriendsService.Instance;
        await b.InitializeAsync();
        var a = new FriendsService(alice);
        await a.InitializeAsync();
        int added = 0, deleted = 0, presence = 0;
        a.RelationshipAdded += _ => added++;
        a.RelationshipDeleted += _ => deleted++;
        a.PresenceUpdated += _ => presence++;

        var e = await Assert.ThrowsAnyAsync<Exception>(() => b.AddFriendByNameAsync("Nobody#0000"));
        Assert.Contains("not found", e.Message);
        await b.AddFriendByNameAsync(aliceName.ToUpperInvariant());
        Assert.Equal(alice, b.OutgoingFriendRequests.Single().Member.Id);
        await a.ForceRelationshipsRefreshAsync();
        Assert.Equal((1, 0), (added, deleted));
        Assert.StartsWith("Bob#", a.IncomingFriendRequests.Single().Member.Profile.Name);

        await a.DeleteIncomingFriendRequestAsync(bob);            // declined
        await b.ForceRelationshipsRefreshAsync();
        Assert.Empty(b.OutgoingFriendRequests);
        await b.AddFriendAsync(alice);
        await b.DeleteOutgoingFriendRequestAsync(alice);          // cancelled
        await a.ForceRelationshipsRefreshAsync();
        Assert.Empty(a.IncomingFriendRequests);

        await b.AddFriendAsync(alice);
        await a.AddFriendAsync(bob);                              // accepted
        await b.ForceRelationshipsRefreshAsync();
        Assert.Equal(alice, b.Friends.Single().Member.Id);
        Assert.Equal((bob, Availability.Offline), (a.Friends.Single().Member.Id, a.Friends.Single().Member.Presence.Availability));
        await b.SetPresenceAsync(Availability.Online, new Activity { status = "Duelling", code = "QWERTY" });
        await a.ForceRelationshipsRefreshAsync();
        var seen = a.Friends.Single().Member.Presence;
        Assert.Equal((Availability.Online, "QWERTY", 1), (seen.Availability, seen.GetActivity<Activity>().code, presence));
        await b.SetPresenceAsync(Availability.Away, new Activity { status = "In the menu" });
        await a.ForceRelationshipsRefreshAsync();
        Assert.Equal(("In the menu", 2), (a.Friends.Single().Member.Presence.GetActivity<Activity>().status, presence));

        await b.DeleteFriendAsync(alice);                         // removed
        await a.ForceRelationshipsRefreshAsync();
        Assert.Empty(a.Friends);
        Assert.Empty(b.Friends);
        await Assert.ThrowsAnyAsync<Exception>(() => a.DeleteFriendAsync(bob));
    }
}
