/*
 * Finds Godot's static ProjectSettings.LoadResourcePack among the loaded assemblies once, then
 * walks each mod's Assets folder and hands every .pck file in it to that method, logging each
 * outcome under the mod's id. Mods without an Assets folder are skipped silently. When the method
 * can't be found, one warning is logged at the first pack met and no pack is mounted.
 */
using System.Reflection;

namespace RenriMex.ModLoader;

/// <summary>
/// Mounts each loaded mod's Godot resource packs (<c>Assets/*.pck</c>) into the game's resource
/// filesystem through <c>Godot.ProjectSettings.LoadResourcePack</c>, reached by reflection.
/// </summary>
internal static class AssetBridge
{
    public static void Install(List<ModInfo> mods)
    {
        MethodInfo? load = null;
        bool unreachableLogged = false;
        try
        {
            // The first public static LoadResourcePack whose first parameter is a string is
            // chosen; a missing assembly or type leaves load null.
            load = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "GodotSharp", StringComparison.OrdinalIgnoreCase))
                ?.GetType("Godot.ProjectSettings")
                ?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "LoadResourcePack" && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(string));
        }
        catch (Exception ex) { AshLog.Error("Asset bridge: looking up Godot failed", ex); }

        foreach (ModInfo mod in mods)
        {
            string dir = Path.Combine(mod.Dir, "Assets");
            if (!Directory.Exists(dir)) continue;
            foreach (string pack in Directory.GetFiles(dir, "*.pck"))
            {
                if (load is null)
                {
                    if (!unreachableLogged)
                        AshLog.Warn("Asset bridge: Godot's ProjectSettings.LoadResourcePack can't be reached — no mod asset pack is mounted.");
                    unreachableLogged = true;
                    // Leaves only this mod's pack loop; later mods reach this branch again, but
                    // the flag keeps the warning to one line.
                    break;
                }
                try
                {
                    ParameterInfo[] ps = load.GetParameters();
                    // Each optional parameter gets its declared default and the full path goes in
                    // the first slot; a required parameter after the first would get null.
                    object?[] args = ps.Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray();
                    args[0] = Path.GetFullPath(pack);
                    // Only a boxed true counts as mounted; false or any other return is logged as
                    // refused.
                    if (load.Invoke(null, args) is true) AshLog.Mod(mod.Id, "asset pack mounted: " + Path.GetFileName(pack));
                    else AshLog.ModWarn(mod.Id, "asset pack REFUSED by Godot: " + Path.GetFileName(pack));
                }
                catch (Exception ex) { AshLog.ModWarn(mod.Id, "asset pack " + Path.GetFileName(pack) + " failed to mount: " + ex.Message); }
            }
        }
    }
}
