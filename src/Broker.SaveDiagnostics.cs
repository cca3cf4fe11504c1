using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AshHarmony;

namespace RenriMex.ModLoader;

/// <summary>
/// Save-safe diagnostics: remember which mod provided which broker
/// capability at save time, and surface a concise notice on the next load when
/// that changed.
///
/// <para>
/// Blob format 1:
/// <c>{"format":1,"bindings":{"<i>namespace.name</i>":"<i>modId</i>", ...}}</c>
/// with fully-qualified capability keys.  Deserialized with
/// <see cref="System.Text.Json.JsonSerializer"/> directly.
/// </para>
/// </summary>
public static class BrokerSaveDiagnostics
{
    public const string ModId = "renrimex.loader.saves";
    private const string Key = "broker.resolution";
    private const int BlobVersion = 1;

    /// <summary>What the broker fell back to, rather than a mod: resolved, but
    /// served by the platform's own default algorithm.</summary>
    private const string LoaderProvider = "renrimex.loader";

    /// <summary>Prefix a composed binding's ids are written behind.</summary>
    private const string ComposedPrefix = "composed:";

    private static readonly object Gate = new();
    private static readonly List<string> _notices = new();

    /// <summary>Notices raised by the most recent load, newest last.  Public so
    /// tests and future tooling can read them without scraping the log.</summary>
    public static IReadOnlyList<string> Notices
    {
        get { lock (Gate) return _notices.ToArray(); }
    }

    /// <summary>Registers the save hooks.</summary>
    public static void Install()
        => ModSaveData.Register(ModId, Key, BlobVersion, Save, Load);

    /// <summary>Test seam: drop recorded notices so two independent load passes
    /// can be compared in one AppDomain.</summary>
    public static void Reset() { lock (Gate) _notices.Clear(); }

    /// <summary>
    /// The resolution a broker currently holds: for every registered capability,
    /// the mod the broker would call the provider.  For an
    /// <see cref="ResolutionMode.Aggregate"/> capability every enabled
    /// contributor is recorded.  A capability with no enabled provider falls
    /// back to the loader provider.
    /// </summary>
    internal static Dictionary<string, string> CurrentBindings(WorldStateBroker broker)
    {
        // Keys are fully-qualified capability ids, matched case-insensitively when compared on
        // load.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (broker == null) return result;
        foreach (var id in broker.RegisteredCapabilities())
        {
            if (!broker.TryGetCapabilityInfo(id, out var mode, out _)) continue;
            var enabled = broker.DescribeProviders(id)
                .Where(p => p.Enabled && !ModFault.IsDisabled(p.ModId))
                .ToList();
            if (enabled.Count == 0)
            {
                // Resolved, but by the loader's own algorithm — and that has to
                // be recorded, or the next load could not tell "now provided by
                // the loader" apart from "never resolved".
                result[id.ToString()] = LoaderProvider;
                continue;
            }
            if (mode == ResolutionMode.Aggregate)
            {
                // Every contributor, not just the winner's id: the broker sums
                // the whole chain, so a save that recorded only the
                // highest-priority mod would read back as unchanged after a
                // second contributor was switched on.
                var mods = enabled.Select(p => p.ModId)
                    .OrderBy(m => m, StringComparer.OrdinalIgnoreCase);
                result[id.ToString()] = ComposedPrefix + string.Join(",", mods);
            }
            else
            {
                // The highest effective priority wins. On a tie, the lower load order wins.
                var winner = enabled
                    .OrderByDescending(p => p.EffectivePriority)
                    .ThenBy(p => p.LoadOrder)
                    .First();
                result[id.ToString()] = winner.ModId;
            }
        }
        return result;
    }

    /// <summary>The blob the running broker would write right now.</summary>
    public static string Save()
        => JsonSerializer.Serialize(new Blob { bindings = CurrentBindings(WorldStateBroker.Instance) });

