/*
 * Identifies a capability by namespace, name and integer version, compared through a lower-cased
 * "namespace.name" family plus the version. The constructor computes the family once, and both
 * Equals and GetHashCode use it, so ids that differ only in letter case are equal and hash alike.
 * ToString keeps the original casing, and TryParse reads that same shape back.
 */
using System;

namespace RenriMex.ModLoader
{
    /// <summary>Stable capability identity: Namespace.Name@Version. Equality ignores case of the
    /// namespace and name.</summary>
    public readonly struct CapabilityId : IEquatable<CapabilityId>
    {
        public readonly string Namespace;
        public readonly string Name;
        public readonly int Version;
        /// <summary>
        /// Null only in default(CapabilityId), which skips the constructor; Family then reports "."
        /// so equality and hashing still work.
        /// </summary>
        private readonly string _family;

        public CapabilityId(string ns, string name, int version)
        {
            Namespace = ns ?? throw new ArgumentNullException(nameof(ns));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Version = version;
            _family = (ns + "." + name).ToLowerInvariant();
        }

        /// <summary>Lower-cased "namespace.name", without the version.</summary>
        public string Family => _family ?? ".";

        public bool Equals(CapabilityId other)
            => Version == other.Version && string.Equals(Family, other.Family, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is CapabilityId other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17 * 31 + Family.GetHashCode();
                return hash * 31 + Version;
            }
        }

        public override string ToString() => $"{Namespace}.{Name}@{Version}";

        /// <summary>Parses "Namespace.Name@Version"; the namespace ends at the first dot.</summary>
        public static bool TryParse(string s, out CapabilityId id)
        {
            id = default;
            if (string.IsNullOrWhiteSpace(s)) return false;

            // Example: "Core.Quest@3" gives at=10 and version 3, then dot=4, so the namespace is
            // "Core" and the name is "Quest".
            int at = s.LastIndexOf('@');
            if (at <= 0 || at >= s.Length - 1) return false;
            if (!int.TryParse(s.Substring(at + 1), out int version)) return false;

            string qualified = s.Substring(0, at);
            int dot = qualified.IndexOf('.');
            if (dot <= 0 || dot >= qualified.Length - 1) return false;

            id = new CapabilityId(qualified.Substring(0, dot), qualified.Substring(dot + 1), version);
            return true;
        }
    }
}
