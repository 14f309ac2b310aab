// Stand-in for Unity.Collections' FixedString64/128/512: UTF-8 text kept inline in a fixed-size unmanaged struct, compared by value.
using System;
using System.Text;

namespace Unity.Collections
{
    static unsafe class FixedStringUtf8
    {
        // writes as much of the text as fits in capacity bytes, cut at a whole character; returns the byte count
        public static ushort Write(byte* dst, int capacity, string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            byte[] utf8 = Encoding.UTF8.GetBytes(text);
            // Text that doesn't fit is cut here without any error, whereas Unity's FixedString
            // throws on truncation when its collection safety checks are on.
            int n = Math.Min(utf8.Length, capacity);
            while (n < utf8.Length && n > 0 && (utf8[n] & 0xC0) == 0x80)
                n--;
            for (int i = 0; i < n; i++)
                dst[i] = utf8[i];
            return (ushort)n;
        }

        public static void Copy(byte* src, byte* dst, int length)
        {
            for (int i = 0; i < length; i++)
                dst[i] = src[i];
        }

        public static string Read(byte* src, int length) => length == 0 ? string.Empty : Encoding.UTF8.GetString(src, length);

        public static bool Equal(byte* a, int lengthA, byte* b, int lengthB)
        {
            if (lengthA != lengthB)
                return false;
            for (int i = 0; i < lengthA; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        // byte order of UTF-8 is code point order; a shorter prefix sorts first
        public static int Compare(byte* a, int lengthA, byte* b, int lengthB)
        {
            int n = Math.Min(lengthA, lengthB);
            for (int i = 0; i < n; i++)
                if (a[i] != b[i])
                    return a[i] < b[i] ? -1 : 1;
            return lengthA.CompareTo(lengthB);
        }

        public static int Hash(byte* src, int length)
        {
            uint h = 2166136261u;
            for (int i = 0; i < length; i++)
                h = (h ^ src[i]) * 16777619u;
            return (int)h;
        }
    }


    [Serializable]
    public unsafe struct FixedString64 : IEquatable<FixedString64>
    {
        const int UTF8MaxLengthInBytes = 62;

        internal ushort utf8LengthInBytes;
        internal fixed byte bytes[62];

        public FixedString64(string source)
        {
            fixed (byte* p = bytes)
                utf8LengthInBytes = FixedStringUtf8.Write(p, UTF8MaxLengthInBytes, source);
        }

        // A longer string's text, cut at a whole character when it doesn't fit.
        public FixedString64(FixedString128 source) : this(source.ToString())
        {
        }

        public int Length => utf8LengthInBytes;
        public bool IsEmpty => utf8LengthInBytes == 0;

        public static implicit operator FixedString64(string source) => new FixedString64(source);

        public void Clear() => utf8LengthInBytes = 0;

        public static bool operator ==(FixedString64 a, FixedString64 b) => a.Equals(b);
        public static bool operator !=(FixedString64 a, FixedString64 b) => !a.Equals(b);

        public bool Equals(FixedString64 other)
        {
            fixed (byte* a = bytes)
                return FixedStringUtf8.Equal(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }

        public override bool Equals(object obj) => obj is FixedString64 other && Equals(other);

        public override int GetHashCode()
        {
            fixed (byte* p = bytes)
                return FixedStringUtf8.Hash(p, utf8LengthInBytes);
        }

        public override string ToString()
        {
            fixed (byte* p = bytes)
                return FixedStringUtf8.Read(p, utf8LengthInBytes);
        }
    }

    [Serializable]
    public unsafe struct FixedString128 : IEquatable<FixedString128>, IComparable<FixedString128>
    {
        const int UTF8MaxLengthInBytes = 126;

        internal ushort utf8LengthInBytes;
        internal fixed byte bytes[126];

        public FixedString128(string source)
        {
            fixed (byte* p = bytes)
                utf8LengthInBytes = FixedStringUtf8.Write(p, UTF8MaxLengthInBytes, source);
        }

        public int Length => utf8LengthInBytes;
        public bool IsEmpty => utf8LengthInBytes == 0;

        public static implicit operator FixedString128(string source) => new FixedString128(source);

        public static implicit operator FixedString128(FixedString64 source)
        {
            var result = new FixedString128();
            FixedStringUtf8.Copy(source.bytes, result.bytes, source.utf8LengthInBytes);
            result.utf8LengthInBytes = source.utf8LengthInBytes;
            return result;
        }

        public static bool operator ==(FixedString128 a, FixedString128 b) => a.Equals(b);
        public static bool operator !=(FixedString128 a, FixedString128 b) => !a.Equals(b);

        public bool Equals(FixedString128 other)
        {
            fixed (byte* a = bytes)
                return FixedStringUtf8.Equal(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }

        public override bool Equals(object obj) => obj is FixedString128 other && Equals(other);

        public override int GetHashCode()
        {
            fixed (byte* p = bytes)
                return FixedStringUtf8.Hash(p, utf8LengthInBytes);
        }

        public override string ToString()
        {
            fixed (byte* p = bytes)
                return FixedStringUtf8.Read(p, utf8LengthInBytes);
        }

        public int CompareTo(FixedString128 other)
        {
            fixed (byte* a = bytes)
                return FixedStringUtf8.Compare(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }
    }

    [Serializable]
    public unsafe struct FixedString512 : IEquatable<FixedString512>
    {
        const int UTF8MaxLengthInBytes = 510;

        internal ushort utf8LengthInBytes;
        internal fixed byte bytes[510];

        public FixedString512(string source)
        {
            fixed (byte* p = bytes)
                utf8LengthInBytes = FixedStringUtf8.Write(p, UTF8MaxLengthInBytes, source);
        }

        public int Length => utf8LengthInBytes;
        public bool IsEmpty => utf8LengthInBytes == 0;

        public static implicit operator FixedString512(string source) => new FixedString512(source);

        public static implicit operator FixedString512(FixedString128 source)
        {
            var result = new FixedString512();
            FixedStringUtf8.Copy(source.bytes, result.bytes, source.utf8LengthInBytes);
            result.utf8LengthInBytes = source.utf8LengthInBytes;
            return result;
        }

        public static bool operator ==(FixedString512 a, FixedString512 b) => a.Equals(b);
        public static bool operator !=(FixedString512 a, FixedString512 b) => !a.Equals(b);

        public bool Equals(FixedString512 other)
        {
            fixed (byte* a = bytes)
                return FixedStringUtf8.Equal(a, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
        }

        public override bool Equals(object obj) => obj is FixedString512 other && Equals(other);

        public override int GetHashCode()
        {
            fixed (byte* p = bytes)
                return FixedStringUtf8.Hash(p, utf8LengthInBytes);
        }

        public override string ToString()
        {
            fixed (byte* p = bytes)
                return FixedStringUtf8.Read(p, utf8LengthInBytes);
        }
    }
}
