/*
 * Times the game's mod manager in two ways and reports both to the log and to a JSON file beside
 * this assembly. Install runs first: when the gate file is present it sets Enabled and patches
 * LoadMods, so the prefix and postfix share a counter and a stopwatch and keep only the first
 * call's time in _loadModsMs. RunAndReport must come later. It resolves the Recorder generics by
 * reflection and builds a stub mod tree under the temp folder for each count. It times four stages
 * per count through Measure, logs a table and hands the rows to Write. The temp tree is removed at
 * the end whatever happened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader
{
    /// Native-mod-manager load benchmark. Gate: `ashloader.modbench.txt` beside the DLL; results land
    /// in `ashloader.modbench.json`. The game's own mod manager does the work — two things, both
    /// written to the log:
    ///
    ///   • an IN-SITU timing of the real `Ascent.Engine.ModManager.LoadMods()` that already runs —
    ///     LoadMods() is patched, the game does its own normal start-up, and the patch times the first
    ///     real call.
    ///   • a SYNTHETIC scaling curve: the manager's own primitives — `Recorder.ReadSimple<ModMetaData>`
    ///     for an About.xml and `Recorder.WriteSimple<List<string>>` / `ReadSimple<List<string>>` for a
    ///     mod-order list — run over a synthetic mod folder, one sweep per mod count.
    ///
    /// Every mod count in the curve is made up; the in-situ figure is the one real sample, and the
    /// JSON keeps the two clearly separate.
    internal static class NativeModBench
    {
        private const string FlagFileName = "ashloader.modbench.txt"; // gate
        private const string ReportFileName = "ashloader.modbench.json";

        /// Synthetic mod counts.
        private static readonly int[] Counts = { 1, 10, 50, 100, 500 };

        /// <summary>
        /// Counts LoadMods calls so the postfix can tell the first call from any later reload.
        /// </summary>
        private static int _loadModsSeen;
        private static readonly Stopwatch _loadMods = new Stopwatch();
        public static bool Enabled { get; private set; }
        /// <summary>
        /// Stays at -1 until the first LoadMods call completes; Ms and Num turn -1 into "n/a" and
        /// "null".
        /// </summary>
        private static double _loadModsMs = -1;

        public static void Install(Harmony harmony)
        {
            try
            {
                var dir = LoaderDir();
                // Without the flag file nothing is patched and Enabled stays false, so
                // RunAndReport returns at once.
                if (dir == null || !File.Exists(Path.Combine(dir, FlagFileName))) return;
                // Enabled is set before the LoadMods lookup, so a missing LoadMods skips only the
                // in-situ timing and the synthetic curve still runs.
                Enabled = true;

                var mm = GameTypes.Resolve("Ascent.Engine.ModManager");
                var loadMods = mm == null ? null : AccessTools.Method(mm, "LoadMods");
                if (loadMods == null)
                {
                    AshLog.Warn("Native mod bench: ModManager.LoadMods not found — the in-situ timing will be skipped.");
                    return;
                }
                // Prefix and postfix are private, so they are found with NonPublic; a null
                // MethodInfo here throws and is caught as an install failure.
                harmony.Patch(loadMods,
                    prefix: new HarmonyMethod(typeof(NativeModBench).GetMethod(nameof(LoadModsPrefix), BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(NativeModBench).GetMethod(nameof(LoadModsPostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                AshLog.Info("Native mod bench: ARMED (ashloader.modbench.txt present) — timing ModManager.LoadMods.");
            }
            catch (Exception ex) { AshLog.Error("Native mod bench failed to install", ex); }
        }

        /// <summary>
        /// Restart zeroes the stopwatch on every call, so each postfix stops a timing that began at
        /// the matching prefix.
        /// </summary>
        private static void LoadModsPrefix() { _loadModsSeen++; _loadMods.Restart(); }
        private static void LoadModsPostfix()
        {
            _loadMods.Stop();
            // Later calls still restart and stop the stopwatch, but they never overwrite the first
            // value.
            if (_loadModsSeen == 1) _loadModsMs = _loadMods.Elapsed.TotalMilliseconds; // the boot load, not reloads
        }

        public static void RunAndReport()
        {
            if (!Enabled) return;
            string root = null;
            try
            {
                var dec = ModLoaderCore.DecAssembly;
                if (dec == null) { AshLog.Warn("Native mod bench: dec assembly not found — nothing to measure."); return; }
                var recorder = dec.GetType("Dec.Recorder");
                var modMeta = GameTypes.Resolve("Ascent.Engine.ModMetaData");
                if (recorder == null || modMeta == null)
                { AshLog.Warn("Native mod bench: Dec.Recorder / ModMetaData not found — nothing to measure."); return; }

                var generics = recorder.GetMethods(BindingFlags.Public | BindingFlags.Static);
                // Takes the first public static generic definition with the name; the argument
                // arrays below must match that overload's parameter count, or Invoke throws.
                var writeSimple = generics.FirstOrDefault(m => m.Name == "WriteSimple" && m.IsGenericMethodDefinition);
                var readSimple = generics.FirstOrDefault(m => m.Name == "ReadSimple" && m.IsGenericMethodDefinition);
                if (writeSimple == null || readSimple == null)
                { AshLog.Warn("Native mod bench: Recorder.ReadSimple/WriteSimple not found — nothing to measure."); return; }

                // Closes the open generics once so the timed loops pay only the cost of Invoke and
                // the call itself.
                var readMeta = readSimple.MakeGenericMethod(modMeta);
                var readList = readSimple.MakeGenericMethod(typeof(List<string>));
                var writeList = writeSimple.MakeGenericMethod(typeof(List<string>));

                // A fixed folder name, so a leftover tree from an earlier run is reused and then
                // deleted in the finally block.
                root = Path.Combine(Path.GetTempPath(), "renrimex-modbench");
                Directory.CreateDirectory(root);

                // One sacrificial pass first, so the smallest sample is not also the one that paid the
                // first use of Recorder/ReadSimple.
                try
                {
                    var warm = Path.Combine(root, "warm");
                    BuildStubs(warm, 1);
                    var xml = File.ReadAllText(Path.Combine(warm, "mod0", "About.xml"));
                    // Four arguments for ReadSimple and three for WriteSimple, matching the calls
                    // in the timed stages.
                    readMeta.Invoke(null, new object[] { xml, "ModInfo", "input", null });
                    var names = new List<string> { "mod0" };
                    var written = (string)writeList.Invoke(null, new object[] { names, "ModOrder", null });
                    readList.Invoke(null, new object[] { written, "ModOrder", "input", null });
                }
                catch (Exception warmEx)
                {
                    // A failed warm-up is not fatal; the sweep still runs and each Measure call
                    // does its own untimed first pass.
                    AshLog.Warn("Native mod bench: warm-up failed (" + warmEx.GetType().Name + ") — the smallest sample may read high.");
                }

                var rows = new List<string>();
                AshLog.Info("── Native mod manager — synthetic scaling ────────────────────────────────");
                AshLog.Info($"  {"mods",6}  {"scan",12}  {"About.xml",12}  {"list write",12}  {"list read",12}  {"per mod",12}");

                foreach (var n in Counts)
                {
                    // Each count gets its own subfolder, so the scan sees exactly n mod
                    // directories and none from other counts.
                    var run = Path.Combine(root, "n" + n);
                    BuildStubs(run, n);

                    // 1. the manager's own disk walk: list the mod folders, read each About.xml's bytes.
                    var scan = Measure(() =>
                    {
                        foreach (var dir in Directory.EnumerateDirectories(run))
                        {
                            var about = Path.Combine(dir, "About.xml");
                            // The text is discarded; the stage measures only directory listing and
                            // file reads.
                            if (File.Exists(about)) _ = File.ReadAllText(about);
                        }
                        return 0;
                    });

                    // 2. parse N About.xml payloads into ModMetaData — the manager's real per-mod parse.
                    var aboutXml = File.ReadAllText(Path.Combine(run, "mod0", "About.xml"));
                    var parse = Measure(() =>
                    {
                        for (var i = 0; i < n; i++)
                            _ = readMeta.Invoke(null, new object[] { aboutXml, "ModInfo", "input", null });
                        return n;
                    });

                    // 3. write one load-order list holding all N mods.
                    var names = Enumerable.Range(0, n).Select(i => "mod" + i).ToList();
                    // Captured by the lambda and set by both Measure passes, so it holds the list
                    // text the read stage parses.
                    string written = null;
                    var write = Measure(() =>
                    {
                        written = (string)writeList.Invoke(null, new object[] { names, "ModOrder", null });
                        return n;
                    });

                    // 4. read it back.
                    var read = written == null
                        ? -1
                        : Measure(() =>
                        {
                            _ = readList.Invoke(null, new object[] { written, "ModOrder", "input", null });
                            return n;
                        });

                    // A failed stage (-1) counts as zero, so the per-mod figure covers only stages
                    // that ran. For example, scan 2, parse 10, write -1 and read -1 give 12 ms,
                    // which is 1.2 ms per mod at n = 10.
                    var total = Math.Max(0, scan) + Math.Max(0, parse) + Math.Max(0, write) + Math.Max(0, read);
                    AshLog.Info($"  {n,6}  {Ms(scan),12}  {Ms(parse),12}  {Ms(write),12}  {Ms(read),12}  {Ms(total / n) + "/mod",12}");
                    // Rows are hand-built JSON fragments; Num writes a failed stage as a JSON
                    // null.
                    rows.Add($"    {{\"mods\": {n}, \"scanMs\": {Num(scan)}, \"aboutParseMs\": {Num(parse)}, " +
                             $"\"listWriteMs\": {Num(write)}, \"listReadMs\": {Num(read)}}}");
                }

                AshLog.Info(_loadModsMs >= 0
                    ? $"  in situ: the game's own ModManager.LoadMods() took {Ms(_loadModsMs)} on this install."
                    : "  in situ: ModManager.LoadMods() was not observed (patch missing or never called).");
                AshLog.Info("  ★ The curve is SYNTHETIC — same primitives, temp data, no game state touched. The");
                AshLog.Info("    in-situ figure is one real sample. They answer different questions; do not average them.");

                // Only reached when the sweep finished; an exception above skips the report but
                // still runs the cleanup.
                Write(rows);
            }
            catch (Exception ex) { AshLog.Error("Native mod bench failed", ex); }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the logged result or error.
                try { if (root != null && Directory.Exists(root)) Directory.Delete(root, true); } catch { }
            }
        }

        private static void BuildStubs(string root, int n)
        {
            Directory.CreateDirectory(root);
            for (var i = 0; i < n; i++)
            {
                var dir = Path.Combine(root, "mod" + i);
                Directory.CreateDirectory(dir);
                // The same XML shape for every stub, with an empty GameVersion element; only the
                // number in Name changes.
                File.WriteAllText(Path.Combine(dir, "About.xml"),
                    "<ModInfo><Name>Benchmark Mod " + i + "</Name><Author>bench</Author><ModVersion>1.0.0</ModVersion><GameVersion></GameVersion></ModInfo>");
            }
        }

        // One warm-up pass so the very first sample is not also the first run of the JIT/page-cache.
        private static double Measure(System.Func<int> work)
        {
            // The first call is untimed and only the second is measured; if either call throws, -1
            // is returned instead of a time.
            try { _ = work(); } catch { return -1; }
            var sw = Stopwatch.StartNew();
            try { _ = work(); } catch { return -1; }
            sw.Stop();
            return sw.Elapsed.TotalMilliseconds;
        }

        private static void Write(List<string> rows)
        {
            try
            {
                // The report goes beside the loaded DLL, next to the gate file; if that folder
                // cannot be found, nothing is written.
                var dir = LoaderDir();
                if (dir == null) return;
                var sb = new System.Text.StringBuilder();
                sb.Append("{\n  \"schema\": 1,\n");
                sb.Append("  \"inSituLoadModsMs\": ").Append(Num(_loadModsMs)).Append(",\n");
                sb.Append("  \"note\": \"inSitu is one real sample of the game's own LoadMods(); the curve is ")
                  .Append("synthetic — same primitives, temp data, no game state touched.\",\n");
                // An empty curve still produces a valid empty array, because Join over no rows
                // yields "".
                sb.Append("  \"curve\": [\n").Append(string.Join(",\n", rows)).Append("\n  ]\n}\n");
                File.WriteAllText(Path.Combine(dir, ReportFileName), sb.ToString());
                AshLog.Info("Native mod bench: wrote " + ReportFileName);
            }
            catch (Exception ex) { AshLog.Error("Native mod bench: could not write the report", ex); }
        }

        private static string LoaderDir()
        {
            // Any failure to locate the assembly yields null, which Install treats as "no gate"
            // and Write as "nowhere to write".
            try { return Path.GetDirectoryName(typeof(NativeModBench).Assembly.Location); }
            catch { return null; }
        }
        /// <summary>
        /// For example, -1 gives "n/a", 0.25 gives "250 µs" and 12.3456 gives "12.35 ms".
        /// </summary>
        private static string Ms(double ms) => ms < 0 ? "n/a" : ms < 1 ? (ms * 1000).ToString("0") + " µs" : ms.ToString("0.##") + " ms";
        /// <summary>
        /// Invariant culture keeps "." as the decimal point, so the JSON stays parseable; 1.23456
        /// becomes "1.2346" and -1 becomes null.
        /// </summary>
        private static string Num(double d) => d < 0 ? "null" : d.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }
}
