using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

/// <summary>The network stand-in: NetworkVariable permissions, Rpc targeting, spawning, and a TCP host and client.</summary>
[Collection("engine")]
public class NetcodeTests
{
    // A behaviour with one Rpc per SendTo. Its prologues are written by hand, as the weaver writes them into Game.dll.
    public class Probe : NetworkBehaviour
    {
        public readonly NetworkVariable<int> score = new NetworkVariable<int>(0);
        public readonly NetworkVariable<FixedString32Bytes> nick = new NetworkVariable<FixedString32Bytes>(default,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly List<string> ran = new List<string>();
        public static readonly List<string> Spawns = new List<string>();
        public ulong sender = 99;

        public override void OnNetworkSpawn() => Spawns.Add(name + ":" + GetType().Name);

        [Rpc(SendTo.Server)] public void ServerRpc(int x, RpcParams p = default)
        { if (!__RpcBegin(nameof(ServerRpc), new object[] { x, p })) return; ran.Add("Server" + x); sender = p.Receive.SenderClientId; }
        [Rpc(SendTo.Everyone)] public void EveryoneRpc(FixedString64Bytes s, Vector3 v)
        { if (!__RpcBegin(nameof(EveryoneRpc), new object[] { s, v })) return; ran.Add("Everyone" + s + v.y); }
        [Rpc(SendTo.NotServer)] public void NotServerRpc()
        { if (!__RpcBegin(nameof(NotServerRpc), new object[0])) return; ran.Add("NotServer"); }
        [Rpc(SendTo.NotOwner)] public void NotOwnerRpc(byte[] data)
        { if (!__RpcBegin(nameof(NotOwnerRpc), new object[] { data })) return; ran.Add("NotOwner" + data.Length); }
        [Rpc(SendTo.Owner)] public void OwnerRpc()
        { if (!__RpcBegin(nameof(OwnerRpc), new object[0])) return; ran.Add("Owner"); }
        [Rpc(SendTo.SpecifiedInParams)] public void OneRpc(int x, RpcParams p)
        { if (!__RpcBegin(nameof(OneRpc), new object[] { x, p })) return; ran.Add("One" + x); sender = p.Receive.SenderClientId; }
    }

    public class Second : Probe { }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static GameObject PlayerPrefab()
    {
        var p = new GameObject("Player");
        p.SetActive(false);
        p.AddComponent<NetworkObject>();
        p.AddComponent<NetworkTransform>().AuthorityMode = NetworkTransform.AuthorityModes.Owner;
        p.AddComponent<Probe>();
        return p;
    }

    static NetworkManager Manager(string name, GameObject prefab, int port)
    {
        var go = new GameObject(name);
        var nm = go.AddComponent<NetworkManager>();
        var t = go.AddComponent<UnityTransport>();
        t.SetConnectionData("127.0.0.1", (ushort)port, "127.0.0.1");
        nm.NetworkConfig.PlayerPrefab = prefab;
        nm.NetworkConfig.NetworkTransport = t;
        return nm;
    }

    static void StepUntil(Func<bool> done, double seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting for the network");
            PlayerLoop.Step();
            Thread.Sleep(2);
        }
    }

    static Probe PlayerOf(NetworkManager nm, ulong owner) =>
        nm.SpawnManager.SpawnedObjects.Values.Where(o => o.IsPlayerObject && o.OwnerClientId == owner).Select(o => o.GetComponent<Probe>()).FirstOrDefault();

