// Stand-in for Netcode for GameObjects' NetworkTransform: carries an object's pose from its authority (server or owner) to the other peers.
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public enum AuthorityModes { Server, Owner }

        /// <summary>Who moves the object: the server (default) or its owner.</summary>
        public AuthorityModes AuthorityMode = AuthorityModes.Server;

        Vector3 sentPosition, sentScale, heldPosition, heldScale;
        Quaternion sentRotation, heldRotation;
        bool sent, held;

        internal bool IsAuthority => IsSpawned && (AuthorityMode == AuthorityModes.Owner ? IsOwner : IsServer);

        /// <summary>Moves the object at once (no smoothing) on every peer; only its authority may do this.</summary>
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (IsSpawned && !IsAuthority)
            {
                Debug.LogError("[Netcode] Teleport of " + name + " from a peer without authority over its transform is ignored.");
                return;
            }
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
            if (IsSpawned) SendPose();
        }

        void LateUpdate()
        {
            if (!IsSpawned) { held = false; return; }
            if (!IsAuthority)
            {
                // As NGO does, a peer without authority keeps the object where the authority last put it.
                if (held) ApplyPose(heldPosition, heldRotation, heldScale);
                return;
            }
            if (sent && transform.position == sentPosition && transform.rotation == sentRotation && transform.localScale == sentScale) return;
            SendPose();
        }

        void SendPose()
        {
            var nm = NetworkManager;
            sentPosition = transform.position;
            sentRotation = transform.rotation;
            sentScale = transform.localScale;
            sent = true;
            if (nm == null || !nm.IsListening || !nm.HasPeers) return;
            var m = new NetMsg(NetMsg.Pose);
            m.W.Write(NetworkObjectId);
            m.W.Write(BehaviourIndex);
            NetSerializer.WriteVector(m.W, sentPosition);
            NetSerializer.WriteQuaternion(m.W, sentRotation);
            NetSerializer.WriteVector(m.W, sentScale);
            nm.SendFromHere(m.Framed(), ulong.MaxValue);
        }

        internal void ApplyPose(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            heldPosition = position;
            heldRotation = rotation;
            heldScale = scale;
            held = true;
            transform.position = position;
            transform.rotation = rotation;
            transform.localScale = scale;
        }
    }
}
