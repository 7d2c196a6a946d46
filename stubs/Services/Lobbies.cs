// Stands in for Unity.Services.Lobbies: listed parties that their host creates, keeps alive with heartbeats, updates and deletes; queries filter and order them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    /// <summary>
    /// Keeps lobbies as JSON records in a folder that this machine's processes share, so a query
    /// lists only lobbies made on this machine. Only the host's own calls can change or delete a
    /// lobby, and each such call also counts as a heartbeat. A lobby's player count stays at the
    /// host alone, because nothing here lets another player join, so the free slots are always the
    /// maximum minus one.
    /// </summary>
    public interface ILobbyService
    {
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null);
        Task SendHeartbeatPingAsync(string lobbyId);
        Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options);
        Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null);
        Task DeleteLobbyAsync(string lobbyId);
    }

    public class CreateLobbyOptions
    {
        public bool? IsPrivate { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public class UpdateLobbyOptions
    {
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public class QueryLobbiesOptions
    {
        public int Count { get; set; } = 10;
        public List<QueryFilter> Filters { get; set; }
        public List<QueryOrder> Order { get; set; }
    }

    public class LobbyService : ILobbyService
    {
        /// A lobby whose host sent no heartbeat or update for this long is inactive and leaves the listing.
        internal static readonly TimeSpan ActiveFor = TimeSpan.FromSeconds(30);

        static LobbyService instance;
        public static ILobbyService Instance => instance ??= new LobbyService();

        static string SignedIn()
        {
            var auth = AuthenticationService.Current;
            if (auth == null || !auth.IsSignedIn) throw new InvalidOperationException("Lobby: the player is not signed in.");
            return auth.PlayerId;
        }

        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null)
        {
            string player = SignedIn();
            if (string.IsNullOrWhiteSpace(lobbyName)) throw new ArgumentException("Lobby: a lobby needs a name.", nameof(lobbyName));
            if (maxPlayers < 1 || maxPlayers > 100) throw new ArgumentOutOfRangeException(nameof(maxPlayers), "Lobby: 1 to 100 players.");
            var now = Store.Now();
            var rec = new LobbyRecord
            {
                id = Store.NewId(22), name = lobbyName, maxPlayers = maxPlayers, players = 1, hostId = player,
                isPrivate = options?.IsPrivate ?? false, created = now, lastActive = now,
                data = Copy(options?.Data, new Dictionary<string, LobbyRecord.Value>())
            };
            Store.Write("lobbies", rec.id, rec);
            return Task.FromResult(rec.ToLobby());
        }

        public Task SendHeartbeatPingAsync(string lobbyId)
        {
            HostChange(lobbyId, _ => { });
            return Task.CompletedTask;
        }

        /// Keys given replace the lobby's values; a key given with null is removed.
        public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options)
        {
            var rec = HostChange(lobbyId, r => Copy(options?.Data, r.data));
            return Task.FromResult(rec.ToLobby());
        }

        public Task DeleteLobbyAsync(string lobbyId)
        {
            HostChange(lobbyId, _ => { });
            Store.Delete("lobbies", lobbyId);
            return Task.CompletedTask;
        }

        public Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null)
        {
            SignedIn();
            options ??= new QueryLobbiesOptions();
            if (options.Count < 1 || options.Count > 100) throw new ArgumentOutOfRangeException(nameof(options), "Lobby: Count is 1 to 100.");
            var now = Store.Now();
            var found = new List<LobbyRecord>();
            foreach (string id in Store.Keys("lobbies"))
            {
                var r = Store.Read<LobbyRecord>("lobbies", id);
                if (r != null && now - r.lastActive > TimeSpan.FromHours(1)) Store.Delete("lobbies", id);   // long inactive: gone
                if (r == null || r.isPrivate || now - r.lastActive > ActiveFor) continue;
                if (options.Filters != null && !options.Filters.All(f => f.Matches(r))) continue;
                found.Add(r);
            }
            IEnumerable<LobbyRecord> sorted = found;
            IOrderedEnumerable<LobbyRecord> ordered = null;
            foreach (var o in options.Order ?? new List<QueryOrder>())
            {
                Func<LobbyRecord, DateTime> key = r => r.created;
                ordered = ordered == null
                    ? (o.Asc ? found.OrderBy(key) : found.OrderByDescending(key))
                    : (o.Asc ? ordered.ThenBy(key) : ordered.ThenByDescending(key));
            }
            if (ordered != null) sorted = ordered;
            var response = new QueryResponse { Results = sorted.Take(options.Count).Select(r => r.ToLobby()).ToList() };
            return Task.FromResult(response);
        }

        /// Changes a lobby as its host; any change by the host (a heartbeat too) keeps it active.
        static LobbyRecord HostChange(string lobbyId, Action<LobbyRecord> change)
        {
            string player = SignedIn();
            if (!Store.ValidKey(lobbyId)) throw new KeyNotFoundException("Lobby: lobby not found.");
            string owner = null;
            var rec = Store.Update<LobbyRecord>("lobbies", lobbyId, r =>
            {
                owner = r.hostId;
                if (owner != player) return;
                change(r);
                r.lastActive = Store.Now();
            });
            if (rec == null) throw new KeyNotFoundException("Lobby: lobby not found.");
            if (owner != player) throw new UnauthorizedAccessException("Lobby: only the host may change the lobby.");
            return rec;
        }

        static Dictionary<string, LobbyRecord.Value> Copy(Dictionary<string, DataObject> from, Dictionary<string, LobbyRecord.Value> into)
        {
            if (from == null) return into;
            foreach (var kv in from)
            {
                if (kv.Value == null) into.Remove(kv.Key);
                else into[kv.Key] = new LobbyRecord.Value { visibility = kv.Value.Visibility, value = kv.Value.Value };
            }
            return into;
        }
    }

    internal class LobbyRecord
    {
        public class Value { public DataObject.VisibilityOptions visibility; public string value; }
        public string id, name, hostId;
        public int maxPlayers, players;
        public bool isPrivate;
        public DateTime created, lastActive;
        public Dictionary<string, Value> data = new Dictionary<string, Value>();

        internal Lobby ToLobby() => new Lobby(id, name, maxPlayers, maxPlayers - players,
            data.ToDictionary(kv => kv.Key, kv => new DataObject(kv.Value.visibility, kv.Value.value)));
    }
}

