// Stand-in for Netcode for GameObjects' NetworkObject: the identity, owner and spawn state of a networked GameObject.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public bool IsPlayerObject { get; internal set; }
        public bool IsOwner => IsSpawned && Manager != null && Manager.LocalClientId == OwnerClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public NetworkManager NetworkManager => Manager != null ? Manager : NetworkManager.Singleton;

        internal NetworkManager Manager;
        internal bool FromPrefab;        // a copy of the player prefab, made at spawn
        internal int SceneIndex = -1;    // place among the in-scene NetworkObjects (creation order)
        internal List<NetworkBehaviour> Behaviours = new List<NetworkBehaviour>();

        /// <summary>The NetworkBehaviours this object carries: its own and its children's, in component order.</summary>
        internal void CollectBehaviours()
        {
            Behaviours = new List<NetworkBehaviour>();
            foreach (var nb in GetComponentsInChildren<NetworkBehaviour>(true))
                if (nb.NetworkObject == this) Behaviours.Add(nb);
            for (int i = 0; i < Behaviours.Count; i++) Behaviours[i].BindVariables(i);
        }

        internal void SendVariable(NetworkBehaviour nb, NetworkVariableBase v)
        {
            if (Manager == null || !Manager.IsListening) return;
            var m = new NetMsg(NetMsg.Variable);
            m.W.Write(NetworkObjectId);
            m.W.Write(nb.BehaviourIndex);
            m.W.Write(v.Index);
            v.WriteValue(m.W);
            Manager.SendFromHere(m.Framed(), ulong.MaxValue);
        }

        void OnDestroy()
        {
            if (IsSpawned && Manager != null) Manager.DestroyedWhileSpawned(this);
        }
    }
}
