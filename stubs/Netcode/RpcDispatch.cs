// Netcode stand-in internals: where an Rpc runs (SendTo rules), its sending and its arrival.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    internal sealed class RpcInfo
    {
        internal MethodInfo Method;
        internal Type[] Params;
        internal SendTo Target;
        internal bool HasParams;   // last parameter is RpcParams
    }

    internal static class RpcDispatch
    {
        static readonly Dictionary<(Type, string), RpcInfo> cache = new Dictionary<(Type, string), RpcInfo>();
        // NETCODE_TRACE=1 prints every Rpc call and arrival (a debugging aid).
        static readonly bool trace = Environment.GetEnvironmentVariable("NETCODE_TRACE") == "1";

        internal static RpcInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var info)) return info;
            for (Type t = type; t != null && info == null; t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RpcAttribute>();
                    if (m.Name != name || a == null) continue;
                    var ps = m.GetParameters();
                    var types = new Type[ps.Length];
                    for (int i = 0; i < ps.Length; i++) types[i] = ps[i].ParameterType;
                    // Delivery is not read from the attribute, so an Unreliable Rpc is sent just
                    // like a Reliable one, unlike NGO, which sends it on its unreliable channel.
                    info = new RpcInfo { Method = m, Params = types, Target = a.Target,
                        HasParams = types.Length > 0 && types[types.Length - 1] == typeof(RpcParams) };
                    break;
                }
            if (info == null) throw new MissingMethodException(type.Name, name);
            cache[(type, name)] = info;
            return info;
        }

        /// <summary>A local call of an Rpc: send it to the remote targets, then run it here if this peer is one.</summary>
        internal static void Send(NetworkBehaviour nb, string name, object[] args)
        {
            var info = Find(nb.GetType(), name);
            var no = nb.NetworkObject;
            var nm = no != null ? no.Manager : null;
            if (no == null || !no.IsSpawned || nm == null || !nm.IsListening)
            {
                Debug.LogWarning("[Netcode] " + nb.GetType().Name + "." + name + " was called on '" + nb.name + "', which is not spawned; nobody runs it.");
                return;
            }
            ulong me = nm.LocalClientId;
            ulong[] ids = null;
            if (info.HasParams)
            {
                var p = (RpcParams)args[args.Length - 1];
                ids = p.Send.Target != null ? p.Send.Target.Ids : null;
                p.Receive = new RpcReceiveParams { SenderClientId = me };
                args[args.Length - 1] = p;
            }
            if (info.Target == SendTo.SpecifiedInParams && ids == null)
            {
                Debug.LogError("[Netcode] " + name + " is SendTo.SpecifiedInParams but was given no target.");
                return;
            }
            byte[] payload = Pack(info, args);
            if (trace) Debug.Log("[Netcode] call " + nb.GetType().Name + "." + name + " (" + info.Target + ") by client " + me);
            bool here;
            if (nm.IsServer)
            {
                var targets = nm.Resolve(info.Target, ids, no.OwnerClientId);
                var msg = Message(no, nb, name, info.Target, ids, me, payload);
                foreach (var t in targets)
                    if (t != me) nm.SendToPeer(t, msg);
                here = targets.Contains(me);
            }
            else
            {
                switch (info.Target)
                {
                    case SendTo.Server: here = false; break;
                    case SendTo.Owner: here = me == no.OwnerClientId; break;
                    case SendTo.NotOwner: here = me != no.OwnerClientId; break;
                    case SendTo.SpecifiedInParams: here = Array.IndexOf(ids, me) >= 0; break;
                    default: here = true; break;   // NotServer, Everyone, ClientsAndHost
                }
                bool onlyMe = info.Target == SendTo.Owner && here
                    || info.Target == SendTo.SpecifiedInParams && here && ids.Length == 1;
                if (!onlyMe) nm.SendToPeer(NetworkManager.ServerClientId, Message(no, nb, name, info.Target, ids, me, payload));
            }
            if (here) nb.RunRpc(info, args);
        }

        static byte[] Pack(RpcInfo info, object[] args)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int n = info.HasParams ? args.Length - 1 : args.Length;
            for (int i = 0; i < n; i++) NetSerializer.Write(w, info.Params[i], args[i]);
            w.Flush();
            return ms.ToArray();
        }

        internal static byte[] Message(NetworkObject no, NetworkBehaviour nb, string name, SendTo target, ulong[] ids, ulong sender, byte[] payload)
        {
            var m = new NetMsg(NetMsg.Rpc);
            m.W.Write(no.NetworkObjectId);
            m.W.Write(nb.BehaviourIndex);
            // The Rpc travels under its method name rather than a hash as in NGO, and Find takes
            // the first [Rpc] method of that name, starting at the most derived type, so overloads
            // sharing one name are not told apart.
            m.W.Write(name);
            m.W.Write((byte)target);
            m.W.Write(ids == null ? -1 : ids.Length);
            if (ids != null) foreach (var id in ids) m.W.Write(id);
            m.W.Write(sender);
            m.W.Write(payload.Length);
            m.W.Write(payload);
            return m.Framed();
        }

        /// <summary>An Rpc message arrived (on the server from client `from`, or on a client from the server).</summary>
        internal static void Receive(NetworkManager nm, BinaryReader r, ulong from)
        {
            ulong objectId = r.ReadUInt64();
            int index = r.ReadInt32();
            string name = r.ReadString();
            var target = (SendTo)r.ReadByte();
            int count = r.ReadInt32();
            ulong[] ids = null;
            if (count >= 0) { ids = new ulong[count]; for (int i = 0; i < count; i++) ids[i] = r.ReadUInt64(); }
            ulong sender = r.ReadUInt64();
            byte[] payload = r.ReadBytes(r.ReadInt32());
            if (nm.IsServer) sender = from;   // a client speaks for itself only
            if (trace) Debug.Log("[Netcode] got " + name + " (" + target + ") from client " + sender + " for object " + objectId);
            // A message for an object id not spawned here, or for a behaviour index past its list,
            // is dropped at once; NGO instead holds such messages until the object spawns or its
            // spawn timeout runs out.
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(objectId, out var no) || index >= no.Behaviours.Count) return;
            var nb = no.Behaviours[index];
            bool here = true;
            if (nm.IsServer)
            {
                var targets = nm.Resolve(target, ids, no.OwnerClientId);
                targets.Remove(sender);
                var msg = Message(no, nb, name, target, ids, sender, payload);
                foreach (var t in targets)
                    if (t != nm.LocalClientId) nm.SendToPeer(t, msg);
                here = targets.Contains(nm.LocalClientId);
            }
            if (!here) return;
            var info = Find(nb.GetType(), name);
            var pr = new BinaryReader(new MemoryStream(payload));
            var args = new object[info.Params.Length];
            int n = info.HasParams ? args.Length - 1 : args.Length;
            for (int i = 0; i < n; i++) args[i] = NetSerializer.Read(pr, info.Params[i]);
            if (info.HasParams) args[n] = new RpcParams { Receive = new RpcReceiveParams { SenderClientId = sender } };
            nb.RunRpc(info, args);
        }
    }
}
