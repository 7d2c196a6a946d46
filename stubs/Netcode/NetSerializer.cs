// Netcode stand-in internals: the binary form of Rpc arguments and NetworkVariable values on the wire.
using System;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    internal static class NetSerializer
    {
        internal static void Write(BinaryWriter w, Type t, object v)
        {
            if (t.IsEnum) { w.Write(Convert.ToInt64(v)); return; }
            switch (v)
            {
                case int x: w.Write(x); return;
                case uint x: w.Write(x); return;
                case long x: w.Write(x); return;
                case ulong x: w.Write(x); return;
                case short x: w.Write(x); return;
                case ushort x: w.Write(x); return;
                case byte x: w.Write(x); return;
                case float x: w.Write(x); return;
                case double x: w.Write(x); return;
                case bool x: w.Write(x); return;
                case Vector2 x: w.Write(x.x); w.Write(x.y); return;
                case Vector3 x: WriteVector(w, x); return;
                case Quaternion x: WriteQuaternion(w, x); return;
                case Color x: w.Write(x.r); w.Write(x.g); w.Write(x.b); w.Write(x.a); return;
                case FixedString32Bytes x: w.Write(x.ToString()); return;
                case FixedString64Bytes x: w.Write(x.ToString()); return;
                case FixedString128Bytes x: w.Write(x.ToString()); return;
                case FixedString512Bytes x: w.Write(x.ToString()); return;
            }
            if (t == typeof(string)) { w.Write(v != null); if (v != null) w.Write((string)v); return; }
            if (t.IsArray)
            {
                var a = (Array)v;
                w.Write(a == null ? -1 : a.Length);
                if (a == null) return;
                if (a is byte[] bytes) { w.Write(bytes); return; }
                var e = t.GetElementType();
                foreach (var item in a) Write(w, e, item);
                return;
            }
            // Any other type is refused here, including structs that implement
            // INetworkSerializable, which Netcode for GameObjects can send in Rpcs and
            // NetworkVariables.
            throw new NotSupportedException("[Netcode] cannot send a value of type " + t.Name);
        }

        internal static object Read(BinaryReader r, Type t)
        {
            if (t.IsEnum) return Enum.ToObject(t, r.ReadInt64());
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(uint)) return r.ReadUInt32();
            if (t == typeof(long)) return r.ReadInt64();
            if (t == typeof(ulong)) return r.ReadUInt64();
            if (t == typeof(short)) return r.ReadInt16();
            if (t == typeof(ushort)) return r.ReadUInt16();
            if (t == typeof(byte)) return r.ReadByte();
            if (t == typeof(float)) return r.ReadSingle();
            if (t == typeof(double)) return r.ReadDouble();
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(Vector2)) return new Vector2(r.ReadSingle(), r.ReadSingle());
            if (t == typeof(Vector3)) return ReadVector(r);
            if (t == typeof(Quaternion)) return ReadQuaternion(r);
            if (t == typeof(Color)) return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (t == typeof(FixedString32Bytes)) return new FixedString32Bytes(r.ReadString());
            if (t == typeof(FixedString64Bytes)) return new FixedString64Bytes(r.ReadString());
            if (t == typeof(FixedString128Bytes)) return new FixedString128Bytes(r.ReadString());
            if (t == typeof(FixedString512Bytes)) return new FixedString512Bytes(r.ReadString());
            if (t == typeof(string)) return r.ReadBoolean() ? r.ReadString() : null;
            if (t.IsArray)
            {
                int n = r.ReadInt32();
                if (n < 0) return null;
                if (t == typeof(byte[])) return r.ReadBytes(n);
                var e = t.GetElementType();
                var a = Array.CreateInstance(e, n);
                for (int i = 0; i < n; i++) a.SetValue(Read(r, e), i);
                return a;
            }
            throw new NotSupportedException("[Netcode] cannot receive a value of type " + t.Name);
        }

        internal static void WriteVector(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        internal static Vector3 ReadVector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        internal static void WriteQuaternion(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        internal static Quaternion ReadQuaternion(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
