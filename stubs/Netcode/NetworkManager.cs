// Stand-in for Netcode for GameObjects' NetworkManager, NetworkConfig, NetworkClient and NetworkSpawnManager: a host or client over TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// NetworkTransport has no members in this stub, while Netcode's NetworkTransport declares the
    /// abstract initialize, start, send, poll and shutdown methods that a transport implements.
    /// Here the manager opens its own sockets and reads only addresses and the port from
    /// UnityTransport.
    /// </summary>
    public abstract class NetworkTransport : MonoBehaviour { }

    /// <summary>
    /// NetworkConfig holds only the player prefab and the transport here, while Netcode's
    /// NetworkConfig also carries settings such as the tick rate, connection approval and the
    /// network prefab list. None of those settings exist in this stub.
    /// </summary>
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
    }

    public class NetworkClient
    {
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        static readonly List<NetworkManager> running = new List<NetworkManager>();

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        public string DisconnectReason { get; private set; } = "";
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<bool> OnClientStopped;
        /// <summary>
        /// OnTransportFailure is declared but never raised in this stub, while Netcode raises it
        /// when the transport fails.
        /// </summary>
        public event Action OnTransportFailure;

        readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();   // server: one per remote client
        Link serverLink;                                                           // client: the link to the server
        TcpListener listener;
        ConcurrentQueue<NetEvent> queue = new ConcurrentQueue<NetEvent>();
        volatile int generation;
        ulong nextObjectId, nextClientId;
        List<NetworkObject> sceneObjects;

        void Awake() { Singleton = this; }

        void OnDestroy()
        {
            if (IsListening) TearDown(false);
            if (Singleton == this) Singleton = null;
        }

        UnityTransport Transport => NetworkConfig.NetworkTransport as UnityTransport ?? GetComponent<UnityTransport>();

        // ---------- starting and stopping ----------

        public bool StartHost()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] StartHost: this NetworkManager is already running."); return false; }
            var t = Transport;
            if (t == null) { Debug.LogError("[Netcode] StartHost: no NetworkTransport is set."); return false; }
            try
            {
                // The host listens on a plain TCP socket here, while Netcode's UnityTransport
                // sends through the Unity Transport package, which uses UDP by default.
                listener = new TcpListener(Resolve(t.ListenAddress), t.Port);
                listener.Start();
            }
            catch (Exception e)
            {
                listener = null;
                Debug.LogError("[Netcode] The host could not listen on " + t.ListenAddress + ":" + t.Port + ": " + e.Message);
                return false;
            }
            Begin(true);
            var q = queue;
            var l = listener;
            new Thread(() => AcceptLoop(l, q)) { IsBackground = true, Name = "netcode-accept" }.Start();
            clients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            foreach (var no in SceneObjects()) Spawn(no, ServerClientId, false);
            SpawnPlayer(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] StartClient: this NetworkManager is already running."); return false; }
            var t = Transport;
            if (t == null) { Debug.LogError("[Netcode] StartClient: no NetworkTransport is set."); return false; }
            Begin(false);
            var q = queue;
            int gen = generation;
            string host = t.ConnectAddress;
            int port = t.Port;
            new Thread(() =>
            {
                var tcp = new TcpClient();
                try
                {
                    // The client waits a fixed five seconds for a single connection attempt.
                    // UnityTransport instead takes its connect timeout and its number of attempts
                    // from its own settings.
                    if (!tcp.ConnectAsync(host, port).Wait(5000)) throw new TimeoutException("connection timed out");
                    var link = new Link(tcp, q);
                    q.Enqueue(new NetEvent { What = NetEvent.Kind.Connected, Link = link });
                    if (gen != generation) link.Close(); else link.Start();
                }
                catch (Exception e)
                {
                    try { tcp.Close(); } catch { }
                    var inner = e is AggregateException a && a.InnerException != null ? a.InnerException : e;
                    q.Enqueue(new NetEvent { What = NetEvent.Kind.ConnectFailed, Error = inner.Message });
                }
            }) { IsBackground = true, Name = "netcode-connect" }.Start();
            return true;
        }

        /// <summary>Stops the host or client at the next network update; OnClientStopped follows.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // The discardMessageQueue argument is ignored in this stub. In Netcode it chooses
            // between dropping pending outgoing messages and sending them before the shutdown.
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            NetcodePump.Ensure();
        }

        void Begin(bool server)
        {
            generation++;
            queue = new ConcurrentQueue<NetEvent>();
            IsServer = IsHost = server;
            IsClient = IsListening = true;
            ShutdownInProgress = false;
            LocalClientId = ServerClientId;
            DisconnectReason = "";
            nextObjectId = nextClientId = 1;
            clients.Clear();
            links.Clear();
            SpawnManager.SpawnedObjects.Clear();
            sceneObjects = null;
            Singleton = this;
            if (!running.Contains(this)) running.Add(this);
            NetcodePump.Ensure();
        }

        void TearDown(bool raise)
        {
            bool wasHost = IsHost;
            generation++;
            var remotes = links.Keys.ToList();
            if (IsServer)
            {
                var bye = new NetMsg(NetMsg.Disconnect);
                bye.W.Write("Disconnected by host (shutdown)");
                var framed = bye.Framed();
                foreach (var l in links.Values) { l.Send(framed); l.CloseAfterSending(); }
                try { listener?.Stop(); } catch { }
                listener = null;
            }
            serverLink?.Close();
            serverLink = null;
            links.Clear();
            queue = new ConcurrentQueue<NetEvent>();
            if (raise) foreach (var id in remotes) RaiseDisconnect(id);
            foreach (var no in SpawnManager.SpawnedObjects.Values.OrderByDescending(o => o.NetworkObjectId).ToList())
                if (no != null) Despawn(no, false);
            SpawnManager.SpawnedObjects.Clear();
            clients.Clear();
            sceneObjects = null;
            IsServer = IsHost = IsClient = IsListening = ShutdownInProgress = false;
            running.Remove(this);
            if (raise && OnClientStopped != null)
                try { OnClientStopped(wasHost); } catch (Exception e) { Debug.LogError(e.ToString()); }
        }

        void RaiseDisconnect(ulong id)
        {
            if (OnClientDisconnectCallback == null) return;
            try { OnClientDisconnectCallback(id); } catch (Exception e) { Debug.LogError(e.ToString()); }
        }

        /// <summary>Client side: the server is gone (refused, closed or said goodbye).</summary>
        void LostServer(string reason)
        {
            DisconnectReason = reason;
            RaiseDisconnect(LocalClientId);
            TearDown(true);
        }

        static IPAddress Resolve(string address)
        {
            if (string.IsNullOrEmpty(address)) return IPAddress.Loopback;
            if (IPAddress.TryParse(address, out var ip)) return ip;
            return Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        static void AcceptLoop(TcpListener l, ConcurrentQueue<NetEvent> q)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { return; }
                var link = new Link(c, q);
                q.Enqueue(new NetEvent { What = NetEvent.Kind.Accepted, Link = link });
                link.Start();
            }
        }

        // ---------- the network update (main thread) ----------

        internal static void PumpAll()
        {
            foreach (var nm in running.ToArray())
                if (nm != null) nm.Pump();
                else running.Remove(nm);
        }

        static readonly bool trace = Environment.GetEnvironmentVariable("NETCODE_TRACE") == "1";
        float nextTrace;

        void Pump()
        {
            if (trace && Time.realtimeSinceStartup > nextTrace)
            {
                nextTrace = Time.realtimeSinceStartup + 2f;
                Debug.Log("[Netcode] t=" + Time.time.ToString("F1") + " frame=" + Time.frameCount + " client=" + LocalClientId
                    + " objects=" + SpawnManager.SpawnedObjects.Count + " clients=" + clients.Count + " queued=" + queue.Count);
            }
            while (IsListening && queue.TryDequeue(out var e))
            {
                try { Handle(e); }
                catch (Exception ex) { Debug.LogError("[Netcode] " + ex); }
            }
            if (IsListening && ShutdownInProgress) TearDown(true);
        }

        void Handle(NetEvent e)
        {
            switch (e.What)
            {
                case NetEvent.Kind.Accepted:
                    if (IsServer) ClientJoined(e.Link); else e.Link.Close();
                    break;
                case NetEvent.Kind.Connected:
                    if (IsServer) e.Link.Close(); else serverLink = e.Link;
                    break;
                case NetEvent.Kind.ConnectFailed:
                    LostServer("Failed to connect to the server: " + e.Error);
                    break;
                case NetEvent.Kind.Closed:
                    if (IsServer)
                    {
                        if (links.TryGetValue(e.Link.ClientId, out var l) && l == e.Link) ClientLeft(e.Link.ClientId);
                    }
                    else if (e.Link == serverLink)
                        LostServer("The connection to the host was closed" + (e.Error != null ? " (" + e.Error + ")" : "") + ".");
                    break;
                case NetEvent.Kind.Data:
                    if (IsServer ? links.ContainsKey(e.Link.ClientId) && links[e.Link.ClientId] == e.Link : e.Link == serverLink)
                        Receive(e.Link, e.Body);
                    break;
            }
        }

        void Receive(Link link, byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body));
            byte type = r.ReadByte();
            ulong from = IsServer ? link.ClientId : ServerClientId;
            switch (type)
            {
                case NetMsg.Rpc: RpcDispatch.Receive(this, r, from); return;
                case NetMsg.Variable: ReceiveVariable(r, from, body); return;
                case NetMsg.Pose: ReceivePose(r, from, body); return;
            }
            if (IsServer) return;   // the rest comes from the server only
            switch (type)
            {
                case NetMsg.Welcome:
                    LocalClientId = r.ReadUInt64();
                    clients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
                    sceneObjects = SceneObjects();
                    break;
                case NetMsg.Spawn: ReceiveSpawn(r); break;
                case NetMsg.Despawn:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var no) && no != null) Despawn(no, false);
                    break;
                case NetMsg.Disconnect: LostServer(r.ReadString()); break;
            }
        }

        // ---------- server: clients ----------

        void ClientJoined(Link link)
        {
            // Every accepted socket becomes a client at once in this stub, with no connection
            // approval step. Netcode can run a ConnectionApprovalCallback that may refuse the
            // client or skip creating its player object.
            ulong id = nextClientId++;
            link.ClientId = id;
            links[id] = link;
            clients[id] = new NetworkClient { ClientId = id };
            var w = new NetMsg(NetMsg.Welcome);
            w.W.Write(id);
            link.Send(w.Framed());
            foreach (var no in SpawnManager.SpawnedObjects.Values.OrderBy(o => o.NetworkObjectId))
                link.Send(SpawnMessage(no));
            SpawnPlayer(id);
        }

        void ClientLeft(ulong id)
        {
            if (links.TryGetValue(id, out var l)) l.Close();
            links.Remove(id);
            RaiseDisconnect(id);
            if (clients.TryGetValue(id, out var c) && c.PlayerObject != null) Despawn(c.PlayerObject, true);
            clients.Remove(id);
        }

        // ---------- spawning ----------

        /// <summary>The in-scene NetworkObjects in creation order, leaving out the player prefab and its copies.</summary>
        List<NetworkObject> SceneObjects()
        {
            var prefab = NetworkConfig.PlayerPrefab;
            var list = new List<NetworkObject>();
            // Peers pair in-scene objects by their position in this list, and that position
            // travels as SceneIndex in the spawn message. Netcode instead matches in-scene placed
            // objects by each object's GlobalObjectIdHash.
            foreach (var no in FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (no.FromPrefab || (no.IsSpawned && no.Manager != this)) continue;
                if (prefab != null && Under(no.transform, prefab.transform)) continue;
                no.SceneIndex = list.Count;
                list.Add(no);
            }
            return list;
        }

        static bool Under(Transform t, Transform root)
        {
            for (; t != null; t = t.parent) if (t == root) return true;
            return false;
        }

        NetworkObject CopyOfPlayerPrefab()
        {
            var prefab = NetworkConfig.PlayerPrefab;
            if (prefab == null) return null;
            var go = Instantiate(prefab);
            var no = go.GetComponent<NetworkObject>();
            if (no == null) { Debug.LogError("[Netcode] The player prefab has no NetworkObject."); Destroy(go); return null; }
            no.FromPrefab = true;
            // The engine's Instantiate leaves package components' fields fresh: carry the NetworkTransform settings over.
            var from = prefab.GetComponentsInChildren<NetworkTransform>(true);
            var to = go.GetComponentsInChildren<NetworkTransform>(true);
            for (int i = 0; i < from.Length && i < to.Length; i++) to[i].AuthorityMode = from[i].AuthorityMode;
            return no;
        }

        void SpawnPlayer(ulong owner)
        {
            var no = CopyOfPlayerPrefab();
            if (no == null) return;
            no.gameObject.SetActive(true);
            Spawn(no, owner, true);
        }

        /// <summary>Server: gives the object an id and owner, tells every client, then runs OnNetworkSpawn.</summary>
        void Spawn(NetworkObject no, ulong owner, bool isPlayer)
        {
            MarkSpawned(no, nextObjectId++, owner, isPlayer);
            var msg = SpawnMessage(no);
            foreach (var l in links.Values) l.Send(msg);
            InvokeSpawn(no);
        }

        void MarkSpawned(NetworkObject no, ulong id, ulong owner, bool isPlayer)
        {
            no.Manager = this;
            no.NetworkObjectId = id;
            no.OwnerClientId = owner;
            no.IsPlayerObject = isPlayer;
            no.CollectBehaviours();
            no.IsSpawned = true;
            SpawnManager.SpawnedObjects[id] = no;
            if (isPlayer)
            {
                if (!clients.TryGetValue(owner, out var c)) clients[owner] = c = new NetworkClient { ClientId = owner };
                c.PlayerObject = no;
            }
        }

        static void InvokeSpawn(NetworkObject no)
        {
            foreach (var nb in no.Behaviours.ToArray())
                try { if (nb != null) nb.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
        }

        byte[] SpawnMessage(NetworkObject no)
        {
            var m = new NetMsg(NetMsg.Spawn);
            m.W.Write(no.NetworkObjectId);
            m.W.Write(no.FromPrefab ? -1 : no.SceneIndex);
            m.W.Write(no.OwnerClientId);
            m.W.Write(no.IsPlayerObject);
            NetSerializer.WriteVector(m.W, no.transform.position);
            NetSerializer.WriteQuaternion(m.W, no.transform.rotation);
            NetSerializer.WriteVector(m.W, no.transform.localScale);
            m.W.Write(no.Behaviours.Count);
            foreach (var nb in no.Behaviours)
            {
                m.W.Write(nb.Variables.Count);
                foreach (var v in nb.Variables) v.WriteValue(m.W);
            }
            return m.Framed();
        }

        void ReceiveSpawn(BinaryReader r)
        {
            ulong id = r.ReadUInt64();
            int sceneIndex = r.ReadInt32();
            ulong owner = r.ReadUInt64();
            bool isPlayer = r.ReadBoolean();
            Vector3 pos = NetSerializer.ReadVector(r);
            Quaternion rot = NetSerializer.ReadQuaternion(r);
            Vector3 scale = NetSerializer.ReadVector(r);
            NetworkObject no;
            if (sceneIndex >= 0)
            {
                if (sceneObjects == null || sceneIndex >= sceneObjects.Count)
                {
                    Debug.LogError("[Netcode] The host spawned in-scene object #" + sceneIndex + ", which this scene does not have.");
                    return;
                }
                no = sceneObjects[sceneIndex];
            }
            else if ((no = CopyOfPlayerPrefab()) == null) return;
            no.transform.position = pos;
            no.transform.rotation = rot;
            no.transform.localScale = scale;
            if (!no.gameObject.activeSelf && no.FromPrefab) no.gameObject.SetActive(true);
            MarkSpawned(no, id, owner, isPlayer);
            foreach (var nb in no.Behaviours)
                if (nb is NetworkTransform nt && nt.transform == no.transform) nt.ApplyPose(pos, rot, scale);
            int count = r.ReadInt32();
            if (count != no.Behaviours.Count)
                Debug.LogError("[Netcode] " + no.name + " has " + no.Behaviours.Count + " NetworkBehaviours here but " + count + " on the host.");
            for (int i = 0; i < count && i < no.Behaviours.Count; i++)
            {
                int vars = r.ReadInt32();
                var nb = no.Behaviours[i];
                if (vars != nb.Variables.Count) { Debug.LogError("[Netcode] " + nb.GetType().Name + " variables differ from the host's."); break; }
                foreach (var v in nb.Variables) v.ReadValue(r, false);
            }
            InvokeSpawn(no);
        }

        /// <summary>Runs OnNetworkDespawn and forgets the object; a server tells the clients when `tell`; prefab copies are destroyed.</summary>
        void Despawn(NetworkObject no, bool tell)
        {
            foreach (var nb in no.Behaviours.ToArray())
                try { if (nb != null) nb.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogError(e.ToString()); }
            no.IsSpawned = false;
            SpawnManager.SpawnedObjects.Remove(no.NetworkObjectId);
            if (no.IsPlayerObject && clients.TryGetValue(no.OwnerClientId, out var c) && c.PlayerObject == no)
            {
                c.PlayerObject = null;
                if (!IsServer && no.OwnerClientId != LocalClientId) clients.Remove(no.OwnerClientId);
            }
            if (tell && IsServer)
            {
                var m = new NetMsg(NetMsg.Despawn);
                m.W.Write(no.NetworkObjectId);
                var framed = m.Framed();
                foreach (var l in links.Values) l.Send(framed);
            }
            if (no.FromPrefab && no.gameObject != null) Destroy(no.gameObject);
        }

        internal void DestroyedWhileSpawned(NetworkObject no)
        {
            if (!IsListening || !no.IsSpawned) return;
            no.FromPrefab = false;   // already going
            Despawn(no, true);
        }

        // ---------- variables and poses ----------

        void ReceiveVariable(BinaryReader r, ulong from, byte[] body)
        {
            ulong id = r.ReadUInt64();
            int index = r.ReadInt32(), varIndex = r.ReadInt32();
            if (!SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || index >= no.Behaviours.Count) return;
            var nb = no.Behaviours[index];
            if (varIndex >= nb.Variables.Count) return;
            var v = nb.Variables[varIndex];
            if (IsServer)
            {
                if (!v.CanClientWrite(from))
                {
                    Debug.LogWarning("[Netcode] Client " + from + " may not write " + nb.GetType().Name + " variable " + varIndex + "; ignored.");
                    return;
                }
                SendFromHere(Frame(body), from);
            }
            v.ReadValue(r, true);
        }

        void ReceivePose(BinaryReader r, ulong from, byte[] body)
        {
            ulong id = r.ReadUInt64();
            int index = r.ReadInt32();
            if (!SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || index >= no.Behaviours.Count) return;
            if (!(no.Behaviours[index] is NetworkTransform nt)) return;
            if (IsServer)
            {
                if (nt.AuthorityMode != NetworkTransform.AuthorityModes.Owner || no.OwnerClientId != from) return;
                SendFromHere(Frame(body), from);
            }
            nt.ApplyPose(NetSerializer.ReadVector(r), NetSerializer.ReadQuaternion(r), NetSerializer.ReadVector(r));
        }

        static byte[] Frame(byte[] body)
        {
            var b = new byte[body.Length + 4];
            BitConverter.TryWriteBytes(new Span<byte>(b, 0, 4), body.Length);
            Buffer.BlockCopy(body, 0, b, 4, body.Length);
            return b;
        }

        // ---------- sending ----------

        /// <summary>Server: to every client but `except`; client: to the server.</summary>
        internal void SendFromHere(byte[] framed, ulong except)
        {
            if (IsServer) { foreach (var kv in links) if (kv.Key != except) kv.Value.Send(framed); }
            else serverLink?.Send(framed);
        }

        internal void SendToPeer(ulong clientId, byte[] framed)
        {
            if (IsServer) { if (links.TryGetValue(clientId, out var l)) l.Send(framed); }
            else if (clientId == ServerClientId) serverLink?.Send(framed);
        }

        internal bool HasPeers => IsServer ? links.Count > 0 : serverLink != null;

        /// <summary>Server: the connected clients an Rpc with this SendTo reaches.</summary>
        internal HashSet<ulong> Resolve(SendTo target, ulong[] ids, ulong owner)
        {
            var all = new HashSet<ulong>(clients.Keys);
            switch (target)
            {
                case SendTo.Server: return new HashSet<ulong> { ServerClientId };
                case SendTo.Owner: all.IntersectWith(new[] { owner }); return all;
                case SendTo.NotOwner: all.Remove(owner); return all;
                case SendTo.NotServer: all.Remove(ServerClientId); return all;
                case SendTo.SpecifiedInParams: all.IntersectWith(ids ?? new ulong[0]); return all;
                default: return all;   // Everyone, ClientsAndHost
            }
        }
    }

    /// <summary>Drives every running NetworkManager once a frame from the player loop (a hidden object kept across loads).</summary>
    internal sealed class NetcodePump : MonoBehaviour
    {
        static NetcodePump instance;

        internal static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("[Netcode]");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<NetcodePump>();
        }

        void Update() { NetworkManager.PumpAll(); }
    }
}
