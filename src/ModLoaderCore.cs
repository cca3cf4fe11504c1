using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Static loader entry. Run is expected once per process; Mods, ModsRoot and the dec state are
    /// shared statics that later phases and IsSealedFirstParty read.
    /// </summary>
    internal static class ModLoaderCore
    {
        /// <summary>
        /// Replaced wholesale by the trust filter and by ResolveDependencies, so code must not hold
        /// on to an earlier list instance.
        /// </summary>
        internal static List<ModInfo> Mods = new List<ModInfo>();

        private static Harmony? _harmony;
        /// <summary>
        /// Guards TryPatchDec so dec's Finish is patched at most once, even if the AssemblyLoad
        /// handler fires after an earlier successful patch.
        /// </summary>
        private static bool _patched;
        internal static Assembly? DecAssembly;
        internal static string? BaseDecsDir;
        internal static string? GameDll;
        internal static string? ModsRoot;

        public static void Run()
        {
            AshLog.Info("ModLoaderCore.Run()");
            ModDiagnostics.BootStarted();
            try
            {
                // If this throws, BaseDecsDir and GameDll stay null and boot continues; later
                // consumers must tolerate null.
                var loaderDir = Path.GetDirectoryName(typeof(ModLoaderCore).Assembly.Location)!;
                BaseDecsDir = Path.GetFullPath(Path.Combine(loaderDir, "..", "Decs"));
                GameDll = Path.Combine(loaderDir, "Ascent of Ashes.dll");
                AshLog.Info("Base Decs dir: " + BaseDecsDir);
            }
            catch (Exception ex) { AshLog.Error("Failed computing base Decs dir", ex); }
            DiscoverMods();
            ModDiagnostics.Phase("discovery");

            // Unsigned mods are suspended when no trust surface could be shown for them.
            if (!TrustIndicator.Prepare(Mods))
            {
                // Counted before filtering so the log reports how many were removed: 5 mods with 2
                // unsigned gives "suspended 2", "3 signed".
                var before = Mods.Count;
                foreach (var m in Mods.Where(m => m.Unsigned))
                {
                    var e = ModDiagnostics.Record(m.Id);
                    e.Outcome = "rejected";
                    e.SignatureReason = "unsigned, and no trust surface could be shown — suspended";
                }
                Mods = Mods.Where(m => !m.Unsigned).ToList();
                AshLog.Warn($"[trust] suspended {before - Mods.Count} unsigned mod(s); {Mods.Count} signed mod(s) continue.");
            }

            // Take the overrides lock before anything reads the overrides file.
            OverridesLock.Acquire(ModsRoot);
            // ModsRoot may still be null here when discovery logged nothing; the null-forgiving
            // operator does not make that safe, so discovery must set it first.
            CapabilityOverrides.Load(ModsRoot!);
            ModSettings.UseFile(Path.Combine(ModsRoot!, "renrimex.settings.cfg"));
            BrokerCatalog.Install();
            AssetBridge.Install(Mods);
            ModDiagnostics.Phase("assetBridge");
            // Runs after AssetBridge and capability setup, so mod Init code sees settings, brokers
            // and assets already in place.
            LoadModAssemblies();
            ModDiagnostics.Phase("modAssemblies");

            // Summarise what the loaded mods are able to do.
            ModCapabilityRegistry.LogSummary(WorldStateBroker.Instance!);
            // The contract surface for tooling, beside the loader like the other reports; best-effort.
            try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(ModLoaderCore).Assembly.Location)!, BrokerCatalog.ContractsFileName),
                                    BrokerCatalog.ExportContractsJson(WorldStateBroker.Instance)); }
            catch (Exception ex) { AshLog.Error("Writing " + BrokerCatalog.ContractsFileName + " failed (non-fatal)", ex); }

            // Patch after mods exist so the patches can rely on the discovered mod set.
            _harmony = new Harmony("dev.renrimex.modloader");
            AshLog.Info("Harmony instance created: " + _harmony.Id);
            Entry.LogHarmonyCensus("after RenriMex mods + our Harmony");
            GameEmitPoints.Install(_harmony);
            SaveDataHooks.Install(_harmony);
            AppearanceRepair.Install(_harmony);
            GameCompat.Report();
            ModDiagnostics.Phase("gameHooks");
            NativeModBench.Install(_harmony);
            ModDiagnostics.Write();

            // Start the generic mod scheduler.
            ModScheduler.Initialize();

            // Patch dec.dll now if it is already loaded; otherwise wait for it to load.
            var dec = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "dec", StringComparison.OrdinalIgnoreCase));
            // A dec assembly already loaded means its AssemblyLoad event has passed, so it is
            // patched directly instead of subscribing.
            if (dec != null)
            {
                TryPatchDec(dec);
                return;
            }

            AshLog.Info("dec.dll not loaded yet — waiting for it via AssemblyLoad.");
            // The handler stays subscribed for the process lifetime; repeated dec loads are
            // absorbed by the _patched check in TryPatchDec.
            AppDomain.CurrentDomain.AssemblyLoad += (_, e) =>
            {
                if (string.Equals(e.LoadedAssembly.GetName().Name, "dec", StringComparison.OrdinalIgnoreCase))
                    TryPatchDec(e.LoadedAssembly);
            };
        }

        // Where to find mods. An explicit ASHLOADER_MODS always wins; otherwise the
        // first non-blank line of ashloader.mods.txt next to the loader;
        // otherwise fall back to a Mods folder next to the loader.
        private static void DiscoverMods()
        {
            var loaderDir = Path.GetDirectoryName(typeof(ModLoaderCore).Assembly.Location)!;

            var root = Environment.GetEnvironmentVariable("ASHLOADER_MODS");
            // Whitespace-only variable values count as unset and fall through to the config file.
            if (string.IsNullOrWhiteSpace(root))
            {
                try
                {
                    var cfg = Path.Combine(loaderDir, "ashloader.mods.txt");
                    if (File.Exists(cfg))
                        root = File.ReadAllLines(cfg).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
                }
                catch (Exception ex) { AshLog.Error("Failed reading ashloader.mods.txt", ex); }
            }
            // Reached both when the file is absent and when it has only blank lines.
            if (string.IsNullOrWhiteSpace(root))
                root = Path.Combine(loaderDir, "Mods");

            // Set before the existence check, so later phases get a path even when the folder is
            // missing.
            ModsRoot = root;
            AshLog.Info("Mods root: " + root);
            if (!Directory.Exists(root)) { AshLog.Warn("Mods root does not exist — no mods to load."); return; }

            // Load the native menu state before scanning, so its stub directories can be skipped below.
            NativeModMenu.Load(root);

            // (id, name, author, version, dir, enabled) for the native in-game menu.
            var uiEntries = new List<(string Id, string Name, string? Author, string? Version, string Dir, bool Enabled)>();
            foreach (var sub in Directory.GetDirectories(root))
            {
                if (NativeModMenu.IsStubDirectory(sub))
                    continue;
                // Folder name is the default id and name; ApplyManifest and then the signed
                // manifest may replace them, so the final id is known only after signature
                // handling.
                var mod = new ModInfo { Dir = sub, Id = Path.GetFileName(sub), Name = Path.GetFileName(sub) };
                var manifest = Path.Combine(sub, "mod.json");
                // A null manifestText (missing or unreadable file) leaves capability parsing from
                // mod.json with no input.
                string? manifestText = File.Exists(manifest) ? ApplyManifest(mod, manifest) : null;

                var decs = Path.Combine(sub, "Decs");
                if (Directory.Exists(decs)) mod.DecsDir = decs;

                // The user's enabled flag from the native menu overrides the manifest default.
                mod.Enabled = NativeModMenu.ResolveEnabled(mod.Id, mod.Dir, mod.Enabled);

                // Listed for the menu whether or not it is going to load, so disabled
                // mods are shown too.
                uiEntries.Add((mod.Id, mod.Name, mod.Author, mod.Version, mod.Dir, mod.Enabled));
                // Recorded under the pre-signature id; if ApplySignedIdentity changes the id,
                // later Record calls use the new one.
                var modEntry = ModDiagnostics.Record(mod.Id);
                modEntry.Name = mod.Name;
                modEntry.Version = mod.Version;
                modEntry.Author = mod.Author;
                modEntry.Dir = mod.Dir;
                modEntry.HasDecs = mod.DecsDir != null;

                if (!mod.Enabled)
                {
                    modEntry.Outcome = "disabled";
                    AshLog.Info("Skipping disabled mod: " + mod.Id);
                    continue;
                }

                // Verify the signature BEFORE registering the action manifest or
                // instantiating the assembly — an unverified mod must neither run nor
                // contribute capabilities.
                var verdict = ModSignature.Verify(mod.Dir, out var sigReason, out var signed);
                // Only a false verdict is handled here; a mod that verifies still goes on even
                // when no signed declaration is returned.
                if (!verdict)
                {
                    // A mod that fails verification is only kept when unsigned mods are
                    // allowed; it is then marked unsigned. Otherwise it is rejected.
                    if (ModSignature.AllowUnsigned)
                    {
                        mod.Unsigned = true;
                        mod.SigReason = sigReason;
                        modEntry.Signature = "unsigned-allowed";
                        modEntry.SignatureReason = sigReason;
                        AshLog.Warn($"UNSIGNED mod '{mod.Id}' allowed ({ModSignature.AllowSource}): {sigReason}");
                    }
                    else
                    {
                        modEntry.Outcome = "rejected";
                        modEntry.Signature = "rejected";
                        modEntry.SignatureReason = sigReason;
                        AshLog.Warn($"REJECTED mod '{mod.Id}': {sigReason} — not loading.");
                        continue;
                    }
                }
                else modEntry.Signature = "signed";

                // The signed manifest's identity wins over the unsealed mod.json.
                if (signed is not null) ApplySignedIdentity(mod, signed);

                // Sealed only when the signature verified AND the signed manifest carries an id;
                // an unsigned-allowed mod is never sealed.
                mod.IdentitySealed = verdict && signed?.Id is not null;

                // Capabilities come from the signed manifest when it declares them,
                // otherwise from the plain mod.json.
                var caps = signed is not null
                    ? ModCapabilityRegistry.Parse(mod.Id, signed.Json)
                    : null;
                // A signed manifest without capabilities falls back to the unsealed mod.json text.
                if (caps is null)
                    caps = ModCapabilityRegistry.Parse(mod.Id, manifestText);
                else
                    AshLog.Info($"Capabilities for '{mod.Id}' read from the signed manifest.");

                if (caps is not null) ModCapabilityRegistry.Register(caps);

                Mods.Add(mod);
                modEntry.Outcome = "loaded";
                modEntry.IdentitySealed = mod.IdentitySealed;
                AshLog.Info($"Discovered mod: id={mod.Id} order={mod.LoadOrder} decs={mod.DecsDir != null}");
            }

            // Excluded mods are dropped here and marked disabled, after their capabilities were
            // already registered in the loop.
            Mods = ResolveDependencies(Mods);
            AshLog.Info($"Total enabled mods: {Mods.Count}");

            // Hand the native menu every discovered mod, including the disabled ones.
            NativeModMenu.Publish(uiEntries.Select(e => (e.Id, e.Name, e.Author, e.Version, e.Dir, e.Enabled)));
        }

        /// <summary>
        /// True only when exactly one loaded mod has this id, its identity is sealed by a
        /// signed manifest, and the id starts with "renrimex.".
        /// </summary>
        internal static bool IsSealedFirstParty(string? modId)
        {
            // Null, empty or blank ids never count as first party.
            if (string.IsNullOrWhiteSpace(modId)) return false;

            ModInfo? match = null;
            foreach (var mod in Mods)
            {
                // Null entries are skipped; id matching ignores case, so ids differing only in
                // case count as duplicates.
                if (mod is null || !string.Equals(mod.Id, modId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (match != null)
                    return false; // several mods claim this id — never treat it as a seal
                match = mod;
            }

            // Prefix check also ignores case, e.g. "RenriMex.Core" qualifies.
            return match is { IdentitySealed: true, Id: not null } &&
                   match.Id.StartsWith("renrimex.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A signed manifest overrides the LOCAL mod.json for both id and name — warning
        /// when they disagree.
        /// </summary>
        private static void ApplySignedIdentity(ModInfo mod, ModSignature.SignedDeclaration signed)
        {
            if (signed.Id is not null)
            {
                // Ordinal comparison, so a case-only difference also warns and is replaced.
                if (!string.Equals(signed.Id, mod.Id, StringComparison.Ordinal))
                    AshLog.Warn($"mod.json declares id '{mod.Id}' but the signed manifest declares '{signed.Id}' " +
                                $"({mod.Dir}) — using the signed id.");
                mod.Id = signed.Id;
            }
            if (signed.Name is not null)
            {
                if (!string.Equals(signed.Name, mod.Name, StringComparison.Ordinal))
                    AshLog.Warn($"mod.json declares name '{mod.Name}' but the signed manifest declares " +
                                $"'{signed.Name}' ({mod.Dir}) — using the signed name.");
                mod.Name = signed.Name;
            }
        }

        /// <summary>
        /// Orders mods by their dependencies and excludes those whose rules fail.
        ///
        /// Two safety rules:
        ///  - A resolver fault EXCLUDES NOTHING: every mod is then loaded in plain
        ///    load-order.
        ///  - A mod whose dependency fields could not be parsed is excluded rather than
        ///    loaded as if it declared none.
        /// </summary>
        internal static List<ModInfo> ResolveDependencies(List<ModInfo> mods)
        {
            // Load-order ascending, ties broken by id ignoring case: orders 0,"b" and 0,"A" and
            // -1,"z" give z, A, b.
            IEnumerable<ModInfo> legacyOrder() =>
                mods.OrderBy(m => m.LoadOrder).ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase);

            // Computed before the try so the fallback list exists even if resolution throws.
            var ordered = legacyOrder().ToList();

            try
            {
                var unreadable = mods.Where(m => m.ManifestError is not null).ToList();
                var graded = mods.Where(m => m.ManifestError is null).ToList();

                // These never reach the resolver, so mods depending on them see them as absent.
                foreach (var m in unreadable)
                    Exclude(m, "manifest-unreadable", m.ManifestError + " — refusing to load it as if it declared none.");

                // Only fills missing nodes; a node built by ApplyManifest keeps its parsed
                // dependency fields, and takes the id a signed manifest may have changed since.
                foreach (var m in graded)
                {
                    m.Node ??= new ModNode { Id = m.Id, Version = m.Version, LoadOrder = m.LoadOrder, Enabled = m.Enabled };
                    m.Node.Id = m.Id;
                }

                // The resolver works on nodes, so the loader maps ids back. When two mods
                // claim one id, the first is kept.
                var byId = new Dictionary<string, ModInfo>(StringComparer.OrdinalIgnoreCase);
                // A later mod with a duplicate id gets no mapping, so resolver results for that id
                // always reference the first.
                foreach (var m in graded)
                    if (!byId.ContainsKey(m.Id)) byId[m.Id] = m;

                var build = GameBuild.Current;
                if (build is null)
                    AshLog.Info("Dependencies: the game build could not be determined, so gameVersion rules are " +
                                "SKIPPED this run (no mod is excluded for it).");

                // A null build is passed through; the log above states gameVersion rules are then
                // skipped.
                var result = ModDependencies.Resolve(graded.Select(m => m.Node!), build);

                foreach (var ex in result.Excluded)
                {
                    if (byId.TryGetValue(ex.ModId, out var m)) Exclude(m, ex.Rule, ex.Detail);
                    else AshLog.Warn($"Dependencies: excluded '{ex.ModId}' [{ex.Rule}] {ex.Detail}");
                }

                var next = new List<ModInfo>();
                // Resolver nodes with no ModInfo mapping are dropped silently.
                foreach (var n in result.Ordered)
                    if (byId.TryGetValue(n.Id, out var m)) next.Add(m);

                // A loadable mod the resolver neither ordered nor excluded is still loaded.
                var accounted = new HashSet<string>(next.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
                foreach (var ex in result.Excluded) accounted.Add(ex.ModId);
                // A duplicate-id mod is already in accounted via its twin and so is not added
                // here.
                foreach (var m in graded)
                {
                    if (accounted.Contains(m.Id)) continue;
                    AshLog.Error("Dependencies: BUG — '" + m.Id + "' was neither ordered nor excluded. " +
                                 "Loading it anyway; this is a loader defect, not a problem with the mod.");
                    next.Add(m);
                }

                if (result.Excluded.Count > 0 || unreadable.Count > 0)
                    AshLog.Warn($"Dependencies: {next.Count} mod(s) will load, " +
                                $"{result.Excluded.Count + unreadable.Count} excluded — see the lines above for why.");

                return next;
            }
            catch (Exception ex)
            {
                AshLog.Error("Dependencies: resolution failed — loading every mod in load-order instead. " +
                             "No mod is excluded by this fault.", ex);
                // On a fault even unreadable mods return to the list in load-order, although
                // Exclude may have disabled them already.
                return ordered;
            }
        }

        private static void Exclude(ModInfo mod, string rule, string detail)
        {
            // Disabling also updates the menu and diagnostics, so an excluded mod shows with a
            // reason.
            mod.Enabled = false;
            AshLog.Warn($"EXCLUDED mod '{mod.Id}' [{rule}]: {detail}");
            var e = ModDiagnostics.Record(mod.Id);
            e.Outcome = "excluded";
            e.DependencyRule = rule;
            e.DependencyDetail = detail;
            NativeModMenu.NoteExcluded(mod.Id, rule + ": " + detail);
        }

        /// <summary>Returns the raw manifest text, or null when it could not be read.</summary>
        private static string? ApplyManifest(ModInfo mod, string path)
        {
            try
            {
                var json = File.ReadAllText(path);
                var name = JsonString(json, "name");
                if (name != null) mod.Name = name;
                var id = JsonString(json, "id");
                if (id != null) mod.Id = id;
                mod.Author = JsonString(json, "author");
                mod.Version = JsonString(json, "version");
                var lo = JsonRaw(json, "loadOrder");
                // A non-integer loadOrder is ignored and the default stays.
                if (lo != null && int.TryParse(lo, out var o)) mod.LoadOrder = o;
                var en = JsonRaw(json, "enabled");
                // Any value other than true, in any case, disables the mod, e.g. "1" or "yes".
                if (en != null) mod.Enabled = en.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

                // Dependency fields are read into the mod's node.
                mod.Node = new ModNode { Id = mod.Id, Version = mod.Version, LoadOrder = mod.LoadOrder, Enabled = mod.Enabled };
                if (!ModDependencyManifest.Apply(mod.Node, json))
                {
                    // Dependencies that could not be read mean the mod is excluded later,
                    // never loaded as if it declared none.
                    mod.ManifestError = "mod.json declares dependency fields that could not be parsed";
                }
                return json;
            }
            catch (Exception ex) { AshLog.Error("Failed to read manifest " + path, ex); return null; }
        }

        private static string? JsonString(string json, string key)
        {
            // Regex read, not a JSON parser: escaped quotes end the value early, and the first
            // match anywhere, even nested, wins. The key is not regex-escaped.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
        private static string? JsonRaw(string json, string key)
        {
            // Captures up to a comma, brace or whitespace, so a quoted value keeps its quotes and
            // fails the int or true checks above.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*([^,}\\s]+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        // Load mod assemblies into the SAME AssemblyLoadContext as the game's
        // assembly, so game types a mod uses resolve to the very same Type instances.
        // Falls back to the loader's own context, then to Default.
        private static void LoadModAssemblies()
        {
            // The game assembly is located by a type it contains rather than by name.
            var gameAsm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetType("Ascent.UI.MouseModeSelect", false) != null);
            var gameCtx = gameAsm != null ? AssemblyLoadContext.GetLoadContext(gameAsm) : null;
            gameCtx ??= AssemblyLoadContext.GetLoadContext(typeof(ModLoaderCore).Assembly)
                        ?? AssemblyLoadContext.Default;
            AshLog.Info($"Mod assemblies -> ALC '{gameCtx?.Name ?? "Default"}' (game asm: {gameAsm?.GetName().Name ?? "not found"}).");
            foreach (var mod in Mods)
            {
                var asmDir = Path.Combine(mod.Dir, "Assemblies");
                if (!Directory.Exists(asmDir)) continue;
                foreach (var dll in Directory.GetFiles(asmDir, "*.dll"))
                {
                    try
                    {
                        // Check the assembly BEFORE loading it — a mod DLL built against a
                        // different game build references types that no longer exist, so it
                        // is quarantined instead.
                        var missing = ModCompatibility.MissingGameTypes(Path.GetFullPath(dll), gameAsm);
                        // Any single missing type quarantines the whole mod; remaining DLLs of
                        // that mod still go through this loop.
                        if (missing.Count > 0)
                        {
                            ModFault.Disable(mod.Id, "built against a different game build");
                            var e = ModDiagnostics.Record(mod.Id);
                            e.Outcome = "incompatible";
                            e.SignatureReason = $"references {missing.Count} game type(s) that no longer exist, e.g. " +
                                                missing[0];
                            AshLog.Warn($"QUARANTINED mod '{mod.Id}': {Path.GetFileName(dll)} was built against a " +
                                        $"different game build and references {missing.Count} type(s) this build does " +
                                        $"not have ({string.Join(", ", missing.Take(3))}{(missing.Count > 3 ? ", …" : "")}). " +
                                        $"Not loading it — doing so would stop the BASE GAME loading any content at all.");
                            continue;
                        }

                        // Use the SAME ALC the game's assembly was loaded into
                        // (see gameCtx resolution above).
                        var asm = gameCtx.LoadFromAssemblyPath(Path.GetFullPath(dll));
                        ModDiagnostics.NoteAssembly(mod.Id);
                        AshLog.Info($"Loaded mod assembly: {mod.Id}/{Path.GetFileName(dll)} (into game ALC)");
                        InvokeModEntrypoints(mod, asm);
                    }
                    catch (Exception ex) { AshLog.Error($"Failed loading assembly {dll} for mod '{mod.Id}'", ex); }
                }
            }
        }

        // Instantiate any type implementing IRenriMexModContext and call Init(context).
        // Plain IRenriMexMod entrypoints (no context argument) are still supported and
        // receive no game handle.
        private static void InvokeModEntrypoints(ModInfo mod, Assembly asm)
        {
            Type[] types;
            // On partial load failure the loadable types are still scanned so working entry points
            // run.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException rtle) { types = rtle.Types.Where(t => t != null).ToArray()!; }

            foreach (var t in types)
            {
                if (t == null || t.IsAbstract || t.IsInterface) continue;
                // A type implementing both interfaces gets only the context Init.
                bool wantsCtx = typeof(IRenriMexModContext).IsAssignableFrom(t);
                bool wantsPlain = typeof(IRenriMexMod).IsAssignableFrom(t);
                if (!wantsCtx && !wantsPlain) continue;

                // Instantiate inside the guard too — a mod type whose constructor throws
                // must fail that mod, not RenriMex.ModLoader.
                object? entry = null;
                // Types without a public parameterless constructor fail inside the guard and are
                // skipped.
                if (!ModFault.SafeInvoke(mod.Id, () => { entry = Activator.CreateInstance(t); }, $"construct:{t.FullName}")) continue;
                if (entry == null) continue;

                // Registered on the discovered name, never a literal.
                ModSettings.RegisterModName(mod.Id, mod.Name);

                if (wantsCtx)
                {
                    var ctx = new ModContext(mod.Id, mod.LoadOrder);
                    if (ModFault.SafeInvoke(mod.Id, () => ((IRenriMexModContext)entry).Init(ctx), $"init:{t.FullName}"))
                        AshLog.Mod(mod.Id, "initialized entrypoint (context) " + t.FullName);
                }
                else
                {
                    if (ModFault.SafeInvoke(mod.Id, () => ((IRenriMexMod)entry).Init(), $"init:{t.FullName}"))
                        AshLog.Mod(mod.Id, "initialized entrypoint " + t.FullName);
                }
            }
        }

        private static void TryPatchDec(Assembly decAsm)
        {
            // A failed attempt leaves _patched false, so a later dec load event can retry.
            if (_patched) return;
            try
            {
                DecAssembly = decAsm;
                // Plain prefix is built even on the modular path, where only the postfix is used
                // from it.
                var prefix = new HarmonyMethod(typeof(DecPatch).GetMethod(nameof(DecPatch.FinishPrefix), BindingFlags.Public | BindingFlags.Static)!);
                var postfix = new HarmonyMethod(typeof(DecPatch).GetMethod(nameof(DecPatch.FinishPostfix), BindingFlags.Public | BindingFlags.Static)!);

                // prefer the modular parser (Dec.ParserModular) and fall back to plain
                // Dec.Parser for non-modular dec builds.
                var modularTarget = decAsm.GetType("Dec.ParserModular")?.GetMethod("Finish", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (modularTarget != null)
                {
                    // Modular path: inject our Decs as parser modules.
                    var modularPrefix = new HarmonyMethod(typeof(DecPatch).GetMethod(nameof(DecPatch.ModularFinishPrefix), BindingFlags.Public | BindingFlags.Static)!);
                    // Modular Finish gets its own prefix but shares the postfix with the plain
                    // parser path.
                    _harmony!.Patch(modularTarget, prefix: modularPrefix, postfix: postfix);
                    _patched = true;
                    AshLog.Info("Patched Dec.ParserModular.Finish — mod Decs injected as parser modules.");
                    ModValidator.InstallSafeHandlers(decAsm);
                    return;
                }

                var parserType = decAsm.GetType("Dec.Parser");
                var target = parserType?.GetMethod("Finish", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // Both lookups need a public instance Finish with no parameters; overloads with
                // arguments are not matched.
                if (target == null) { AshLog.Error("No dec parser Finish() found (tried Dec.ParserModular, Dec.Parser) — mod Decs will NOT be injected."); return; }
                _harmony!.Patch(target, prefix: prefix, postfix: postfix);
                _patched = true;
                AshLog.Info("Patched Dec.Parser.Finish — mod Decs will be injected at load (takeover path).");
                ModValidator.InstallSafeHandlers(decAsm);
            }
            catch (Exception ex) { AshLog.Error("TryPatchDec failed", ex); }
        }
    }
}
