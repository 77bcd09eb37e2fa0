/*
 * NfgoConn wraps a numeric client id as an immutable value whose equality, hash code and operators
 * all depend only on that id, so it can key dictionaries and sets.
 */
using System;

namespace Dissonance.Integrations.Unity_NFGO {
    public readonly struct NfgoConn : IEquatable<NfgoConn> {
        public readonly ulong ClientId;

        public NfgoConn(ulong id) {
            this.ClientId = id;
        }

        public bool Equals(NfgoConn other) => ClientId == other.ClientId;
        /// <summary>
        /// A boxed value of another type, or null, compares unequal here rather than throwing.
        /// </summary>
        public override bool Equals(object obj) => obj is NfgoConn n && Equals(n);
        public override int GetHashCode() => ClientId.GetHashCode();
        public static bool operator ==(NfgoConn left, NfgoConn right) => left.Equals(right);
        public static bool operator !=(NfgoConn left, NfgoConn right) => !left.Equals(right);
    }
}
