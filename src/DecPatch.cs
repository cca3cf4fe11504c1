using System.Reflection;

namespace RenriMex.ModLoader;

/// <summary>
/// Harmony patches on the game's dec parser: the prefix takes over <c>Dec.Parser.Finish()</c>
/// to load base and validated mod defs, the modular prefix adds mod Decs folders as parser
/// modules, and the postfix verifies and reports the loaded database.
/// </summary>
public static class DecPatch
{
    private static bool _injected;
    private static bool _modularInjected;

    public static bool FinishPrefix()
    {
        // On a second Finish the caches are reset to baseline and the game's own Finish runs, so
        // mod validation is not repeated.
        if (_injected)
        {
            AshLog.Warn("Dec.Parser.Finish() called a SECOND time — restoring the game's dec caches before the game re-parses (without this, the caches would hold two generations and every save this session would be unloadable).");
            DecCacheGuard.RestoreBaseline();
            return true;
        }
        // The flag is set before the try, so a takeover that throws is not attempted again on a
        // later Finish.
        _injected = true;
        try
        {
            var decAsm = ModLoaderCore.DecAssembly;
            var decsDir = ModLoaderCore.BaseDecsDir;
            if (decAsm is null || string.IsNullOrEmpty(decsDir)) { AshLog.Warn("Takeover preconditions missing — running the game's Finish unchanged."); return true; }
            DecCacheGuard.Snapshot(decAsm);

            // Cross-session validation cache: keyed on the game binary, the game's Decs and
            // the mod set. On a hit, reuse the list of mods that passed validation and skip
            // every dry-run.
            string fingerprint = ModCache.Fingerprint(ModLoaderCore.GameDll, decsDir, ModLoaderCore.Mods);
            var cachedGood = ModCache.Lookup(ModLoaderCore.ModsRoot!, fingerprint);
            List<ModInfo> good;
            bool wasLive = false;
            if (cachedGood is not null)
            {
                good = ModLoaderCore.Mods
                    .Where(m => m.DecsDir is null || cachedGood.Contains(m.Id))
                    .ToList();
                AshLog.Info($"Validation cache HIT — reusing {cachedGood.Count} validated mod(s), skipping dry-runs.");
            }
            else
            {
                // Validation also loads the defs it accepts, so LoadFinal is only needed on a
                // cache hit.
                good = ModValidator.ValidateAndLoad(decAsm, decsDir, ModLoaderCore.Mods);
                wasLive = true;
                ModCache.Save(ModLoaderCore.ModsRoot!, fingerprint,
                              good.Where(m => m.DecsDir is not null).Select(m => m.Id));
                AshLog.Info("Validation cache updated.");
            }

            // This counts every mod left out of good; since Decs-less mods are always kept, it
            // equals the mods disabled by validation.
            int disabled = ModLoaderCore.Mods.Count - good.Count;
            foreach (var m in ModLoaderCore.Mods)
                if (m.DecsDir is not null && !good.Contains(m))
                {
                    ModFault.Disable(m.Id, "failed def validation");
                    var e = ModDiagnostics.Record(m.Id);
                    e.Outcome = "excluded";
                    e.DependencyRule = "decs-failed-validation";
                    e.DependencyDetail = "its Decs failed validation by dry run";
                }

            // On a cache hit nothing has been loaded yet: load the cached good set now.
            if (!wasLive)
                ModValidator.LoadFinal(decAsm, decsDir, good);

            int count = good.Count(m => m.DecsDir is not null);
            AshLog.Info($"Takeover load complete: base + {count} mod(s) loaded, {disabled} disabled by validation.");
            return false;   // skip original Finish: the loader's own load replaces it
        }
        catch (Exception ex)
        {
            AshLog.Error("Takeover failed — clearing and letting the game's Finish run (no mods)", ex);
            // The database is cleared so the game's own Finish starts empty instead of on top of a
            // partial mod load.
            try { ModValidator.ClearDatabase(ModLoaderCore.DecAssembly); } catch { }
            return true;
        }
    }

