/*
 * Parses the "capabilities" object in a mod's JSON into a manifest of provided and contributed
 * capability ids, consumed and produced families, and published and subscribed events. Manifests
 * live in one static registry keyed by mod id, ignoring case. Reset empties it, and Register
 * replaces any earlier manifest with the same id. From the registered set it derives "better with"
 * links between mods and checks declarations against what a WorldStateBroker actually has
 * registered, with LogSummary running both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RenriMex.ModLoader;

/// <summary>
/// ProducesFamilies is filled from both provides and contributes. ConsumesFamilies holds families
/// only, never full ids.
/// </summary>
public sealed class ModCapabilityManifest
{
    public string ModId { get; }
    public List<ProvideDecl> Provides { get; } = new();
    public List<CapabilityId> Contributes { get; } = new();
    public HashSet<string> ConsumesFamilies { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ProducesFamilies { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Publishes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Subscribes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When a provides entry is a bare string or leaves fields out, Priority is 100 and Mode is
    /// "exclusive".
    /// </summary>
    public readonly struct ProvideDecl
    {
        public readonly CapabilityId Id; public readonly int Priority; public readonly string Mode;
        public ProvideDecl(CapabilityId id, int priority, string mode) { Id = id; Priority = priority; Mode = mode; }
    }

    public ModCapabilityManifest(string modId) { ModId = modId; }

    internal static string? FamilyOf(string decl)
    {
        if (string.IsNullOrWhiteSpace(decl)) return null;
        int at = decl.IndexOf('@');
        return (at > 0 ? decl.Substring(0, at) : decl).Trim().ToLowerInvariant();
    }
}

public readonly struct BetterWith
{
    public readonly string Consumer; public readonly string Provider; public readonly string Reason;
    public BetterWith(string consumer, string provider, string reason) { Consumer = consumer; Provider = provider; Reason = reason; }
    public override string ToString() => Consumer + " works better with " + Provider + " (" + Reason + ")";
}

public static class ModCapabilityRegistry
{
    private static readonly Dictionary<string, ModCapabilityManifest> ByMod = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copy of the values, so later Register or Reset calls don't change a list already
    /// handed out.
    /// </summary>
    public static IReadOnlyCollection<ModCapabilityManifest> All => ByMod.Values.ToList();

    public static void Reset() => ByMod.Clear();

    public static void Register(ModCapabilityManifest? m)
    {
        // A null manifest is ignored.
        if (m != null) ByMod[m.ModId] = m;
    }

    public static ModCapabilityManifest? Parse(string modId, string modJsonText)
    {
        if (string.IsNullOrWhiteSpace(modJsonText)) return null;
        try
        {
            using var doc = JsonDocument.Parse(modJsonText);
            // A missing or non-object block gives null, which is different from an empty manifest.
            if (!doc.RootElement.TryGetProperty("capabilities", out var caps) ||
                caps.ValueKind != JsonValueKind.Object) return null;

            var m = new ModCapabilityManifest(modId);

            if (caps.TryGetProperty("provides", out var prov) && prov.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in prov.EnumerateArray())
                {
                    string? name = null; int pri = 100; string mode = "exclusive";
                    // Elements that are neither strings nor objects leave name null, and entries
                    // whose name CapabilityId.TryParse rejects are dropped without a warning.
                    if (el.ValueKind == JsonValueKind.String) name = el.GetString();
                    else if (el.ValueKind == JsonValueKind.Object)
                    {
                        if (el.TryGetProperty("id", out var i)) name = i.GetString();
                        if (el.TryGetProperty("priority", out var pr) && pr.TryGetInt32(out int p)) pri = p;
                        // A non-string id or mode makes GetString throw, and the catch below then
                        // drops the whole manifest.
                        if (el.TryGetProperty("mode", out var md)) mode = md.GetString() ?? mode;
                    }
                    if (CapabilityId.TryParse(name, out var id))
                    {
                        m.Provides.Add(new ModCapabilityManifest.ProvideDecl(id, pri, mode));
                        m.ProducesFamilies.Add(id.Family);
                    }
                }
            }

            foreach (var raw in ReadStrings(caps, "contributes"))
            {
                // The family is added even when the full id fails to parse, so such an entry still
                // counts for better-with links but not for reconciliation.
                var fam = ModCapabilityManifest.FamilyOf(raw);
                if (fam != null) m.ProducesFamilies.Add(fam);
                if (CapabilityId.TryParse(raw, out var cid)) m.Contributes.Add(cid);
            }

            foreach (var f in ReadStrings(caps, "consumes")
                               .Select(ModCapabilityManifest.FamilyOf)
                               .Where(f => f != null)!)
                m.ConsumesFamilies.Add(f!);

            foreach (var ev in ReadStrings(caps, "publishes")) m.Publishes.Add(ev);
            foreach (var ev in ReadStrings(caps, "subscribes")) m.Subscribes.Add(ev);

            return m;
        }
        catch (Exception ex)
        {
            // Any parse failure leaves the mod with no manifest at all; it is logged, not
            // rethrown.
            AshLog.ModWarn(modId, "[broker] capabilities block parse failed (ignored): " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A missing or non-array property yields nothing, and non-string elements are skipped.
    /// </summary>
    static IEnumerable<string> ReadStrings(JsonElement obj, string prop)
    {
        if (obj.TryGetProperty(prop, out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray())
                if (el.ValueKind == JsonValueKind.String) yield return el.GetString()!;
    }

    /// <summary>
    /// Checks every ordered pair of manifests, so links can run both ways. For example, if A
    /// consumes "weather" and B provides "weather@1", that gives "A works better with B (weather)".
    /// Family and event matches are merged, and duplicates are removed case-sensitively.
    /// </summary>
    public static List<BetterWith> ComputeBetterWith()
    {
        var outList = new List<BetterWith>();
        var all = ByMod.Values.ToList();
        foreach (var consumer in all)
            foreach (var provider in all)
            {
                if (ReferenceEquals(consumer, provider)) continue;
                var reasons = new List<string>();
                reasons.AddRange(consumer.ConsumesFamilies.Where(provider.ProducesFamilies.Contains));
                reasons.AddRange(consumer.Subscribes.Where(provider.Publishes.Contains));
                if (reasons.Count > 0)
                    outList.Add(new BetterWith(consumer.ModId, provider.ModId, string.Join(", ", reasons.Distinct())));
            }
        return outList;
    }

    /// <summary>
    /// Works in two passes. Each capability a manifest declares must have a broker provider from
    /// that same mod, and each broker provider must be declared by its mod's manifest. A capability
    /// declared twice yields two warnings.
    /// </summary>
    public static List<string> Reconcile(WorldStateBroker broker)
    {
        var warnings = new List<string>();

        foreach (var m in ByMod.Values)
            foreach (var cap in m.Provides.Select(pd => pd.Id).Concat(m.Contributes))
            {
                bool registered = broker.DescribeProviders(cap)
                                        .Any(p => string.Equals(p.ModId, m.ModId, StringComparison.OrdinalIgnoreCase));
                if (!registered)
                    warnings.Add($"DECLARED-NOT-REGISTERED: '{m.ModId}' declares it provides/contributes {cap} but no matching provider registered.");
            }

        foreach (var cap in broker.RegisteredCapabilities())
            foreach (var pd in broker.DescribeProviders(cap))
            {
                // Providers registered under the core id are never checked against manifests.
                if (string.Equals(pd.ModId, ModFault.CoreId, StringComparison.OrdinalIgnoreCase)) continue;
                // Mods that registered providers but have no manifest are skipped, so only mods
                // that declare capabilities get a REGISTERED-NOT-DECLARED warning.
                if (!ByMod.TryGetValue(pd.ModId, out var man)) continue;
                if (man.Provides.Any(x => x.Id.Equals(cap))) continue;
                if (man.Contributes.Any(c => c.Equals(cap)))    continue;
                warnings.Add($"REGISTERED-NOT-DECLARED: '{pd.ModId}' registered a provider for {cap} but its manifest doesn't declare it.");
            }

        return warnings;
    }

    /// <summary>
    /// Matching uses the consumer's set, which ignores case but holds families only, so passing
    /// "weather@2" finds nothing.
    /// </summary>
    public static IReadOnlyList<string> ConsumersOf(string family)  => ByMod.Values.Where(m => m.ConsumesFamilies.Contains(family)).Select(m => m.ModId).ToList();
    public static IReadOnlyList<string> PublishersOf(string ev)     => ByMod.Values.Where(m => m.Publishes.Contains(ev)).Select(m => m.ModId).ToList();
    public static IReadOnlyList<string> SubscribersOf(string ev)    => ByMod.Values.Where(m => m.Subscribes.Contains(ev)).Select(m => m.ModId).ToList();
    /// <summary>
    /// Duplicates are removed ignoring case, keeping the first spelling seen, and the result is
    /// then sorted with the default string comparer.
    /// </summary>
    public static IReadOnlyList<string> AllEvents()
        => ByMod.Values.SelectMany(m => m.Publishes.Concat(m.Subscribes)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e).ToList();

    public static void LogSummary(WorldStateBroker broker)
    {
        var links = ComputeBetterWith();
        AshLog.Info($"[broker] capability manifests: {ByMod.Count} mod(s) declared; {links.Count} 'better with' link(s).");
        foreach (var l in links) AshLog.Info("[broker]   ~ " + l);

        var warnings = Reconcile(broker);
        if (warnings.Count == 0) { AshLog.Info("[broker] declared-vs-registered reconciliation: clean."); return; }
        foreach (var w in warnings) AshLog.Warn("[broker]   ! " + w);
    }
}
