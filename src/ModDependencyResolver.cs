/*
 * Data holders for dependency resolution: a mod node with version bounds, required and
 * incompatible dependencies and load-order hints, an exclusion naming the rule that removed a mod,
 * and a result pairing the ordered nodes with the exclusions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RenriMex.ModLoader;

public sealed class ModDependency
{
    public string? Id;
    public string? Min;
    public string? Max;
    public bool Optional;
    public string? Reason;
}

public sealed class ModNode
{
    public string? Id;
    public string? Version;
    public string? GameVersionMin;
    public string? GameVersionMax;
    public int LoadOrder = 100;
    public bool Enabled = true;
    public List<ModDependency> Requires = new();
    public List<ModDependency> IncompatibleWith = new();
    public List<string> LoadAfter = new();
    public List<string> LoadBefore = new();
}

public sealed class ModExclusion
{
    public string? ModId;
    public string? Rule;
    public string? Detail;
    public override string ToString() => ModId + ": [" + Rule + "] " + Detail;
}

public sealed class DependencyResolution
{
    /// <summary>
    /// Scans Excluded on each call and compares ids ignoring case.
    /// </summary>
    public bool IsExcluded(string id) =>
        Excluded.Any(e => string.Equals(e.ModId, id, StringComparison.OrdinalIgnoreCase));

    public List<ModNode> Ordered = new();

    public List<ModExclusion> Excluded = new();
}