namespace Unity.Services.Lobbies.Models
{
    /// <summary>
    /// A lobby here carries only its id, name, size, free slots and data, without the host id and
    /// player list the real Lobby model gives.
    /// </summary>
    public class Lobby
    {
        internal Lobby(string id, string name, int maxPlayers, int availableSlots, Dictionary<string, DataObject> data)
        {
            Id = id; Name = name; MaxPlayers = maxPlayers; AvailableSlots = availableSlots; Data = data;
        }
        public string Id { get; }
        public string Name { get; }
        public int MaxPlayers { get; }
        public int AvailableSlots { get; }
        public Dictionary<string, DataObject> Data { get; }
    }

    public class DataObject
    {
        /// <summary>
        /// Public is the only visibility in this stub; the real service also offers member-only and
        /// private data.
        /// </summary>
        public enum VisibilityOptions { Public }
        public DataObject(VisibilityOptions visibility, string value = default) { Visibility = visibility; Value = value; }
        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class QueryFilter
    {
        public enum FieldOptions { MaxPlayers, AvailableSlots }
        public enum OpOptions { EQ, NE, LT, LE, GT, GE }
        readonly FieldOptions field;
        readonly string value;
        readonly OpOptions op;
        public QueryFilter(FieldOptions field, string value, OpOptions op) { this.field = field; this.value = value; this.op = op; }

        internal bool Matches(Unity.Services.Lobbies.LobbyRecord r)
        {
            int have = field == FieldOptions.MaxPlayers ? r.maxPlayers : r.maxPlayers - r.players;
            int cmp = have.CompareTo(int.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
            switch (op)
            {
                case OpOptions.EQ: return cmp == 0;
                case OpOptions.NE: return cmp != 0;
                case OpOptions.LT: return cmp < 0;
                case OpOptions.LE: return cmp <= 0;
                case OpOptions.GT: return cmp > 0;
                default: return cmp >= 0;
            }
        }
    }

    public class QueryOrder
    {
        public enum FieldOptions { Created }
        public QueryOrder(bool asc, FieldOptions field) { Asc = asc; Field = field; }
        internal bool Asc { get; }
        internal FieldOptions Field { get; }
    }

    public class QueryResponse
    {
        public List<Lobby> Results { get; internal set; }
    }
}