    /// <summary>
    /// Adds every enabled mod's Decs folder to the game's modular parser as its own module.
    /// Folders that reference dec classes this game build lacks are quarantined instead,
    /// because the game's content parse cannot isolate a bad module.
    /// </summary>
    public static void ModularFinishPrefix(object __instance)
    {
        // Like Finish, this runs only once; a later parse gets no second set of modules.
        if (_modularInjected) return;
        _modularInjected = true;
        try
        {
            var mods = ModLoaderCore.Mods
                .Where(m => m.DecsDir is not null && !ModFault.IsDisabled(m.Id))
                .ToList();
            if (mods.Count == 0)
            {
                AshLog.Info("Modular dec injection: no mod ships Decs/ — nothing to add.");
                return;
            }

            MethodInfo? createModule = __instance?.GetType().GetMethod("CreateModule",
                BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (createModule is null)
            {
                AshLog.Error("Modular dec injection: ParserModular.CreateModule(string) not found — mod Decs NOT injected.");
                return;
            }

            int added = 0;
            foreach (ModInfo mod in mods)
            {
                // Compatibility is checked before CreateModule, so a quarantined mod never gets a
                // module that would then sit empty.
                IReadOnlyList<string> missing = DecCompatibility.MissingDecTypes(mod.DecsDir, ModLoaderCore.DecAssembly);
                if (missing.Count > 0)
                {
                    ModFault.Disable(mod.Id, "decs built against a different game build");
                    ModDiagnostics.Entry entry = ModDiagnostics.Record(mod.Id);
                    entry.Outcome = "incompatible";
                    entry.SignatureReason = $"Decs reference {missing.Count} dec class(es) that no longer exist, e.g. {missing[0]}";
                    AshLog.Warn($"QUARANTINED decs for '{mod.Id}': they reference {missing.Count} dec class(es) " +
                                $"this build does not have ({string.Join(", ", missing.Take(3))}{(missing.Count > 3 ? ", …" : "")}). " +
                                "Not injecting them — the game's own content parse has no way to isolate a bad module.");
                    continue;
                }

                try
                {
                    object? module = createModule.Invoke(__instance, new object[] { mod.Id });
                    MethodInfo? addDirectory = module?.GetType().GetMethod("AddDirectory",
                        BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
                    if (addDirectory is null)
                    {
                        AshLog.Error("Modular dec injection: Module.AddDirectory(string) not found — '" + mod.Id + "' Decs NOT injected.");
                        continue;
                    }
                    addDirectory.Invoke(module, new object[] { mod.DecsDir });
                    added++;
                    AshLog.Info("Modular dec injection: added module '" + mod.Id + "' -> " + mod.DecsDir);
                }
                catch (Exception ex)
                {
                    AshLog.Error("Modular dec injection failed for '" + mod.Id + "'", ex);
                }
            }

            ModDiagnostics.DecModulesAdded(added);
            AshLog.Info($"Modular dec injection: {added}/{mods.Count} mod dec module(s) added to the game's parser.");
        }
        catch (Exception ex)
        {
            AshLog.Error("Modular dec injection failed", ex);
        }
    }

    /// <summary>
    /// Postfix on Dec.Parser.Finish(): verifies the dec caches were re-populated, then
    /// reports the database size and whether the injected test def is present.
    /// </summary>
    public static void FinishPostfix()
    {
        // Guard FIRST, before any diagnostics that read the (now possibly wrong) DB.
        DecCacheGuard.VerifyPopulated(ModLoaderCore.DecAssembly);

        try
        {
            var asm = ModLoaderCore.DecAssembly;
            if (asm is null) return;

            Type? dbType = asm.GetType("Dec.Database");
            if (dbType is null) return;

            var countProp = dbType.GetProperty("Count", BindingFlags.Public | BindingFlags.Static);
            object? count = countProp?.GetValue(null);
            AshLog.Info($"Dec.Database loaded. Total defs: {count}");

            var listProp = dbType.GetProperty("List", BindingFlags.Public | BindingFlags.Static);
            if (listProp?.GetValue(null) is not System.Collections.IEnumerable list) return;

            bool found = false;
            foreach (var def in list.Cast<object>())
            {
                if ((def.GetType().GetProperty("DecName")?.GetValue(def) as string) == "AshTestResource") { found = true; break; }
            }
            if (found) AshLog.Info("✔ SUCCESS: injected def 'AshTestResource' is present in the live Dec.Database. Code-injection verified.");
            else AshLog.Warn("✘ Injected def 'AshTestResource' NOT found in the live database.");
        }
        catch (Exception ex) { AshLog.Error("FinishPostfix failed", ex); }
        finally
        {
            // The bench and diagnostics run in finally, so they are written even when the report
            // above fails or returns early.
            NativeModBench.RunAndReport();
            ModDiagnostics.DecParseCompleted();
            ModDiagnostics.Phase("gameDecParse");
            ModDiagnostics.Write();
        }
    }
}
