// Stand-in for Unity.Collections' FixedString64Bytes: a short string value (at most 61 UTF-8 bytes) usable in a NetworkList.
using System;
using System.Text;

namespace Unity.Collections
{
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        readonly string _value;

        public FixedString64Bytes(string source)
        {
            if (Encoding.UTF8.GetByteCount(source ?? "") > UTF8MaxLengthInBytes)
                throw new ArgumentException($"'{source}' is longer than {UTF8MaxLengthInBytes} UTF-8 bytes");
            _value = source;
        }

        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => _value ?? "";
    }
}
