using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace RenriMex.ModLoader;

/// <summary>
/// Validates and loads mod Decs on a dec without <c>Dec.ParserModular</c>: each mod's Decs get a
/// dry-run parse over the base Decs and the mods accepted so far, and only the mods whose dry run
/// is clean are loaded. Reaches dec by reflection, like <see cref="DecPatch"/>. The parses run the
/// game's original <c>Dec.Parser.Finish</c> through a Harmony reverse patch, so they never re-enter
/// the loader's own prefix or postfix on that method.
/// </summary>
internal static class ModValidator
{
    private const int ErrorsLogged = 3;
    private static readonly object Gate = new();
    private static List<string>? _capture;   // errors of the validation parse that is running
    private static bool _reversePatched;

    /// <summary>Points Dec.Config's error and warning handlers at ones that log and never throw.</summary>
    public static void InstallSafeHandlers(Assembly decAsm)
    {
        try
        {
            Type? config = decAsm?.GetType("Dec.Config");
            bool errors = SetStatic(config, "ErrorHandler", new Action<string>(OnError));
            bool warnings = SetStatic(config, "WarningHandler", new Action<string>(msg => AshLog.Warn("[dec] " + msg)));
            if (errors && warnings) AshLog.Info("Dec error/warning handlers replaced with non-throwing ones.");
            else AshLog.Warn("Dec.Config ErrorHandler/WarningHandler not found — a bad mod def may abort the content parse.");
        }
        catch (Exception ex) { AshLog.Error("Installing the dec error handlers failed", ex); }
    }

    private static bool SetStatic(Type? owner, string name, object value)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        PropertyInfo? p = owner?.GetProperty(name, flags);
        if (p is { CanWrite: true }) { p.SetValue(null, value); return true; }
        FieldInfo? f = owner?.GetField(name, flags);
        if (f is null) return false;
        f.SetValue(null, value);
        return true;
    }

    private static void OnError(string msg)
    {
        AshLog.Warn("[dec] error: " + msg);
        lock (Gate) _capture?.Add(msg);
    }

    /// <summary>
    /// Dry-runs each mod's Decs in order and returns the mods that pass (every mod without Decs
    /// passes); ends by loading base + the passing mods.
    /// </summary>
    public static List<ModInfo> ValidateAndLoad(Assembly decAsm, string baseDecsDir, List<ModInfo> mods)
    {
        var good = new List<ModInfo>();
        var accepted = new List<string>();
        foreach (ModInfo mod in mods)
        {
            if (mod.DecsDir is null) { good.Add(mod); continue; }
            var errors = new List<string>();
            lock (Gate) _capture = errors;
            try { Parse(decAsm, baseDecsDir, accepted.Append(mod.DecsDir)); }
            catch (Exception ex) { errors.Add((ex is TargetInvocationException { InnerException: { } inner } ? inner : ex).Message); }
            finally { lock (Gate) _capture = null; }

            if (errors.Count == 0)
            {
                accepted.Add(mod.DecsDir);
                good.Add(mod);
                AshLog.Mod(mod.Id, "Decs passed validation.");
            }
            else
                AshLog.ModWarn(mod.Id, $"Decs FAILED validation ({errors.Count} error(s)): " +
                                       string.Join(" | ", errors.Take(ErrorsLogged)) + (errors.Count > ErrorsLogged ? " | …" : ""));
        }
        LoadFinal(decAsm, baseDecsDir, good);
        return good;
    }

    /// <summary>Loads base + the given mods' Decs in one parse, over a cleared database and baseline caches.</summary>
    public static void LoadFinal(Assembly decAsm, string baseDecsDir, List<ModInfo> good) =>
        Parse(decAsm, baseDecsDir, good.Where(m => m.DecsDir is not null).Select(m => m.DecsDir));

    /// <summary>Clears Dec.Database; a null assembly or a missing member does nothing.</summary>
    public static void ClearDatabase(Assembly? decAsm) =>
        decAsm?.GetType("Dec.Database")?.GetMethod("Clear", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)
            ?.Invoke(null, null);

    private static void Parse(Assembly decAsm, string baseDecsDir, IEnumerable<string> modDirs)
    {
        DecCacheGuard.RestoreBaseline();
        ClearDatabase(decAsm);
        Type parserType = decAsm.GetType("Dec.Parser", throwOnError: true)!;
        MethodInfo addDirectory = parserType.GetMethod("AddDirectory", new[] { typeof(string) })
                                  ?? throw new MissingMethodException("Dec.Parser", "AddDirectory");
        EnsureReversePatch(parserType);
        object parser = Activator.CreateInstance(parserType)!;
        foreach (string dir in modDirs.Prepend(baseDecsDir))
            addDirectory.Invoke(parser, new object[] { dir });
        OriginalFinish(parser);
    }

    private static void EnsureReversePatch(Type parserType)
    {
        if (_reversePatched) return;
        MethodInfo finish = parserType.GetMethod("Finish", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)
                            ?? throw new MissingMethodException("Dec.Parser", "Finish");
        Harmony.ReversePatch(finish, new HarmonyMethod(typeof(ModValidator).GetMethod(nameof(OriginalFinish),
            BindingFlags.NonPublic | BindingFlags.Static)));
        _reversePatched = true;
    }

    /// <summary>Replaced by the game's original Dec.Parser.Finish (Harmony reverse patch).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OriginalFinish(object parser) =>
        throw new InvalidOperationException("Dec.Parser.Finish reverse patch not applied");
}