    [Fact]
    public void HostSpawnsSceneObjectsInCreationOrderThenItsPlayer_AndShutdownDespawns()
    {
        PlayerLoop.Reset();
        Probe.Spawns.Clear();
        var prefab = PlayerPrefab();
        var a = new GameObject("A"); a.AddComponent<NetworkObject>(); a.AddComponent<Second>(); a.AddComponent<Probe>();
        var b = new GameObject("B"); b.SetActive(false); b.AddComponent<NetworkObject>(); b.AddComponent<Probe>();
        var nm = Manager("Net", prefab, FreePort());
        bool? stopped = null;
        nm.OnClientStopped += host => stopped = host;

        Assert.True(nm.StartHost());
        Assert.Equal(new[] { "A:Second", "A:Probe", "B:Probe", "Player(Clone):Probe" }, Probe.Spawns);
        var mine = nm.ConnectedClients[0].PlayerObject;
        Assert.True(mine.gameObject.activeSelf && !prefab.activeSelf && !prefab.GetComponent<NetworkObject>().IsSpawned);
        var p = mine.GetComponent<Probe>();
        Assert.True(p.IsServer && p.IsHost && p.IsOwner && p.IsLocalPlayer && p.IsSpawned);
        Assert.False(a.GetComponent<Probe>().IsLocalPlayer);
        Assert.Equal(3, nm.SpawnManager.SpawnedObjects.Count);
        Assert.Same(mine, nm.SpawnManager.SpawnedObjects[p.NetworkObjectId]);

        nm.Shutdown();
        Assert.True(nm.ShutdownInProgress && nm.IsListening);
        PlayerLoop.Step(2);
        Assert.True(stopped == true && !nm.IsListening && !a.GetComponent<Probe>().IsSpawned);
        Assert.True(mine == null && prefab != null);
    }

    [Fact]
    public void NetworkVariable_OnValueChangedFiresOnChangeOnly_AndWritePermissionIsKept()
    {
        PlayerLoop.Reset();
        var nm = Manager("Net", PlayerPrefab(), FreePort());
        var unspawned = new NetworkVariable<int>(1);
        unspawned.Value = 2;   // no object yet: a plain value
        Assert.Equal(2, unspawned.Value);

        Assert.True(nm.StartHost());
        var p = PlayerOf(nm, 0);
        var seen = new List<(int, int)>();
        p.score.OnValueChanged += (a, b) => seen.Add((a, b));
        p.score.Value = 5;
        p.score.Value = 5;
        p.score.Value = 7;
        Assert.Equal(new[] { (0, 5), (5, 7) }, seen);
        Assert.True(p.score.CanClientWrite(0) && !p.score.CanClientWrite(1));
        Assert.True(p.nick.CanClientWrite(0) && !p.nick.CanClientWrite(3));
        nm.Shutdown();
        PlayerLoop.Step(2);
    }

    [Fact]
    public void RpcTargetsInOneProcess_HostRunsServerEveryoneOwner_NotNotServerOrNotOwner()
    {
        PlayerLoop.Reset();
        var nm = Manager("Net", PlayerPrefab(), FreePort());
        Assert.True(nm.StartHost());
        var p = PlayerOf(nm, 0);
        p.ServerRpc(4);
        p.EveryoneRpc("hi", Vector3.up);
        p.NotServerRpc();
        p.NotOwnerRpc(new byte[3]);
        p.OwnerRpc();
        p.OneRpc(1, p.RpcTarget.Single(0, RpcTargetUse.Temp));
        p.OneRpc(2, p.RpcTarget.Single(5, RpcTargetUse.Temp));
        Assert.Equal(new[] { "Server4", "Everyonehi1", "Owner", "One1" }, p.ran);
        Assert.Equal(0ul, p.sender);
        nm.Shutdown();
        PlayerLoop.Step(2);
    }

