// Stands in for Unity.Services.Relay: allocations whose relay server is the host's loopback endpoint, found again through a join code.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay
{
    /// <summary>
    /// Hands out allocations whose server endpoint is always this machine's loopback port 7777
    /// rather than a relay server. A join code made in one process leads another to the host's
    /// endpoint for as long as the host process runs.
    /// </summary>
    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    internal class AllocationRecord
    {
        public Guid allocationId;
        public string address;
        public int port;
        public int maxConnections;
        public string hostPlayerId;
        public int pid;
        public long started;
    }

    internal class CodeRecord { public string code; public Guid allocationId; }

    public class RelayService : IRelayService
    {
        /// The endpoint a host's allocation names: the host's own loopback port, where the network replacement listens.
        internal const string Address = "127.0.0.1";
        internal const ushort Port = 7777;
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        static RelayService instance;
        public static IRelayService Instance => instance ??= new RelayService();

        static string SignedIn()
        {
            var auth = AuthenticationService.Current;
            if (auth == null || !auth.IsSignedIn) throw new InvalidOperationException("Relay: the player is not signed in.");
            return auth.PlayerId;
        }

        public Task<Allocation> CreateAllocationAsync(int maxConnections)
        {
            string player = SignedIn();
            if (maxConnections < 1 || maxConnections > 100)
                throw new ArgumentOutOfRangeException(nameof(maxConnections), "Relay: an allocation takes 1 to 100 connections.");
            var rec = new AllocationRecord
            {
                allocationId = Guid.NewGuid(), address = Address, port = Port, maxConnections = maxConnections,
                hostPlayerId = player, pid = Store.Pid, started = Store.Started
            };
            Store.Write("allocations", rec.allocationId.ToString("N"), rec);
            return Task.FromResult(new Allocation(rec.allocationId, rec.address, rec.port));
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            SignedIn();
            if (Live(allocationId) == null) throw new KeyNotFoundException("Relay: allocation not found.");
            string code;
            do code = Store.NewId(6, CodeLetters);
            while (!Store.Create("joincodes", code, new CodeRecord { code = code, allocationId = allocationId }));
            return Task.FromResult(code);
        }

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            SignedIn();
            string code = (joinCode ?? "").ToUpperInvariant();
            var rec = Store.ValidKey(code) ? Store.Read<CodeRecord>("joincodes", code) : null;
            var alloc = rec == null ? null : Live(rec.allocationId);
            if (alloc == null)
            {
                if (rec != null) Store.Delete("joincodes", code);
                throw new KeyNotFoundException("Relay: join code not found.");
            }
            return Task.FromResult(new JoinAllocation(Guid.NewGuid(), alloc.address, alloc.port));
        }

        /// An allocation lives as long as the host process that made it; a dead host's allocation is dropped.
        static AllocationRecord Live(Guid id)
        {
            string key = id.ToString("N");
            var rec = Store.Read<AllocationRecord>("allocations", key);
            if (rec != null && !Store.Alive(rec.pid, rec.started)) { Store.Delete("allocations", key); rec = null; }
            return rec;
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class Allocation
    {
        internal Allocation(Guid id, string address, int port) { AllocationId = id; Address = address; Port = port; }
        public Guid AllocationId { get; }
        internal string Address { get; }
        internal int Port { get; }
    }

    public class JoinAllocation : Allocation
    {
        internal JoinAllocation(Guid id, string address, int port) : base(id, address, port) { }
    }

    public static class AllocationUtils
    {
        public static Unity.Networking.Transport.Relay.RelayServerData ToRelayServerData(Allocation allocation, string connectionType)
        {
            if (allocation == null) throw new ArgumentNullException(nameof(allocation));
            if (connectionType != "udp" && connectionType != "dtls" && connectionType != "ws" && connectionType != "wss")
                throw new ArgumentException("Relay: unknown connection type " + connectionType, nameof(connectionType));
            // Only the address and port carry over. The real conversion also takes the
            // allocation's id, key and connection data, and here the connection type is checked
            // but otherwise ignored.
            return new Unity.Networking.Transport.Relay.RelayServerData(allocation.Address, (ushort)allocation.Port);
        }
    }
}
