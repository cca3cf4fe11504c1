// Single list of every binding the loader holds against the game's code: Harmony patch
// targets, game-visible bus emits, and the engine types features reflect into.
//
// Game types are reached structurally (no reference at compile time); GameTypes.Resolve
// degrades gracefully: an unresolved binding disables the feature, it never crashes.
// Candidate lists cover the known name history (e.g. entity layer Things→Entities); the
// resolved GameTypes.Generation is logged and written to ashloader.compat.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Static catalogue of bindings, built once when the class initializes. The Owner string
    /// decides handling: GameCompat.Report probes only entries whose Owner equals OwnerGame, so dec
    /// and Godot entries are listed but never checked at boot.
    /// </summary>
    public static class GameBindings
    {
        /// <summary>Which assembly owns the type.</summary>
        public const string OwnerGame = "game";   // game code — names are release-volatile
        /// <summary>
        /// Owner values are compared by plain string equality in GameCompat.Report, so tagging an
        /// entry OwnerDec or OwnerGodot keeps a missing type or member out of the unresolved count
        /// and the compat file.
        /// </summary>
        public const string OwnerDec  = "dec";    // Dec library
        /// <summary>Godot engine types — names are ENGINE API (stable across game releases), volatile only across engine upgrades.</summary>
        public const string OwnerGodot = "godot";

        /// <summary>
        /// Read-only descriptor of one binding; Feature is only a human-readable label and takes no
        /// part in resolution.
        /// </summary>
        public sealed class Binding
        {
            public string   Feature        { get; }
            public string   Owner          { get; }
            /// <summary>
            /// Order matters: GameTypes.Resolve tries these in array order against the game
            /// assembly and returns the first found. For the rig entry, "Ascent.Entities.RigNode"
            /// is tried before "Ascent.Things.RigController", so a build carrying both resolves to
            /// the Entities one.
            /// </summary>
            public string[] TypeCandidates { get; } // full names; first match wins
            /// <summary>
            /// Each name is checked by GameTypes.Member as a field, property or method of any
            /// visibility, instance or static. Only a name matching none of these is recorded as
            /// unresolved.
            /// </summary>
            public string[] Members        { get; } // probe these on the resolved type

            /// <summary>
            /// Because members is params, an entry written with no member names (such as
            /// MouseModeSelect) gets an empty array rather than null, so Report's member loop needs
            /// no null check and only the type's existence is tested.
            /// </summary>
            public Binding(string feature, string owner, string[] typeCandidates, params string[] members)
            {
                Feature = feature; Owner = owner; TypeCandidates = typeCandidates; Members = members;
            }
        }

        /// <summary>
        /// Everything the loader resolves from game code or assumes about it.
        /// </summary>
        public static IReadOnlyList<Binding> All { get; } = new[]
        {
            new Binding("loader bootstrap injection",         OwnerGame,  new[] { "Ascent.Engine.GameRoot" },
                "_Ready"),
            new Binding("Bus.GameTick hot channel",           OwnerGame,  new[] { "Ascent.UI.MouseMode" },
                "Update"),
            new Binding("mouse-mode gating for dev tools",    OwnerGame,  new[] { "Ascent.UI.MouseModeSelect" }),
            new Binding("Bus 'DestinationDiscovered' / 'ExpeditionStarted'", OwnerGame,  new[] { "Ascent.Maps.ExpeditionManager" },
                "AddDestination", "StartExpedition"),
            new Binding("destination labels on the bus",      OwnerGame,  new[] { "Ascent.Maps.DestinationDec" },
                "Label", "Description"),
            new Binding("expedition payload on the bus",      OwnerGame,  new[] { "Ascent.Maps.Expedition" },
                "Destination"),
            new Binding("destination payload on the bus",     OwnerGame,  new[] { "Ascent.Maps.Destination" },
                "Dec"),
            new Binding("mod save-data sidecars",             OwnerGame,  new[] { "Ascent.UI.SaveMenu" },
                "GetSaveFilePath", "StartSaveToFile", "StartLoadFromFile"),
            new Binding("save-data dispatch on map activate", OwnerGame,  new[] { "Ascent.Worlds.World" },
                "ActivateMap"),
            new Binding("null-hairstyle save repair",         OwnerGame,  new[] { "Ascent.Entities.RigNode", "Ascent.Things.RigController" },
                "UpdateAppearance"),
            new Binding("appearance data for save repair",    OwnerGame,  new[] { "Ascent.Entities.AppearanceData", "Ascent.Things.AppearanceData" },
                "HairStyle", "HairColor", "SkinColor"),
            new Binding("hairstyle pool for save repair",     OwnerGame,  new[] { "Ascent.Entities.HairStyleDec", "Ascent.Things.HairStyleDec" },
                "AllMaleStyles", "AllFemaleStyles"),
            new Binding("pawn lookup for save repair (parameterless UpdateAppearance)", OwnerGame, new[] { "Ascent.Entities.Human", "Ascent.Things.Human" },
                "Appearance", "Gender"),
            new Binding("mod dec injection",                  OwnerDec,   new[] { "Dec.ParserModular" },
                "CreateModule"),
            new Binding("mod dec directories",                OwnerDec,   new[] { "Dec.Parser" },
                "Finish"),
            new Binding("dec cache guard",                    OwnerDec,   new[] { "Dec.Dec" }),
            new Binding("non-throwing dec error handlers",    OwnerDec,   new[] { "Dec.Config" },
                "ErrorHandler", "WarningHandler"),
            new Binding("dec database clearing between parses", OwnerDec, new[] { "Dec.Database" },
                "Clear"),
            new Binding("native Mods-dialog integration",      OwnerGodot, new[] { "Godot.ProjectSettings" },
                "GlobalizePath"),
        };
    }

    /// <summary>
    /// Reads the installed build id once per process from the app manifest and caches it; the first
    /// read of Current does the disk work, and later reads return the cached value, null included.
    /// </summary>
    internal static class GameBuild
    {
        // Steam app id of the game. The manifest sits at steamapps/; the game ships in
        // ancestor folders.
        private const string AppId = "2209140";

        /// <summary>
        /// Separate flag because _build alone cannot tell "not probed yet" from "probed and found
        /// nothing"; both leave it null.
        /// </summary>
        private static bool    _probed;
        private static string? _build;

        /// <summary>The running install's Steam buildid, or null if unknown (manifest not found / no buildid).</summary>
        internal static string? Current
        {
            get
            {
                if (_probed) return _build;
                // The flag is set before Probe runs, so a throwing probe still counts as done; the
                // catch forces null, and the probe is not retried for the rest of the process.
                _probed = true;
                try { _build = Probe(); }
                catch (Exception ex) { AshLog.Warn("Game build: probe failed (" + ex.Message + ") — version rules will be skipped."); _build = null; }
                return _build;
            }
        }

        /// <summary>
        /// Marks the probe done with a chosen value so Current never touches disk; passing null
        /// reproduces the unknown-build case.
        /// </summary>
        internal static void OverrideForTests(string? build) { _probed = true; _build = build; }

        /// <summary>
        /// Checks at most six folders: the loader's own folder and up to five ancestors. The walk
        /// stops earlier if GetDirectoryName returns null or empty at the root. The first manifest
        /// found ends the search.
        /// </summary>
        private static string? Probe()
        {
            // Does not depend on the process CWD: walk up from the loader assembly's own
            // folder to find the app manifest; the manifest carries the buildid.
            string? dir = System.IO.Path.GetDirectoryName(typeof(GameBuild).Assembly.Location);
            // Each pass moves dir to its parent, so i counts levels above the loader folder; a
            // loader five levels below the steamapps folder is still found on the sixth pass.
            for (int i = 0; i < 6 && !string.IsNullOrEmpty(dir); i++, dir = System.IO.Path.GetDirectoryName(dir))
            {
                string mani = System.IO.Path.Combine(dir!, "appmanifest_" + AppId + ".acf");
                if (!System.IO.File.Exists(mani)) continue;
                // Group 1 captures the digit run in the quoted value after the quoted buildid key,
                // with any whitespace between. A line like "buildid"  "123" yields "123"; a
                // non-numeric value fails the match.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    System.IO.File.ReadAllText(mani), "\"buildid\"\\s*\"(\\d+)\"");
                if (m.Success)
                {
                    AshLog.Info("Game build: " + m.Groups[1].Value + " (from " + System.IO.Path.GetFileName(mani) + ")");
                    return m.Groups[1].Value;
                }
                // A manifest without a parseable buildid still ends the search with null; folders
                // further up are not tried.
                AshLog.Warn("Game build: found " + System.IO.Path.GetFileName(mani) + " but no buildid in it.");
                return null;
            }
            return null; // not found — version rules get skipped, never fatal
        }
    }

    internal static class GameCompat
    {
        // Reports GameTypes.Unresolved and the resolved entity-layer generation, in the log
        // and in a JSON file next to the loader.
        public static void Report() => Report(GameBindings.All);

        /// <summary>
        /// Any exception from probing, logging or writing is caught and logged as an error, so the
        /// compat report never stops loader startup.
        /// </summary>
        internal static void Report(IEnumerable<GameBindings.Binding> bindings)
        {
            try
            {
                // Every game-owned binding is probed first, so a renamed type or member shows
                // below; dec and Godot bindings stay out (an older dec lacks ParserModular on purpose).
                foreach (var b in bindings.Where(b => b.Owner == GameBindings.OwnerGame))
                {
                    // Resolve records a missing type itself, so members of an unresolved type are
                    // skipped rather than each being listed separately.
                    var type = GameTypes.Resolve(b.TypeCandidates);
                    // Member returns nothing; its only effect is adding missing names to
                    // GameTypes.Unresolved, which is read just below.
                    if (type != null) foreach (var m in b.Members) GameTypes.Member(type, m);
                }
                // This is the shared list. It also holds entries recorded earlier by any other
                // Resolve or Reader call, not only the bindings passed here.
                var unresolved = GameTypes.Unresolved;
                // Stays "unknown" unless at least one Resolve call has succeeded, since the
                // generation probe runs only on a successful match.
                string gen = GameTypes.Generation;

                if (unresolved.Count == 0)
                    AshLog.Info($"Game compatibility: OK — all game bindings resolved (entity layer: {gen}).");
                else
                {
                    AshLog.Warn($"★ Game compatibility: {unresolved.Count} binding(s) did NOT resolve on this build " +
                                $"(entity layer: {gen}). The features behind them are INACTIVE this session. " +
                                 "This is what a game update looks like — the loader needs migrating, it is not 'working fine':");
                    // Each entry is either the candidate names joined with " | " for a type, or
                    // owner full name, dot and member name for a member.
                    foreach (var u in unresolved) AshLog.Warn("    unresolved: " + u);
                }

                // The same fact in data for external tooling.
                WriteReport(gen, unresolved);
            }
            catch (Exception ex) { AshLog.Error("Game compatibility report failed", ex); }
        }

        public const string ReportFileName = "ashloader.compat.json";

        /// <summary>
        /// Builds the JSON by hand. Example: generation "things" and one entry "A | B" give
        /// entityLayerGeneration "things", compatible false, unresolvedCount 1 and an unresolved
        /// array holding "A | B". With no entries the array renders as [] on one line.
        /// </summary>
        private static void WriteReport(string generation, IReadOnlyList<string> unresolved)
        {
            // Refresh on every boot so the file is never stale.
            try
            {
                // Assembly.Location is empty for an assembly loaded from bytes; then no folder is
                // known and the file is not written.
                string? dir = System.IO.Path.GetDirectoryName(typeof(GameCompat).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;
                string path = System.IO.Path.Combine(dir, ReportFileName);
                string body = "{\n" +
                              "  \"entityLayerGeneration\": " + Quote(generation) + ",\n" +
                              "  \"compatible\": " + (unresolved.Count == 0 ? "true" : "false") + ",\n" +
                              "  \"unresolvedCount\": " + unresolved.Count + ",\n" +
                              "  \"unresolved\": [" + (unresolved.Count == 0 ? "" : "\n    " +
                                  string.Join(",\n    ", unresolved.Select(u => Quote(u)))) +
                              (unresolved.Count == 0 ? "" : "\n  ") + "]\n}\n";
                // WriteAllText replaces any existing file, so the file always reflects this boot's
                // probe.
                System.IO.File.WriteAllText(path, body);
            }
            catch { /* best-effort — the log already carries the fact */ }
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled again. Line breaks become spaces, and null becomes an empty JSON string.
        /// </summary>
        private static string Quote(string? s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ") + "\"";
    }

    /// <summary>
    /// Each installer resolves its own target and has its own try/catch, so one missing game type
    /// skips only that event. Postfixes are found by name as public static methods; renaming one or
    /// changing its visibility makes GetMethod return null, and the resulting exception is caught
    /// as a failed install.
    /// </summary>
    internal static class GameEmitPoints
    {
        // Heartbeat on a HOT game channel: Bus.GameTick. Installed via the standard Harmony
        // patch path so the emit sits INSIDE the game's own method.
        public static void Install(HarmonyLib.Harmony harmony)
        {
            InstallGameTick(harmony);
            InstallDestinationDiscovered(harmony);
            InstallExpeditionStarted(harmony);
            InstallPawnDied(harmony);
            InstallPawnDowned(harmony);
            InstallDamageDealt(harmony);
        }

        /// <summary>
        /// Returns the first loaded assembly that defines the probe type; an assembly loaded after
        /// this call is not seen.
        /// </summary>
        private static System.Reflection.Assembly? FindGameAsm(string probeType) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType(probeType, false) != null);

        // Resolve a type under Things→Entities rename candidates, across all loaded assemblies.
        private static System.Type? FindGameType(params string[] fullNames)
        {
            // The outer loop runs over assemblies, so an earlier assembly matching a later
            // candidate beats a later assembly matching the first. Within one assembly, candidate
            // order decides.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var n in fullNames)
                {
                    var t = asm.GetType(n, false);
                    if (t != null) return t;
                }
            return null;
        }

        /// <summary>
        /// Names are tried in order and the first field Harmony's AccessTools.Field finds wins, so
        /// list the likeliest current name first.
        /// </summary>
        private static FieldInfo? FindField(System.Type t, params string[] names)
        {
            foreach (var n in names)
            {
                var f = AccessTools.Field(t, n);
                if (f != null) return f;
            }
            return null;
        }

        private static void InstallGameTick(HarmonyLib.Harmony harmony)
        {
            try
            {
                var asm = FindGameAsm("Ascent.UI.MouseMode");
                if (asm == null) { AshLog.Warn("Emit points: game assembly (Ascent.UI.MouseMode) not found — GameTick skipped."); return; }
                // The null-forgiving operator holds because FindGameAsm chose this assembly by
                // this very type name.
                var type = asm.GetType("Ascent.UI.MouseMode")!;
                var target = AccessTools.Method(type, "Update");
                if (target == null) { AshLog.Warn("Emit points: Ascent.UI.MouseMode.Update not found — GameTick not installed."); return; }

                var postfix = new HarmonyMethod(
                    typeof(GameEmitPoints).GetMethod(nameof(MouseModeUpdatePostfix), BindingFlags.Public | BindingFlags.Static)!);
                // The postfix runs after the original Update returns, on every call, so its work
                // stays behind the subscriber check.
                harmony.Patch(target, postfix: postfix);
                AshLog.Info("Emit point installed: MouseMode.Update -> hot channel Bus.GameTick.");
            }
            catch (Exception ex) { AshLog.Error("Installing GameTick emit point failed (non-fatal)", ex); }
        }

        // Resolved at install time
        private static FieldInfo? _destLabel, _destDescription, _expDestination, _destDec;
        /// <summary>
        /// These fields are shared between the installers and the postfixes; each is null when its
        /// type or field was not found. The postfixes then either emit nulls or a zero, or skip the
        /// event.
        /// </summary>
        private static FieldInfo? _healthOwner, _dmgAmount;

        private static void InstallDestinationDiscovered(HarmonyLib.Harmony harmony)
        {
            try
            {
                var asm = FindGameAsm("Ascent.Maps.ExpeditionManager");
                if (asm == null) { AshLog.Warn("Emit points: Ascent.Maps.ExpeditionManager not found — DestinationDiscovered skipped."); return; }
                var type = asm.GetType("Ascent.Maps.ExpeditionManager")!;
                var target = AccessTools.Method(type, "AddDestination");
                if (target == null) { AshLog.Warn("Emit points: ExpeditionManager.AddDestination not found — DestinationDiscovered not installed."); return; }

                // The label fields are optional: without DestinationDec the patch is still
                // installed, and events carry null label and description.
                var dec = asm.GetType("Ascent.Maps.DestinationDec");
                if (dec != null)
                {
                    _destLabel = AccessTools.Field(dec, "Label");
                    _destDescription = AccessTools.Field(dec, "Description");
                }

                var postfix = new HarmonyMethod(
                    typeof(GameEmitPoints).GetMethod(nameof(AddDestinationPostfix), BindingFlags.Public | BindingFlags.Static)!);
                harmony.Patch(target, postfix: postfix);
                AshLog.Info("Emit point installed: ExpeditionManager.AddDestination -> cold Bus.Emit('DestinationDiscovered').");
            }
            catch (Exception ex) { AshLog.Error("Installing DestinationDiscovered emit point failed (non-fatal)", ex); }
        }

        /// <summary>
        /// __instance is Harmony's injected patched object. Returning before the publish avoids
        /// allocating GameTickData on every frame when nothing listens.
        /// </summary>
        public static void MouseModeUpdatePostfix(object __instance)
        {
            if (Bus.GameTick.SubscriberCount == 0) return; // zero-overhead when nobody listens
            Bus.GameTick.Publish(new GameTickData(__instance));
        }

        /// <summary>
        /// __0 is Harmony's name for the patched method's first argument; its Label and Description
        /// are read through the fields found at install. The as-string casts turn non-string values
        /// into null rather than throwing.
        /// </summary>
        public static void AddDestinationPostfix(object? __0)
        {
            if (__0 is null) return;
            if (Bus.SubscriberCount("DestinationDiscovered") == 0) return; // zero-overhead gate
            string? label = _destLabel?.GetValue(__0) as string;
            string? desc  = _destDescription?.GetValue(__0) as string;
            Bus.Emit("DestinationDiscovered", new DestinationDiscoveredEvent(__0, label, desc));
        }

        private static void InstallExpeditionStarted(HarmonyLib.Harmony harmony)
        {
            try
            {
                var asm = FindGameAsm("Ascent.Maps.ExpeditionManager");
                if (asm == null) { AshLog.Warn("Emit points: Ascent.Maps.ExpeditionManager not found — ExpeditionStarted skipped."); return; }
                var type = asm.GetType("Ascent.Maps.ExpeditionManager")!;
                var target = AccessTools.Method(type, "StartExpedition");
                if (target == null) { AshLog.Warn("Emit points: ExpeditionManager.StartExpedition not found — ExpeditionStarted not installed."); return; }

                var expType = asm.GetType("Ascent.Maps.Expedition");
                var destType = asm.GetType("Ascent.Maps.Destination");
                if (expType != null) _expDestination = AccessTools.Field(expType, "Destination");
                if (destType != null) _destDec = AccessTools.Field(destType, "Dec");

                var postfix = new HarmonyMethod(
                    typeof(GameEmitPoints).GetMethod(nameof(StartExpeditionPostfix), BindingFlags.Public | BindingFlags.Static)!);
                harmony.Patch(target, postfix: postfix);
                AshLog.Info("Emit point installed: ExpeditionManager.StartExpedition -> cold Bus.Emit('ExpeditionStarted').");
            }
            catch (Exception ex) { AshLog.Error("Installing ExpeditionStarted emit point failed (non-fatal)", ex); }
        }

        /// <summary>
        /// Walks first argument, then Destination, then Dec. Any missing field or null link means
        /// no event at all, unlike DestinationDiscovered, which emits with null labels.
        /// </summary>
        public static void StartExpeditionPostfix(object? __0)
        {
            if (__0 is null) return;
            if (Bus.SubscriberCount("ExpeditionStarted") == 0) return; // zero-overhead gate
            var destination = _expDestination?.GetValue(__0);
            var dec = destination != null ? _destDec?.GetValue(destination) : null;
            if (dec is null) return;
            Bus.Emit("ExpeditionStarted", new ExpeditionStartedEvent(dec));
        }

        private static void InstallPawnDied(HarmonyLib.Harmony harmony)
        {
            try
            {
                var agentType = FindGameType("Ascent.Things.Agent", "Ascent.Entities.Agent");
                if (agentType == null) { AshLog.Warn("Emit points: Agent type not found — PawnDied skipped."); return; }
                // Type.EmptyTypes restricts the patch to the parameterless Kill overload; other
                // overloads are left unpatched.
                var target = AccessTools.Method(agentType, "Kill", Type.EmptyTypes);
                if (target == null) { AshLog.Warn("Emit points: Agent.Kill not found — PawnDied not installed."); return; }

                var postfix = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(AgentKillPostfix), BindingFlags.Public | BindingFlags.Static)!);
                harmony.Patch(target, postfix: postfix);
                AshLog.Info("Emit point installed: Agent.Kill -> cold Bus.Emit('PawnDied').");
            }
            catch (Exception ex) { AshLog.Error("Installing PawnDied emit point failed (non-fatal)", ex); }
        }

        private static void InstallPawnDowned(HarmonyLib.Harmony harmony)
        {
            try
            {
                var agentType = FindGameType("Ascent.Things.Agent", "Ascent.Entities.Agent");
                var incType = FindGameType("Ascent.AI.TaskIncapacitated");
                if (agentType == null || incType == null) { AshLog.Warn("Emit points: TaskIncapacitated/Agent not found — PawnDowned skipped."); return; }
                // Matches only a constructor taking exactly one Agent. In a constructor postfix,
                // __0 is that Agent, which becomes the event payload instead of the task.
                var ctor = AccessTools.Constructor(incType, new[] { agentType });
                if (ctor == null) { AshLog.Warn("Emit points: TaskIncapacitated(Agent) ctor not found — PawnDowned not installed."); return; }

                var postfix = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(TaskIncapacitatedPostfix), BindingFlags.Public | BindingFlags.Static)!);
                harmony.Patch(ctor, postfix: postfix);
                AshLog.Info("Emit point installed: TaskIncapacitated(Agent) -> cold Bus.Emit('PawnDowned').");
            }
            catch (Exception ex) { AshLog.Error("Installing PawnDowned emit point failed (non-fatal)", ex); }
        }

        private static void InstallDamageDealt(HarmonyLib.Harmony harmony)
        {
            try
            {
                var healthType = FindGameType("Ascent.Entities.ComplexHealthTracker", "Ascent.Things.ComplexHealthTracker");
                if (healthType == null) { AshLog.Warn("Emit points: ComplexHealthTracker not found — DamageDealt skipped."); return; }
                var target = AccessTools.Method(healthType, "Damage");
                if (target == null) { AshLog.Warn("Emit points: ComplexHealthTracker.Damage not found — DamageDealt not installed."); return; }

                // The owner field's name is tried across several spellings; if none match, the
                // patch is still installed, and the postfix emits nothing because it finds no
                // owner.
                _healthOwner = FindField(healthType, "owner", "entity", "parent", "_owner", "_entity");
                var dmgType = FindGameType("Ascent.Entities.DamageData", "Ascent.Things.DamageData");
                // Without DamageData or a matching field, _dmgAmount stays null and every
                // DamageDealt event reports an amount of 0.
                if (dmgType != null) _dmgAmount = FindField(dmgType, "Amount", "FinalDamage", "Damage", "Value", "amount");

                var postfix = new HarmonyMethod(typeof(GameEmitPoints).GetMethod(nameof(HealthDamagePostfix), BindingFlags.Public | BindingFlags.Static)!);
                harmony.Patch(target, postfix: postfix);
                AshLog.Info("Emit point installed: ComplexHealthTracker.Damage -> cold Bus.Emit('DamageDealt').");
            }
            catch (Exception ex) { AshLog.Error("Installing DamageDealt emit point failed (non-fatal)", ex); }
        }

        /// <summary>
        /// Fires after each parameterless Kill; the cause argument is always null here.
        /// </summary>
        public static void AgentKillPostfix(object? __instance)
        {
            if (__instance is null) return;
            if (Bus.SubscriberCount("PawnDied") == 0) return;
            // No clean cause member on Agent.Kill — emit with cause unknown.
            Bus.Emit("PawnDied", new PawnDiedEvent(__instance, null));
        }

        public static void TaskIncapacitatedPostfix(object? __0)
        {
            if (__0 is null) return;
            if (Bus.SubscriberCount("PawnDowned") == 0) return;
            Bus.Emit("PawnDowned", new PawnDownedEvent(__0, null));
        }

        /// <summary>
        /// __0 is the Damage call's first argument, read as damage data. No owner means no event,
        /// so subscribers never see a null owner.
        /// </summary>
        public static void HealthDamagePostfix(object? __instance, object? __0)
        {
            if (__instance is null) return;
            if (Bus.SubscriberCount("DamageDealt") == 0) return;
            var owner = _healthOwner?.GetValue(__instance);
            if (owner is null) return;
            double amount = 0;
            if (_dmgAmount != null && __0 != null)
            {
                try { amount = Convert.ToDouble(_dmgAmount.GetValue(__0)); } catch { amount = 0; }
            }
            Bus.Emit("DamageDealt", new DamageDealtEvent(owner, amount));
        }
    }

    /// <summary>
    /// Shared resolver: GameAssembly finds the game assembly, and Resolve looks types up in it.
    /// Every miss from Resolve or Reader is added to one deduplicated list, and the first
    /// successful Resolve also sets Generation.
    /// </summary>
    internal static class GameTypes
    {
        // Memoized first game-assembly probe. Null if Ascent.Engine.GameRoot is not present.
        private static System.Reflection.Assembly? _gameAsm;

        /// <summary>
        /// Keys are deduplicated by exact string and the list is never cleared, so it accumulates
        /// for the whole process.
        /// </summary>
        private static readonly List<string> _unresolved = new();

        private static bool _probed;

        /// <summary>Resolved entity-layer generation ("things"/"entities"), or "unknown" if neither candidate was found.</summary>
        public static string Generation { get; private set; } = "unknown"; // set on the first successful Resolve()

        /// <summary>The unresolved binding list, queryable by any feature/diagnostic.</summary>
        public static IReadOnlyList<string> Unresolved => _unresolved;

        // Find the game assembly: the one that contains known game types.
        public static System.Reflection.Assembly? GameAssembly
        {
            get
            {
                // Only a found assembly is cached; while the game assembly is not loaded, each
                // access scans all loaded assemblies again.
                if (_gameAsm is not null) return _gameAsm;
                _gameAsm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetType("Ascent.Engine.GameRoot", false) != null);
                return _gameAsm;
            }
        }

        // Resolve a type by candidate full names (Things→Entities rename, etc.). The first candidate that resolves WINS. Unresolved = record + return null; never throws.
        public static Type? Resolve(params string[] candidates)
        {
            var asm = GameAssembly;
            // With no game assembly, the whole candidate list is recorded as one entry.
            if (asm is null) { Record(candidates); return null; }
            foreach (var c in candidates)
            {
                var t = asm.GetType(c, false);
                if (t != null)
                {
                    // The generation probe runs once, on the first successful match, whichever
                    // candidate or binding caused it.
                    if (!_probed) Probe(asm);
                    return t;
                }
            }
            // The key joins the candidates, so failing Resolve("Ascent.Entities.Human",
            // "Ascent.Things.Human") records "Ascent.Entities.Human | Ascent.Things.Human"; the
            // same list failing again adds nothing.
            Record(candidates); // surfaces in the Game compatibility report, not one log line
            return null;
        }

        // A getter for a member (field or property) name, or null if unresolved.
        public static Func<object, object?>? Reader(Type? owner, string name)
        {
            // A null owner is still recorded, under "<null type>." plus the name, so a failed
            // earlier Resolve also shows which member depended on it.
            if (owner is null) { Record(new[] { "<null type>." + name }); return null; }
            var f = owner.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // Fields are tried before properties, so a field and a property sharing the name
            // resolve to the field. For a static member the object passed to the reader is
            // ignored.
            if (f != null) return f.GetValue;
            var p = owner.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            // A property without a getter is not accepted and is recorded just like a missing
            // name.
            if (p != null && p.CanRead) return obj => p.GetValue(obj);
            Record(new[] { owner.FullName + "." + name });
            return null;
        }

        // Records a member that is no field, property or method of the type, in Reader's form.
        public static void Member(Type owner, string name)
        {
            // Any match of the name counts, including an overloaded method, so this proves only
            // that the name exists, not a signature; no reader is built.
            if (owner.GetMember(name, MemberTypes.Field | MemberTypes.Property | MemberTypes.Method,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Length == 0)
                Record(new[] { owner.FullName + "." + name });
        }

        /// <summary>
        /// Entities is checked before Things, so an assembly carrying both reports "entities". If
        /// neither exists, Generation stays "unknown", and the flag keeps it from being checked
        /// again.
        /// </summary>
        private static void Probe(System.Reflection.Assembly asm)
        {
            _probed = true;                                             // single probe
            if (asm.GetType("Ascent.Entities.Entity", false) != null) Generation = "entities";
            else if (asm.GetType("Ascent.Things.Thing", false) != null) Generation = "things";
            AshLog.Info("Game entity-layer generation: " + Generation + ".");
        }

        private static void Record(IEnumerable<string> candidates)
        {
            string key = string.Join(" | ", candidates);
            if (!_unresolved.Contains(key)) _unresolved.Add(key);
        }
    }
}
