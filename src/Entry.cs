using System.Reflection;
using System.Runtime.Loader;

namespace RenriMex.ModLoader;

/// <summary>
/// Injected entry point, called from inside the game process (via the loader core's
/// postfix on GameRoot._Ready). Boots the RenriMex mod loader and immediately returns
/// control to the game — we MUST NOT block here.
/// </summary>
public static class Entry
{
    private static bool _booted;

    /// <summary>
    /// An assembly's location for logging, or a note when it has none.
    /// </summary>
    private static string SafeLocation(Assembly a)
    {
        try { return string.IsNullOrEmpty(a.Location) ? "(no location — loaded from memory)" : a.Location; }
        catch { return "(location unavailable)"; }
    }

    /// <summary>
    /// Enumerate every Harmony-named assembly already loaded, so the log shows
    /// whether the game injected its OWN Harmony before any mod did, and warn when
    /// more than one copy of 0Harmony is loaded.
    /// </summary>
    /// <param name="when">Short label for the log line.</param>
    internal static void LogHarmonyCensus(string when)
    {
        try
        {
            List<Assembly> found = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name?.IndexOf("Harmony", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            AshLog.Info("Harmony census (" + when + "): " + found.Count + " Harmony-named assembly/assemblies.");
            foreach (Assembly a in found)
                AshLog.Info("    " + a.GetName().Name + " " + a.GetName().Version +
                            "  ALC='" + (AssemblyLoadContext.GetLoadContext(a)?.Name ?? "(unnamed/default)") + "'" +
                            "  mvid=" + a.ManifestModule.ModuleVersionId +
                            "  path=" + SafeLocation(a));
            int copies = found.Count(a => string.Equals(a.GetName().Name, "0Harmony", StringComparison.OrdinalIgnoreCase));
            if (copies > 1)
                AshLog.Warn("★★ " + copies + " SEPARATE COPIES OF 0Harmony ARE LOADED — MonoMod's types exist more "
                    + "than once, and any Harmony call that builds a DynamicMethod across them fails a constraint "
                    + "check. This is the reported failure in AshTaskGuard and AshPortalGuard. (HarmonySharedState "
                    + "is Harmony's own state assembly and is NOT a second copy — it is listed above but not "
                    + "counted here.)");
        }
        catch (Exception ex) { AshLog.Error("Harmony census failed", ex); }
    }

    /// <summary>
    /// Bootstrap: logs the Harmony census, installs the dependency resolver and runs the loader.
    /// </summary>
    public static void Bootstrap()
    {
        // Boot runs once, however many times _Ready fires; the flag is set first, so a failed boot
        // is not retried.
        if (_booted) return;
        _booted = true;
        try
        {
            AshLog.Init();
            AshLog.Info("Entry.Bootstrap() — injected into GameRoot._Ready().");
            LogHarmonyCensus("at bootstrap");
            // The AssemblyLoad handler logs every Harmony assembly loaded after boot, which the
            // census at boot cannot show.
            AppDomain.CurrentDomain.AssemblyLoad += (s, e) =>
            {
                try
                {
                    AssemblyName an = e.LoadedAssembly.GetName();
                    if (an.Name?.IndexOf("Harmony", StringComparison.OrdinalIgnoreCase) >= 0)
                        AshLog.Warn("★ HARMONY LOADED: " + an.Name + " " + an.Version +
                                    "  ALC='" + (AssemblyLoadContext.GetLoadContext(e.LoadedAssembly)?.Name ?? "(unnamed/default)") + "'" +
                                    "  path=" + SafeLocation(e.LoadedAssembly));
                }
                catch { }
            };

            // Resolve OUR OWN dependency dlls (netstandard, System.Buffers, ...) from the
            // loader's own directory, into a dedicated load context.
            string hookDir = Path.GetDirectoryName(typeof(Entry).Assembly.Location)!;

            // The context is not collectible, so dependencies loaded into it stay for the life of
            // the process.
            var ashDeps = new AssemblyLoadContext("RenriMexDeps", isCollectible: false);
            var ourDeps = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
            Func<AssemblyLoadContext, AssemblyName, Assembly?> resolver = (ctx, name) =>
            {
                try
                {
                    // Serving our 0Harmony to the Default context breaks native mods that ship
                    // their own Harmony; the environment switch declines it for every context.
                    if (string.Equals(name.Name, "0Harmony", StringComparison.OrdinalIgnoreCase))
                    {
                        bool noServe = Environment.GetEnvironmentVariable("ASHLOADER_NO_HARMONY_SERVE") == "1";
                        // 0Harmony is refused to the Default context, and to every context when
                        // ASHLOADER_NO_HARMONY_SERVE is 1; other contexts may still get the
                        // loader's copy.
                        if (noServe || ctx == AssemblyLoadContext.Default)
                        {
                            AshLog.Info("Declining to serve '0Harmony' to " +
                                        (noServe ? "ALL contexts (ASHLOADER_NO_HARMONY_SERVE=1)" : "the Default context") +
                                        " — that binding is what breaks native mods that ship their own Harmony. Requested by '" +
                                        (ctx?.Name ?? "(unnamed/default)") + "'.");
                            return null;
                        }
                    }
                    // Dependencies already loaded from the loader dir are reused, so each is
                    // loaded into RenriMexDeps at most once.
                    if (name.Name is not null && ourDeps.TryGetValue(name.Name, out var cached)) return cached;

                    foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // An already loaded assembly with the same simple name is returned
                        // regardless of version or context, before any file on disk is tried.
                        if (loaded.GetName().Name == name.Name)
                        {
                            var alc = AssemblyLoadContext.GetLoadContext(loaded);
                            if (alc != ctx)
                                AshLog.Warn("★ CROSS-CONTEXT RESOLVE: '" + name.Name +
                                            "' requested by ALC '" + (ctx?.Name ?? "(unnamed)") +
                                            "' served from ALC '" + (alc?.Name ?? "(unnamed/default)") +
                                            "' (" + loaded.Location + ")");
                            return loaded;
                        }
                    }
                    // The file is found by simple name alone, so a dll in the loader dir is used
                    // whatever version was asked for.
                    string candidate = Path.Combine(hookDir, name.Name + ".dll");
                    if (File.Exists(candidate))
                    {
                        var asm = ashDeps.LoadFromAssemblyPath(candidate);
                        if (name.Name is not null) ourDeps[name.Name] = asm;
                        AshLog.Info("Resolving dependency from loader dir: " + name.Name +
                                    " -> into ALC 'RenriMexDeps' (requested by '" + (ctx?.Name ?? "(unnamed/default)") + "')");
                        return asm;
                    }
                }
                catch (Exception ex) { AshLog.Error("Resolver failed for " + name, ex); }
                return null;
            };
            // Hook THIS loader's own ALC and, if different, the game's ALC.
            var ourAlc = AssemblyLoadContext.GetLoadContext(typeof(Entry).Assembly) ?? AssemblyLoadContext.Default;
            ourAlc.Resolving += resolver;
            var gameAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetType("Ascent.UI.MouseModeSelect", throwOnError: false) != null);
            var gameAlc = gameAssembly is not null ? AssemblyLoadContext.GetLoadContext(gameAssembly) : null;
            // Attaching to the same context twice would run the resolver twice for one request.
            if (gameAlc is not null && gameAlc != ourAlc)
            {
                gameAlc.Resolving += resolver;
                AshLog.Info("Resolver also attached to game ALC: " + (gameAlc.Name ?? "(unnamed)"));
            }

            // Run is called last, after the resolvers are in place, so the dependencies it loads
            // can be resolved.
            ModLoaderCore.Run();
        }
        catch (Exception ex) { AshLog.Error("Entry.Bootstrap failed", ex); }
    }
}
