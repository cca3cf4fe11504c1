using RenriMex.ModLoader;

namespace AshHarmony;

/// <summary>The ids of the loader's official capability catalog (namespace "renrimex", version 1).</summary>
public static class Capabilities
{
    public static readonly CapabilityId ColonyNetWorth = new("renrimex", "ColonyNetWorth", 1);
    public static readonly CapabilityId FactionStanding = new("renrimex", "FactionStanding", 1);
    public static readonly CapabilityId RegionThreat = new("renrimex", "RegionThreat", 1);
    public static readonly CapabilityId WorldLocations = new("renrimex", "WorldLocations", 1);
    public static readonly CapabilityId PrisonerRoster = new("renrimex", "PrisonerRoster", 1);
    public static readonly CapabilityId LocusState = new("renrimex", "LocusState", 1);
}

/// <summary>The colony's total worth and its colonist count.</summary>
public sealed record ColonyNetWorth(long Total, int Colonists);

/// <summary>Each faction's standing with the colony; empty by default.</summary>
public sealed class FactionStanding : IEquatable<FactionStanding>
{
    public IReadOnlyDictionary<string, int> Standings;
    public FactionStanding() { Standings = new Dictionary<string, int>(); }
    public FactionStanding(IReadOnlyDictionary<string, int> standings) { Standings = standings ?? new Dictionary<string, int>(); }
    public bool Equals(FactionStanding? o) =>
        o != null && Standings.Count == o.Standings.Count &&
        Standings.All(kv => o.Standings.TryGetValue(kv.Key, out int v) && v == kv.Value);
    public override bool Equals(object? o) => Equals(o as FactionStanding);
    public override int GetHashCode() => Standings.Count;
}

/// <summary>The threat level of the current region; contributions are summed.</summary>
public sealed record RegionThreat(float Level);

/// <summary>One known world location.</summary>
public sealed record WorldLocation(string Id, string Label);
