// Stand-in for Netcode for GameObjects' NetworkVariable<T>: a value that flows from the peer its write permission names to everyone.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }

    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        /// <summary>
        /// ReadPerm is only stored: NetworkObject.SendVariable sends every change to all peers,
        /// whereas NGO sends an Owner-readable variable only to the owner and the server.
        /// </summary>
        public readonly NetworkVariableReadPermission ReadPerm;
        public readonly NetworkVariableWritePermission WritePerm;
        internal NetworkBehaviour Behaviour;
        internal int Index;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        /// <summary>Whether the given client may write this variable (the server, or the object's owner).</summary>
        public bool CanClientWrite(ulong clientId)
        {
            if (WritePerm == NetworkVariableWritePermission.Server) return clientId == NetworkManager.ServerClientId;
            return Behaviour != null && clientId == Behaviour.OwnerClientId;
        }

        internal abstract void WriteValue(BinaryWriter w);
        internal abstract void ReadValue(BinaryReader r, bool notify);
        internal NetworkVariableBase Copy()
        {
            var c = (NetworkVariableBase)MemberwiseClone();
            c.Behaviour = null;
            c.ClearCallbacks();
            return c;
        }
        internal abstract void ClearCallbacks();
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                var b = Behaviour;
                bool live = b != null && b.IsSpawned;
                if (live && !CanClientWrite(b.NetworkManager.LocalClientId))
                {
                    Debug.LogError("[Netcode] Client " + b.NetworkManager.LocalClientId + " is not allowed to write to "
                        + b.GetType().Name + " NetworkVariable " + Index + " (write permission: " + WritePerm + ")");
                    return;
                }
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                // Each change is sent at once, one message per write; NGO instead marks the
                // variable dirty and sends changes with the next network tick.
                if (live) b.NetworkObject.SendVariable(b, this);
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override void WriteValue(BinaryWriter w) => NetSerializer.Write(w, typeof(T), value);

        internal override void ReadValue(BinaryReader r, bool notify)
        {
            T previous = value;
            value = (T)NetSerializer.Read(r, typeof(T));
            if (notify) OnValueChanged?.Invoke(previous, value);
        }

        internal override void ClearCallbacks() { OnValueChanged = null; }
    }
}
