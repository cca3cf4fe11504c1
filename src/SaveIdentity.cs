using System.Globalization;
using System.Reflection;

namespace RenriMex.ModLoader;

/// <summary>
/// The save's ORIGIN identity, the stable fingerprint a sidecar carries and that gates whether
/// another save's sidecar may OVERWRITE this store.
///
/// Behind a seam (probe) so no test needs a live world. The vanilla format has no native
/// identity: the active world's home-map seed is the probe. Outcomes are deliberately graded:
/// an UNCHECKED sidecar (unavailable/failure) is accepted — hard exclusion would be a
/// migration tax on every older save for mods the player doesn't have; only a sidecar
/// that actively PROVES a different save (a real probe value mismatching) is excluded.
/// </summary>
internal static class SaveIdentity
{
    /// <summary>
    /// This flag limits the failure warning to once per process, so a probe that keeps failing on
    /// every call does not flood the log.
    /// </summary>
    private static bool _warned;

    /// <summary>Test seam only: a probe returning the canonical id, or null for "unavailable".</summary>
    internal static Func<string?>? ProbeOverrideForTests;

    /// <summary>
    /// The current session's canonical identity id (e.g. "seed:12345"), or null when unavailable.
    /// Reads World.Active.HomeMap.Data.Seed only.
    /// </summary>
    internal static string? Current()
    {
        try
        {
            Assembly? gameAsm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetType("Ascent.Worlds.World", throwOnError: false) != null);
            // A missing assembly, no active world, or any missing link in the chain returns null
            // without a warning. That counts as "unavailable", not as a failure.
            if (gameAsm == null) return null; // common: no world yet / between sessions → null, no warn
            Type world = gameAsm.GetType("Ascent.Worlds.World")!;
            // Each member is tried first as a property and then as a field, so the probe works
            // whichever form the game build uses.
            object? active = world.GetProperty("Active", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                          ?? world.GetField("Active", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (active == null) return null;
            object? home = world.GetProperty("HomeMap", BindingFlags.Public | BindingFlags.Instance)?.GetValue(active)
                        ?? world.GetField("HomeMap", BindingFlags.Public | BindingFlags.Instance)?.GetValue(active);
            if (home == null) return null;
            object? data = home.GetType().GetField("Data", BindingFlags.Public | BindingFlags.Instance)?.GetValue(home)
                        ?? home.GetType().GetProperty("Data", BindingFlags.Public | BindingFlags.Instance)?.GetValue(home);
            if (data == null) return null;
            object? seed = data.GetType().GetField("Seed", BindingFlags.Public | BindingFlags.Instance)?.GetValue(data)
                        ?? data.GetType().GetProperty("Seed", BindingFlags.Public | BindingFlags.Instance)?.GetValue(data);
            if (seed == null) return null;
            // Accept any numeric-shaped value.
            return "seed:" + Convert.ToString(seed, CultureInfo.InvariantCulture);
        }
        catch (Exception e)
        {
            if (!_warned)
            {
                _warned = true;
                // Unchecked: sidecars are accepted this session WITHOUT the origin gate.
                AshLog.Warn("Save identity: could not fingerprint the world (" + e.Message + ") — sidecars will be accepted without the origin check this session.");
            }
            return null;
        }
    }

    /// <summary>
    /// When a test override is set, the live world is never probed.
    /// </summary>
    internal static string? CurrentOrOverride() => ProbeOverrideForTests != null ? ProbeOverrideForTests() : Current();
}
