// Stand-in for Unity.Collections: the Allocator tag and fixed-capacity UTF-8 strings, only what the game calls.
using System;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Temp }

    static class FixedUtf8
    {
        // Keeps whole characters while their UTF-8 bytes fit in the capacity, as a truncating copy does.
        internal static string Fit(string text, int capacity)
        {
            text ??= "";
            if (Encoding.UTF8.GetByteCount(text) <= capacity) return text;
            int bytes = 0, end = 0;
            while (end < text.Length)
            {
                int step = char.IsSurrogatePair(text, end) ? 2 : 1;
                int size = Encoding.UTF8.GetByteCount(text.AsSpan(end, step));
                if (bytes + size > capacity) break;
                bytes += size; end += step;
            }
            return text.Substring(0, end);
        }
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        const int Capacity = 61;
        readonly string text;
        public FixedString64Bytes(string source) { text = FixedUtf8.Fit(source, Capacity); }
        public override string ToString() => text ?? "";
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object other) => other is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        const int Capacity = 125;
        readonly string text;
        public FixedString128Bytes(string source) { text = FixedUtf8.Fit(source, Capacity); }
        public override string ToString() => text ?? "";
        public bool Equals(FixedString128Bytes other) => ToString() == other.ToString();
        public override bool Equals(object other) => other is FixedString128Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
