using System.Reflection;
using HarmonyLib;

namespace RenriMex.ModLoader;

/// <summary>
/// Binds mod save-data participation into the game's save/load lifecycle.
///
/// SaveMenu.GetSaveFilePath maps a save name to its file path; the hooks use it to derive the
/// path handed to ModSaveData.
///
/// Discipline: resolve-or-skip-with-a-log, never throw.
///   <list type="bullet">
///   <item>the game assemblies are not in the AppDomain → everything installs nothing and the
///       loader keeps its exact current behaviour (the probe must not Load an assembly)</item>
///   <item>a TYPE/METHOD has moved in a game build → that one hook is skipped with
///       AshLog.Warn and nothing is patched</item>
///   <item>any per-call failure → AshLog.Error inside the hook body, never rethrown into the
///       game</item>
///   </list>
/// </summary>
internal static class SaveDataHooks
{
    private static MethodInfo? _getSaveFilePath;

    public static void Install(HarmonyLib.Harmony harmony)
    {
        // Find the game's SaveMenu WITHOUT throwing: scan the already-loaded assemblies.
        Assembly? gameAsm = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetType("Ascent.UI.SaveMenu", throwOnError: false) != null);
        if (gameAsm == null)
        {
            AshLog.Warn("Save-data hooks: Ascent.UI.SaveMenu not found — mod save-data disabled this build.");
            return;
        }

        try
        {
            Type saveMenu = gameAsm.GetType("Ascent.UI.SaveMenu")!;
            _getSaveFilePath = AccessTools.Method(saveMenu, "GetSaveFilePath");
            // Both postfixes depend on this path mapping, so without it neither is installed, not
            // even when the save and load methods exist.
            if (_getSaveFilePath == null)
            {
                AshLog.Warn("Save-data hooks: SaveMenu.GetSaveFilePath not found — mod save-data disabled.");
                return;
            }

            var toFile = AccessTools.Method(saveMenu, "StartSaveToFile");
            var fromFile = AccessTools.Method(saveMenu, "StartLoadFromFile");

            // Each hook is patched independently, so a missing save method still lets the load
            // hook install, and the reverse.
            if (toFile != null)
            {
                harmony.Patch(toFile, postfix: Post(nameof(StartSavePostfix)));
                AshLog.Info("Save-data hook installed: SaveMenu.StartSaveToFile -> WriteSidecar.");
            }
            else
            {
                AshLog.Warn("Save-data hooks: SaveMenu.StartSaveToFile not found — saves won't write a sidecar.");
            }

            if (fromFile != null)
            {
                harmony.Patch(fromFile, postfix: Post(nameof(StartLoadPostfix)));
                AshLog.Info("Save-data hook installed: SaveMenu.StartLoadFromFile -> Stage.");
            }
            else
            {
                AshLog.Warn("Save-data hooks: SaveMenu.StartLoadFromFile not found — loads won't restore mod data.");
            }
        }
        catch (Exception e)
        {
            AshLog.Error("Installing SaveMenu save-data hooks failed (non-fatal)", e);
        }

        // ── Dispatch: World.ActivateMap, the world-state boundary after a load ──
        try
        {
            // World is looked up first in the SaveMenu assembly and then in any loaded assembly,
            // in case it is defined elsewhere.
            Type? world = gameAsm.GetType("Ascent.Worlds.World") ??
                          AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Ascent.Worlds.World", throwOnError: false)).FirstOrDefault(t => t != null);
            // Type.EmptyTypes selects the overload with no parameters only, which fits a postfix
            // that takes no arguments.
            MethodInfo? activateMap = world != null ? AccessTools.Method(world, "ActivateMap", Type.EmptyTypes) : null;
            if (activateMap != null)
            {
                harmony.Patch(activateMap, postfix: Post(nameof(ActivateMapPostfix)));
                AshLog.Info("Save-data hook installed: World.ActivateMap -> DispatchPending.");
            }
            else
            {
                AshLog.Warn("Save-data hooks: World.ActivateMap not found — mod data won't dispatch on load.");
            }
        }
        catch (Exception e)
        {
            AshLog.Error("Installing World.ActivateMap save-data hook failed (non-fatal)", e);
        }
    }

    private static HarmonyMethod Post(string name) =>
        new(typeof(SaveDataHooks).GetMethod(name, BindingFlags.Public | BindingFlags.Static)!);

    // The game's own path mapping for a save name.
    private static string? PathFor(string fileName)
        => _getSaveFilePath?.Invoke(null, new object[] { fileName }) as string;

    /// <summary>
    /// __0 is Harmony's positional binding for the patched method's first argument, the save name.
    /// A null path means the mapping is missing or returned a non-string, and then nothing is
    /// written.
    /// </summary>
    public static void StartSavePostfix(string __0)
    {
        try { var p = PathFor(__0); if (p != null) ModSaveData.WriteSidecar(p); }
        catch (Exception e) { AshLog.Error("Save-data StartSavePostfix failed (non-fatal)", e); }
    }

    public static void StartLoadPostfix(string __0)
    {
        // Staging only holds the data. It is handed to mods later, in ActivateMapPostfix, once the
        // loaded world is active.
        try { var p = PathFor(__0); if (p != null) ModSaveData.Stage(p); }
        catch (Exception e) { AshLog.Error("Save-data StartLoadPostfix failed (non-fatal)", e); }
    }

    public static void ActivateMapPostfix()
    {
        // This runs after every map activation, not only after a load, so DispatchPending must be
        // harmless when nothing is staged.
        try { ModSaveData.DispatchPending(); }
        catch (Exception e) { AshLog.Error("Save-data ActivateMapPostfix failed (non-fatal)", e); }
    }
}
