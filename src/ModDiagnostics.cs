using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// The host's diagnostic report: every discovered mod gets an outcome — loaded, disabled,
    /// rejected or incompatible — and lands in <c>ashloader.diag.json</c> together with boot phase
    /// timings, so the report can be read as DATA rather than from the log.
    ///
    /// This is NOT a mod API. Hence `internal`.
    /// </summary>
    internal static class ModDiagnostics
    {
        public const string ReportFileName = "ashloader.diag.json";

        internal sealed class Entry
        {
            public string Id;
            public string? Name;
            public string? Version;
            public string? Author;
            public string? Dir;
            public string Outcome = "unknown";      // loaded | disabled | rejected | incompatible | excluded | unknown
            public string? DependencyRule;          // exclusion rule, when the node was excluded
            public string? DependencyDetail;
            public string Signature = "unknown";
            public string? SignatureReason;
            public bool IdentitySealed;
            public bool HasDecs;
            public int Assemblies;
        }

        private static readonly List<Entry> _entries = new List<Entry>();
        private static readonly Stopwatch _boot = new Stopwatch();
        private static readonly List<(string name, double ms)> _phases = new List<(string, double)>();
        private static double _lastPhaseMark;
        private static bool _decParseCompleted;
        private static int _decModules;

        /// <summary>The Dec compiler handed over a structurally valid project tree.</summary>
        public static void DecParseCompleted() => _decParseCompleted = true;

        /// <summary>A mod's pre-load module set was included into the compile.</summary>
        public static void DecModulesAdded(int n) => _decModules = n;

        /// <summary>Boot entered — the time origin for the report.</summary>
        public static void BootStarted()
        {
            // Every collection and flag is reset, so a second boot in one process does not carry
            // over the previous boot's entries or phases.
            _boot.Restart();
            _lastPhaseMark = 0d;
            _phases.Clear();
            _entries.Clear();
            _decParseCompleted = false;
            _decModules = 0;
        }

        /// <summary>Mark a named phase boundary; each call records the time THIS phase took.</summary>
        public static void Phase(string name)
        {
            try
            {
                double now = _boot.Elapsed.TotalMilliseconds;
                // Each phase records the time since the previous mark; the first call measures
                // from boot start.
                _phases.Add((name, now - _lastPhaseMark));
                _lastPhaseMark = now;
            }
            catch { }
        }

        public static Entry Record(string id)
        {
            // Lookup is case-insensitive, so records for "Foo" and "foo" merge into one entry.
            var e = _entries.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (e == null) { e = new Entry { Id = id }; _entries.Add(e); }
            return e;
        }

        public static void NoteAssembly(string? modId)
        {
            // A null modId records nothing rather than failing the caller.
            try { if (modId != null) Record(modId).Assemblies++; }
            catch { }
        }

        /// <summary>Write the report. Called once at the end of boot, so every outcome below is final.</summary>
        public static void Write()
        {
            try
            {
                // The report is written beside the loader assembly; an empty location, as for an
                // assembly loaded from bytes, skips the write.
                var dir = Path.GetDirectoryName(typeof(ModDiagnostics).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;

                int loaded     = _entries.Count(e => e.Outcome == "loaded");
                int disabled   = _entries.Count(e => e.Outcome == "disabled");
                int rejected   = _entries.Count(e => e.Outcome == "rejected");
                int incompat   = _entries.Count(e => e.Outcome == "incompatible");
                int excluded   = _entries.Count(e => e.Outcome == "excluded");

                var sb = new StringBuilder();
                // JSON is assembled by hand so key order and layout stay fixed; every string must
                // go through Q and every number through Num.
                sb.Append("{\n");
                sb.Append("  \"schema\": 1,\n");
                sb.Append("  \"bootMs\": ").Append(Num(_boot.Elapsed.TotalMilliseconds)).Append(",\n");

                // ---- phases: ms spent in each named phase, in order. ----------------------------
                sb.Append("  \"phases\": {");
                for (int i = 0; i < _phases.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("\n    ").Append(Q(_phases[i].name)).Append(": ").Append(Num(_phases[i].ms));
                }
                // An empty phase list produces "{}" rather than a brace split across lines.
                sb.Append(_phases.Count > 0 ? "\n  }" : "}").Append(",\n");

                // ---- game: host-wide facts about this boot. ---------------------------------------
                sb.Append("  \"game\": {\n");
                sb.Append("    \"entityLayerGeneration\": ").Append(Q(GameTypes.Generation)).Append(",\n");
                sb.Append("    \"bindingsUnresolved\": ").Append(GameTypes.Unresolved.Count).Append(",\n");
                sb.Append("    \"decParseCompleted\": ").Append(_decParseCompleted ? "true" : "false").Append(",\n");
                sb.Append("    \"decDefsTotal\": ").Append(DecDatabaseCount()).Append(",\n");
                sb.Append("    \"modDecModules\": ").Append(_decModules).Append("\n");
                sb.Append("  },\n");

                sb.Append("  \"mods\": {\n");
                sb.Append("    \"discovered\": ").Append(_entries.Count).Append(",\n");
                sb.Append("    \"loaded\": ").Append(loaded).Append(",\n");
                sb.Append("    \"disabled\": ").Append(disabled).Append(",\n");
                sb.Append("    \"rejected\": ").Append(rejected).Append(",\n");
                sb.Append("    \"incompatible\": ").Append(incompat).Append(",\n");
                // Every discovered mod should reach exactly one outcome.
                sb.Append("    \"accountedFor\": ").Append(loaded + disabled + rejected + incompat + excluded == _entries.Count ? "true" : "false").Append(",\n");
                // Mods the fault breaker disabled after recording faults against them.
                sb.Append("    \"breakerDisabled\": ").Append(_entries.Count(e => SafeIsDisabled(e.Id) && SafeFaultCount(e.Id) > 0)).Append(",\n");
                sb.Append("    \"entries\": [");
                for (int i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("\n      {")
                      .Append("\"id\": ").Append(Q(e.Id)).Append(", ")
                      .Append("\"name\": ").Append(Q(e.Name)).Append(", ")
                      .Append("\"version\": ").Append(Q(e.Version)).Append(", ")
                      .Append("\"author\": ").Append(Q(e.Author)).Append(", ")
                      .Append("\"outcome\": ").Append(Q(e.Outcome)).Append(", ")
                      .Append("\"dependencyRule\": ").Append(Q(e.DependencyRule)).Append(", ")
                      .Append("\"dependencyDetail\": ").Append(Q(e.DependencyDetail)).Append(", ")
                      .Append("\"signature\": ").Append(Q(e.Signature)).Append(", ")
                      .Append("\"signatureReason\": ").Append(Q(e.SignatureReason)).Append(", ")
                      .Append("\"identitySealed\": ").Append(e.IdentitySealed ? "true" : "false").Append(", ")
                      .Append("\"hasDecs\": ").Append(e.HasDecs ? "true" : "false").Append(", ")
                      .Append("\"assemblies\": ").Append(e.Assemblies).Append(", ")
                      // The repair-cycle rollup: faults recorded against this mod.
                      .Append("\"faults\": ").Append(SafeFaultCount(e.Id)).Append(", ")
                      .Append("\"breakerDisabled\": ").Append(SafeIsDisabled(e.Id) ? "true" : "false").Append(", ")
                      .Append("\"perf\": ").Append(PerfFor(e.Id))
                      .Append('}');
                }
                // Matches the empty-object handling of phases so an empty list writes "[]".
                sb.Append(_entries.Count > 0 ? "\n    ]\n" : "]\n");
                sb.Append("  }\n");
                sb.Append("}\n");

                File.WriteAllText(Path.Combine(dir, ReportFileName), sb.ToString());
                AshLog.Info($"Diagnostics: {_entries.Count} mod(s) accounted for " +
                            $"({loaded} loaded, {disabled} disabled, {rejected} rejected, {incompat} incompatible) " +
                            $"— {ReportFileName} written.");
            }
            catch (Exception e)
            {
                AshLog.Error("Diagnostics report failed", e);
            }
        }

        /// <summary>
        /// Best-effort read of <c>Dec.Database.Count</c> by reflection on the loaded Dec assembly.
        /// `-1` means "not available in this process", so the JSON slot always stays a number.
        /// </summary>
        private static long DecDatabaseCount()
        {
            try
            {
                var t = ModLoaderCore.DecAssembly?.GetType("Dec.Database");
                var v = t?.GetProperty("Count", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                // Only an int result counts; any other type, or a missing type or property, yields
                // -1.
                return v is int i ? i : -1L;
            }
            catch { return -1L; }
        }

        /// <summary>This mod's rows in ModPerf, as one compact JSON object spliced into its entry;
        /// "null" when the mod has no rows.</summary>
        private static string PerfFor(string modId)
        {
            try
            {
                var rows = ModPerf.Snapshot().Where(s => string.Equals(s.ModId, modId, StringComparison.OrdinalIgnoreCase)).ToList();
                if (rows.Count == 0) return "null";
                long calls = rows.Sum(s => s.Calls);
                double total = rows.Sum(s => s.TotalMs), max = rows.Max(s => s.MaxMs);
                return "{\"calls\": " + calls
                     + ", \"totalMs\": " + Num(total)
                     + ", \"maxMs\": " + Num(max)
                     + ", \"avgMs\": " + Num(calls > 0 ? total / calls : 0d) + "}";
            }
            catch { return "null"; }
        }

        private static int SafeFaultCount(string id)
        {
            try { return ModFault.FaultCount(id); }
            catch { return 0; }
        }

        private static bool SafeIsDisabled(string id)
        {
            try { return ModFault.IsDisabled(id); }
            catch { return false; }
        }

        private static int SafeDisabledCount()
        {
            try { return ModFault.DisabledMods.Count; }
            catch { return 0; }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot under any locale, and at most three
        /// decimals, e.g. 12.34567 writes 12.346.
        /// </summary>
        private static string Num(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        private static string Q(string? s) =>
            s == null
                ? "null"
                : "\"" + System.Text.RegularExpressions.Regex.Replace(
                      s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " "),
                      @"[\x00-\x1f]", c => "\\u" + ((int)c.Value[0]).ToString("x4")) + "\"";
    }
}
