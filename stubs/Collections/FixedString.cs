// Stand-in for Unity.Collections' FixedString32Bytes/64/128/512: string wrappers cut to their UTF-8 capacity.
using System;
using System.Text;

namespace Unity.Collections
{
    static class FixedStringUtil
    {
        // Cuts s to at most maxBytes of UTF-8, never inside a character (as CopyFromTruncated does).
        internal static string Truncate(string s, int maxBytes)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
            int bytes = 0, i = 0;
            while (i < s.Length)
            {
                int n = char.IsSurrogatePair(s, i) ? 2 : 1;
                int b = Encoding.UTF8.GetByteCount(s.Substring(i, n));
                if (bytes + b > maxBytes) break;
                bytes += b;
                i += n;
            }
            return s.Substring(0, i);
        }

        internal static int ByteLength(string s) => s == null ? 0 : Encoding.UTF8.GetByteCount(s);
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        readonly string value;
        /// <summary>
        /// Text longer than 29 UTF-8 bytes is cut short here, and the same holds for the 61, 125
        /// and 509 byte sizes below. The package's constructor from string throws ArgumentException
        /// when the text does not fit.
        /// </summary>
        public FixedString32Bytes(string source) { value = FixedStringUtil.Truncate(source, 29); }
        public int Length => FixedStringUtil.ByteLength(value);
        public override string ToString() => value ?? "";
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
        public bool Equals(FixedString32Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString32Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        readonly string value;
        public FixedString64Bytes(string source) { value = FixedStringUtil.Truncate(source, 61); }
        public int Length => FixedStringUtil.ByteLength(value);
        public override string ToString() => value ?? "";
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        readonly string value;
        public FixedString128Bytes(string source) { value = FixedStringUtil.Truncate(source, 125); }
        public int Length => FixedStringUtil.ByteLength(value);
        public override string ToString() => value ?? "";
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString128Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        readonly string value;
        public FixedString512Bytes(string source) { value = FixedStringUtil.Truncate(source, 509); }
        public int Length => FixedStringUtil.ByteLength(value);
        public override string ToString() => value ?? "";
        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes(s);
        public bool Equals(FixedString512Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString512Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FixedString512Bytes a, FixedString512Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString512Bytes a, FixedString512Bytes b) => !a.Equals(b);
    }
}