    /// <summary>Restore callback.  A version or shape that does not match is
    /// version information, not an error: it is logged in place and dropped —
    /// never thrown across AshHarmony.</summary>
    public static void Load(ModSaveLoad info)
    {
        // Cleared first, so a load that is skipped or fails leaves no notices from an earlier
        // load.
        lock (Gate) _notices.Clear();

        if (info == null || !info.Existed || string.IsNullOrEmpty(info.Data)) return;

        // Any other blob version is skipped rather than interpreted.
        if (info.Version != BlobVersion)
        {
            AshLog.Info($"[broker] save-diagnostics blob v{info.Version} != v{BlobVersion} — skipping delta notice.");
            return;
        }

        Dictionary<string, string> was;
        try
        {
            // A blob holding JSON null, or lacking "bindings", yields null and produces no
            // notices.
            was = JsonSerializer.Deserialize<Blob>(info.Data)?.bindings;
            if (was == null) return;
        }
        catch (Exception ex)
        {
            AshLog.Error("[broker] failed reading save-diagnostics blob (non-fatal)", ex);
            return;
        }

        var now = CurrentBindings(WorldStateBroker.Instance);
        var notices = new List<string>();

        foreach (var kv in was)
        {
            var capability = kv.Key;
            var recorded = kv.Value;
            if (!now.TryGetValue(capability, out var current))
            {
                notices.Add($"{capability}: no longer registered (was provided by {Describe(recorded)}).");
            }
            else if (!string.Equals(recorded, current, StringComparison.OrdinalIgnoreCase))
            {
                // Either side of the change may be the loader default.
                if (current == LoaderProvider)
                {
                    notices.Add($"{capability}: was provided by {Describe(recorded)}; it is now unavailable, so " +
                                $"the loader default answers. Derived values may differ.");
                }
                else if (recorded == LoaderProvider)
                {
                    notices.Add($"{capability}: was answered by the loader default; it is now provided by " +
                                $"{Describe(current)}. Derived values may differ.");
                }
                else
                {
                    notices.Add($"{capability}: was provided by {Describe(recorded)}; it is now provided by " +
                                $"{Describe(current)}. Derived values may differ.");
                }
            }
        }

        // Newly registered capabilities are only logged. They never become notices, so Notices
        // reflects only lost or changed bindings.
        foreach (var capability in now.Keys.Where(k => !was.ContainsKey(k)))
            AshLog.Info($"[broker] save-diagnostics: {capability} is new since this save was written.");

        // Added in one step under the lock, so readers of Notices never see a partial set.
        lock (Gate) _notices.AddRange(notices);

        if (notices.Count == 0)
            AshLog.Info("[broker] save-diagnostics: provider bindings unchanged since this save.");
        else
            foreach (var n in notices) AshLog.Warn("[broker] save-diagnostics: " + n);
    }

    /// <summary>A recorded or current binding, rendered for a notice — naming
    /// the loader where that is what the broker actually answers with.</summary>
    private static string Describe(string binding)
    {
        // Renders a binding for a notice: null or empty becomes "(unknown)", LoaderProvider
        // becomes "the loader default", a composed binding lists its contributors, and any other
        // value is quoted as a mod id.
        if (string.IsNullOrEmpty(binding)) return "(unknown)";
        if (binding == LoaderProvider) return "the loader default";
        if (binding.StartsWith(ComposedPrefix, StringComparison.Ordinal))
        {
            var mods = binding.Substring(ComposedPrefix.Length);
            return string.IsNullOrEmpty(mods) ? "no contributors" : "contributors [" + mods + "]";
        }
        return "'" + binding + "'";
    }

    private sealed class Blob
    {
        /// <summary>
        /// Lower-case property names are serialized as written, giving the "format" and "bindings"
        /// keys of blob format 1.
        /// </summary>
        public int format { get; set; } = BlobVersion;
        public Dictionary<string, string> bindings { get; set; } = new();
    }
}