    [Fact]
    public void TcpHostAndClient_SeeSpawnsValuesPosesRpcsAndTheEnd()
    {
        PlayerLoop.Reset();
        int port = FreePort();
        var prefab = PlayerPrefab();
        var host = Manager("Host", prefab, port);
        var client = Manager("Client", prefab, port);
        var left = new List<ulong>();
        host.OnClientDisconnectCallback += id => left.Add(id);
        bool? clientStopped = null;
        client.OnClientStopped += h => clientStopped = h;

        Assert.True(host.StartHost());
        Assert.True(client.StartClient());
        StepUntil(() => client.SpawnManager.SpawnedObjects.Count == 2 && host.ConnectedClients.Count == 2);
        Assert.Equal(1ul, client.LocalClientId);
        Probe hostMine = PlayerOf(host, 0), hostTheirs = PlayerOf(host, 1);
        Probe clientMine = PlayerOf(client, 1), clientTheirs = PlayerOf(client, 0);
        Assert.True(clientMine.IsLocalPlayer && !clientMine.IsServer && !clientTheirs.IsOwner && !hostTheirs.IsOwner);
        Assert.Equal(hostMine.NetworkObjectId, clientTheirs.NetworkObjectId);

        // Values flow from the writer the permission names; others' writes are refused.
        var seen = new List<int>();
        clientTheirs.score.OnValueChanged += (_, v) => seen.Add(v);
        hostMine.score.Value = 7;
        clientMine.nick.Value = "bob";
        clientMine.score.Value = 9;        // the server's to write
        hostTheirs.nick.Value = "mallory"; // the client's to write
        clientMine.transform.position = new Vector3(1, 2, 3);
        StepUntil(() => seen.Count == 1 && hostTheirs.nick.Value.ToString() == "bob" && hostTheirs.transform.position == new Vector3(1, 2, 3));
        Assert.Equal(7, clientTheirs.score.Value);
        Assert.Equal(0, clientMine.score.Value);
        Assert.Equal("bob", clientMine.nick.Value.ToString());

        // Rpcs run where their SendTo says, with the caller's id.
        clientMine.ServerRpc(3);
        clientMine.EveryoneRpc("yo", Vector3.zero);
        hostMine.NotServerRpc();
        hostMine.OneRpc(8, hostMine.RpcTarget.Single(1, RpcTargetUse.Temp));
        StepUntil(() => hostTheirs.ran.Count == 2 && clientTheirs.ran.Count == 2);
        Assert.Equal(new[] { "Server3", "Everyoneyo0" }, hostTheirs.ran);
        Assert.Equal(1ul, hostTheirs.sender);
        Assert.Equal(new[] { "Everyoneyo0" }, clientMine.ran);
        Assert.Equal(new[] { "NotServer", "One8" }, clientTheirs.ran);
        Assert.Equal(0ul, clientTheirs.sender);
        Assert.Empty(hostMine.ran);

        host.Shutdown();
        StepUntil(() => clientStopped.HasValue);
        Assert.False(clientStopped.Value);
        Assert.Contains("host", client.DisconnectReason);
        Assert.Equal(new ulong[] { 1 }, left);
        Assert.True(clientMine == null && clientTheirs == null && !client.IsListening);
    }

    [Fact]
    public void ClientWhereNobodyListens_EndsInOnClientStopped()
    {
        PlayerLoop.Reset();
        var client = Manager("Client", PlayerPrefab(), FreePort());
        bool stopped = false;
        client.OnClientStopped += _ => stopped = true;
        Assert.True(client.StartClient());
        StepUntil(() => stopped);
        Assert.False(client.IsListening);
        Assert.False(string.IsNullOrEmpty(client.DisconnectReason));
    }

    [Fact]
    public void EveryRpcOfGameDll_IsWovenToAskTheDispatcherFirst()
    {
        using var module = ModuleDefinition.ReadModule(typeof(Lobby).Assembly.Location);
        var rpcs = module.GetTypes().SelectMany(t => t.Methods)
            .Where(m => m.CustomAttributes.Any(a => a.AttributeType.FullName == "Unity.Netcode.RpcAttribute")).ToList();
        Assert.Equal(69, rpcs.Count);
        foreach (var m in rpcs)
        {
            var code = m.Body.Instructions;
            var firstCall = code.First(i => i.OpCode == OpCodes.Call || i.OpCode == OpCodes.Callvirt);
            Assert.Equal("__RpcBegin", ((MethodReference)firstCall.Operand).Name);
            Assert.Equal(m.Name, code[1].Operand);
        }
        Assert.Contains(module.Types, t => t.Name == "<NetcodeRpcWoven>");
    }
}
