// Stand-in for Netcode for GameObjects' NetworkBehaviour: network state of a component, spawn hooks and the Rpc dispatcher's entry.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        static readonly RpcTarget rpcTarget = new RpcTarget();
        // Set just before the dispatcher runs an Rpc body, so the woven prologue lets it through.
        static bool runningRpc;

        internal int BehaviourIndex;
        internal List<NetworkVariableBase> Variables = new List<NetworkVariableBase>();

        NetworkObject networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (networkObject != null) return networkObject;
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var no = t.GetComponent<NetworkObject>();
                    if (no != null) return networkObject = no;
                }
                return null;
            }
        }

        public NetworkManager NetworkManager
        {
            get
            {
                var no = NetworkObject;
                if (no != null && no.Manager != null) return no.Manager;
                return NetworkManager.Singleton;
            }
        }

        public bool IsSpawned { get { var no = NetworkObject; return no != null && no.IsSpawned; } }
        public bool IsServer => IsSpawned && NetworkManager.IsServer;
        public bool IsHost => IsSpawned && NetworkManager.IsHost;
        public bool IsClient => IsSpawned && NetworkManager.IsClient;
        public bool IsOwner { get { var no = NetworkObject; return no != null && no.IsOwner; } }
        public bool IsOwnedByServer { get { var no = NetworkObject; return no != null && no.IsOwnedByServer; } }
        public bool IsLocalPlayer { get { var no = NetworkObject; return no != null && no.IsPlayerObject && no.IsOwner; } }
        public ulong OwnerClientId { get { var no = NetworkObject; return no != null ? no.OwnerClientId : 0; } }
        public ulong NetworkObjectId { get { var no = NetworkObject; return no != null ? no.NetworkObjectId : 0; } }
        public RpcTarget RpcTarget => rpcTarget;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }

        /// <summary>Finds this behaviour's NetworkVariable fields (base classes first, declaration order) and binds them.</summary>
        internal void BindVariables(int index)
        {
            BehaviourIndex = index;
            Variables = new List<NetworkVariableBase>();
            var chain = new List<Type>();
            for (Type t = GetType(); t != null && t != typeof(NetworkBehaviour); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)) continue;
                    var v = (NetworkVariableBase)f.GetValue(this);
                    if (v == null) continue;
                    // A copy made by Instantiate may share the original's variable objects: give it its own.
                    if (v.Behaviour != null && v.Behaviour != this) { v = v.Copy(); f.SetValue(this, v); }
                    v.Behaviour = this;
                    v.Index = Variables.Count;
                    Variables.Add(v);
                }
        }

        /// <summary>
        /// The first thing every [Rpc] method does once woven: true when the dispatcher is running its body here,
        /// otherwise the call is handed to the dispatcher (which sends it and runs it here if this peer is a target).
        /// </summary>
        protected bool __RpcBegin(string method, object[] args)
        {
            if (runningRpc) { runningRpc = false; return true; }
            RpcDispatch.Send(this, method, args);
            return false;
        }

        internal void RunRpc(RpcInfo info, object[] args)
        {
            runningRpc = true;
            try { info.Method.Invoke(this, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); }
            finally { runningRpc = false; }
        }
    }
}
