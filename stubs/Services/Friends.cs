// Stands in for Unity.Services.Friends: friend requests, friendships and presence per player id, with events when a refresh sees a change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Friends.Exceptions;
using Unity.Services.Friends.Models;
using Unity.Services.Friends.Notifications;

namespace Unity.Services.Friends
{
    /// <summary>
    /// Keeps each player's friend requests, friendships and presence as JSON records in a folder
    /// that this machine's processes share, where the real Friends service keeps them on Unity's
    /// servers. A friendship is two opposite request records, and a friend's presence reads Offline
    /// once the process that set it has ended. The added, deleted and presence events fire only
    /// inside this player's own calls, when a refresh finds a change from the lists it last read.
    /// The real service raises them as its notifications arrive.
    /// </summary>
    public interface IFriendsService
    {
        IReadOnlyList<Relationship> Friends { get; }
        IReadOnlyList<Relationship> IncomingFriendRequests { get; }
        IReadOnlyList<Relationship> OutgoingFriendRequests { get; }
        event Action<IRelationshipAddedEvent> RelationshipAdded;
        event Action<IRelationshipDeletedEvent> RelationshipDeleted;
        event Action<IPresenceUpdatedEvent> PresenceUpdated;
        Task InitializeAsync();
        Task ForceRelationshipsRefreshAsync();
        Task<Relationship> AddFriendAsync(string memberId);
        Task<Relationship> AddFriendByNameAsync(string memberName);
        Task DeleteFriendAsync(string memberId);
        Task DeleteIncomingFriendRequestAsync(string memberId);
        Task DeleteOutgoingFriendRequestAsync(string memberId);
        Task SetPresenceAsync<T>(Availability availability, T activity) where T : new();
    }

    /// A player's presence as stored: availability, the activity as JSON, and the process that set it.
    internal class PresenceRecord
    {
        public Availability availability;
        public string activity;
        public int pid;
        public long started;
    }

    /// Each "wants to be friends" is one record from a player to another ("edges/FROM--TO"): one record is a request, both ways a friendship.
    public class FriendsService : IFriendsService
    {
        static FriendsService instance;
        public static IFriendsService Instance => instance ??= new FriendsService(null);
        internal static void Reset() { instance = null; }

        /// The player whose relationships these are: the signed-in one (or, for a test, the one given).
        string me;
        internal FriendsService(string playerId) { me = playerId; }
        List<Relationship> friends = new List<Relationship>(), incoming = new List<Relationship>(), outgoing = new List<Relationship>();

        public IReadOnlyList<Relationship> Friends => friends;
        public IReadOnlyList<Relationship> IncomingFriendRequests => incoming;
        public IReadOnlyList<Relationship> OutgoingFriendRequests => outgoing;
        public event Action<IRelationshipAddedEvent> RelationshipAdded;
        public event Action<IRelationshipDeletedEvent> RelationshipDeleted;
        public event Action<IPresenceUpdatedEvent> PresenceUpdated;

        public Task InitializeAsync()
        {
            var auth = AuthenticationService.Current;
            if (me == null && (auth == null || !auth.IsSignedIn)) throw new FriendsServiceException("Friends: the player is not signed in.");
            me ??= auth.PlayerId;
            Refresh(false);
            return Task.CompletedTask;
        }

        public Task ForceRelationshipsRefreshAsync()
        {
            Ready();
            Refresh(true);
            return Task.CompletedTask;
        }

        /// Sends a request, or accepts the one this player already had from them.
        public Task<Relationship> AddFriendAsync(string memberId)
        {
            Ready();
            if (memberId == me) throw new FriendsServiceException("Friends: you cannot befriend yourself.");
            if (!Store.ValidKey(memberId) || !Store.Exists("players", memberId)) throw new FriendsServiceException("Friends: player not found.");
            Store.Write("edges", Edge(me, memberId), new object());
            Refresh(true);
            return Task.FromResult(friends.Concat(outgoing).First(r => r.Member.Id == memberId));
        }

        public Task<Relationship> AddFriendByNameAsync(string memberName)
        {
            Ready();
            string id = AuthenticationService.FindByName(memberName ?? "");
            if (id == null) throw new FriendsServiceException("Friends: player " + memberName + " not found.");
            return AddFriendAsync(id);
        }

        public Task DeleteFriendAsync(string memberId)
        {
            Ready();
            if (!Linked(me, memberId) || !Linked(memberId, me)) throw new FriendsServiceException("Friends: friendship not found.");
            Store.Delete("edges", Edge(me, memberId));
            Store.Delete("edges", Edge(memberId, me));
            Refresh(true);
            return Task.CompletedTask;
        }

        public Task DeleteIncomingFriendRequestAsync(string memberId)
        {
            Ready();
            if (!Linked(memberId, me) || Linked(me, memberId)) throw new FriendsServiceException("Friends: friend request not found.");
            Store.Delete("edges", Edge(memberId, me));
            Refresh(true);
            return Task.CompletedTask;
        }

        public Task DeleteOutgoingFriendRequestAsync(string memberId)
        {
            Ready();
            if (!Linked(me, memberId) || Linked(memberId, me)) throw new FriendsServiceException("Friends: friend request not found.");
            Store.Delete("edges", Edge(me, memberId));
            Refresh(true);
            return Task.CompletedTask;
        }

