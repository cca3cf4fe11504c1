using System;

namespace RenriMex.ModLoader
{
    /// <summary>A consumer's request for a capability family within an inclusive version range.</summary>
    public readonly struct CapabilityRequest
    {
        public readonly string Namespace;
        public readonly string Name;
        public readonly int MinVersion;
        public readonly int MaxVersion;

        public CapabilityRequest(string ns, string name, int minVersion, int maxVersion)
        {
            Namespace = ns ?? throw new ArgumentNullException(nameof(ns));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            MinVersion = minVersion;
            MaxVersion = maxVersion;
        }

        /// <summary>
        /// Exact match: min and max both equal the given version.
        /// </summary>
        public CapabilityRequest(string ns, string name, int version)
            : this(ns, name, version, version)
        {
        }

        /// <summary>Lower-cased "namespace.name", without the version.</summary>
        public string Family => (Namespace + "." + Name).ToLowerInvariant();

        /// <summary>True when <paramref name="version"/> lies within the requested range.</summary>
        public bool Contains(int version) => version >= MinVersion && version <= MaxVersion;

        public override string ToString() => $"{Namespace}.{Name}@{MinVersion}..{MaxVersion}";
    }
}