        /// Stored with this process: once it ends, friends see the player Offline.
        public Task SetPresenceAsync<T>(Availability availability, T activity) where T : new()
        {
            Ready();
            Store.Write("presence", me, new PresenceRecord
            {
                availability = availability, activity = JsonSerializer.Serialize(activity, Store.Json),
                pid = Store.Pid, started = Store.Started
            });
            return Task.CompletedTask;
        }

        void Ready()
        {
            if (me == null) throw new FriendsServiceException("Friends: the service is not initialized.");
        }

        static string Edge(string from, string to) => from + "--" + to;
        static bool Linked(string from, string to) => Store.ValidKey(from) && Store.ValidKey(to) && Store.Exists("edges", Edge(from, to));

        /// Rereads this player's relationships and friends' presence; raises the events for what changed since the last read.
        void Refresh(bool raise)
        {
            var from = new HashSet<string>(Store.Keys("edges", me + "--*").Select(k => k.Substring(me.Length + 2)));
            var to = new HashSet<string>(Store.Keys("edges", "*--" + me).Select(k => k.Substring(0, k.Length - me.Length - 2)));
            var oldAll = friends.Concat(incoming).Concat(outgoing).ToList();
            friends = from.Where(to.Contains).Select(id => Make(id, RelationshipType.Friend, true)).ToList();
            incoming = to.Where(id => !from.Contains(id)).Select(id => Make(id, RelationshipType.FriendRequest, false)).ToList();
            outgoing = from.Where(id => !to.Contains(id)).Select(id => Make(id, RelationshipType.FriendRequest, false)).ToList();
            if (!raise) return;
            var newAll = friends.Concat(incoming).Concat(outgoing).ToList();
            foreach (var r in oldAll.Where(o => !newAll.Any(n => n.Same(o))).ToList())
                RelationshipDeleted?.Invoke(new RelationshipEvent(r));
            foreach (var r in newAll.Where(n => !oldAll.Any(o => o.Same(n))).ToList())
                RelationshipAdded?.Invoke(new RelationshipEvent(r));
            foreach (var r in friends)
            {
                var was = oldAll.FirstOrDefault(o => o.Same(r));
                if (was != null && !r.Member.Presence.SameAs(was.Member.Presence)) PresenceUpdated?.Invoke(new PresenceEvent(r.Member.Id, r.Member.Presence));
            }
        }

        static Relationship Make(string id, RelationshipType type, bool withPresence)
        {
            var player = Store.Read<PlayerRecord>("players", id);
            Presence presence = null;
            if (withPresence)
            {
                var p = Store.Read<PresenceRecord>("presence", id);
                bool on = p != null && Store.Alive(p.pid, p.started);
                presence = new Presence(on ? p.availability : Availability.Offline, on ? p.activity : null);
            }
            return new Relationship(type, new Member(id, new Profile(player?.name), presence));
        }

        class RelationshipEvent : IRelationshipAddedEvent, IRelationshipDeletedEvent
        {
            public RelationshipEvent(Relationship r) { Relationship = r; }
            public Relationship Relationship { get; }
        }

        class PresenceEvent : IPresenceUpdatedEvent
        {
            public PresenceEvent(string id, Presence p) { ID = id; Presence = p; }
            public string ID { get; }
            public Presence Presence { get; }
        }
    }
}

namespace Unity.Services.Friends.Exceptions
{
    public class FriendsServiceException : Exception
    {
        public FriendsServiceException(string message) : base(message) { }
    }
}

namespace Unity.Services.Friends.Notifications
{
    public interface IRelationshipAddedEvent { Relationship Relationship { get; } }
    public interface IRelationshipDeletedEvent { Relationship Relationship { get; } }
    public interface IPresenceUpdatedEvent { string ID { get; } Presence Presence { get; } }
}

namespace Unity.Services.Friends.Models
{
    public enum Availability { Unknown, Online, Busy, Away, Offline }
    internal enum RelationshipType { Friend, FriendRequest }

    public class Relationship
    {
        internal Relationship(RelationshipType type, Member member) { Type = type; Member = member; }
        /// <summary>
        /// Type is internal in this stub, so callers cannot tell a friendship from a request by
        /// reading the relationship. The real Relationship exposes its type publicly, and only the
        /// list that holds it tells the two apart here.
        /// </summary>
        internal RelationshipType Type { get; }
        public Member Member { get; }
        internal bool Same(Relationship o) => o.Type == Type && o.Member.Id == Member.Id;
    }

    public class Member
    {
        internal Member(string id, Profile profile, Presence presence) { Id = id; Profile = profile; Presence = presence; }
        public string Id { get; }
        public Profile Profile { get; }
        public Presence Presence { get; }
    }

    public class Profile
    {
        internal Profile(string name) { Name = name; }
        public string Name { get; }
    }

    public class Presence
    {
        readonly string activity;
        internal Presence(Availability availability, string activity) { Availability = availability; this.activity = activity; }
        public Availability Availability { get; }

        /// The activity as it was stored, read back as T (default when none was set).
        public T GetActivity<T>() where T : new() => activity == null ? default : JsonSerializer.Deserialize<T>(activity, Store.Json);

        internal bool SameAs(Presence o) => o != null && o.Availability == Availability && o.activity == activity;
    }
}
