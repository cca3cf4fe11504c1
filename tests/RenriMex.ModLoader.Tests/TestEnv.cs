using System.Diagnostics;
using System.Text.Json;
using RenriMex.ModLoader;

namespace RenriMex.ModLoader.Tests;

/// <summary>Temp folders, mod folders, and runs of the loader: in this process or in the game stand-in.</summary>
internal static class TestEnv
{
#if DEBUG
    internal const string Configuration = "Debug";
#else
    internal const string Configuration = "Release";
#endif

    public static string RepoRoot { get; } = FindRepoRoot();

    public static string LoaderDir { get; } = Path.GetDirectoryName(typeof(ModLoaderCore).Assembly.Location)!;

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "RenriMex.ModLoader.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "renrimex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string ModDll(string project) =>
        Path.Combine(RepoRoot, "tests", project, "bin", Configuration, "net8.0", project + ".dll");

    /// <summary>Writes a mod folder: mod.json, optional Decs files and assemblies.</summary>
    public static string Mod(string root, string folder, string json, string? decs = null, params string[] dlls)
    {
        string dir = Path.Combine(root, folder);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "mod.json"), json);
        if (decs != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Decs"));
            File.WriteAllText(Path.Combine(dir, "Decs", "Defs.xml"), "<Decs>" + decs + "</Decs>");
        }
        foreach (string dll in dlls)
        {
            Directory.CreateDirectory(Path.Combine(dir, "Assemblies"));
            File.Copy(dll, Path.Combine(dir, "Assemblies", Path.GetFileName(dll)), overwrite: true);
        }
        return dir;
    }

    /// <summary>The "mods.entries" row of ashloader.diag.json for a mod id.</summary>
    public static JsonElement DiagEntry(string diagJson, string id) =>
        JsonDocument.Parse(diagJson).RootElement.GetProperty("mods").GetProperty("entries").EnumerateArray()
            .Single(e => e.GetProperty("id").GetString() == id);

    /// <summary>Clears the loader's shared static state, as a fresh process has it.</summary>
    public static void ResetLoader()
    {
        OverridesLock.Release();
        CapabilityOverrides.Reset();
        WorldStateBroker.Instance.Reset();
        ModCapabilityRegistry.Reset();
        BrokerSaveDiagnostics.Reset();
        ModFault.Reset();
        ModPerf.Reset();
        Bus.Reset();
        Bus.GameTick.Reset();
        ModScheduler.Reset();
        ModSaveData.Reset();
        ModLoaderCore.Mods = new List<ModInfo>();
    }

    /// <summary>Runs ModLoaderCore.Run in this process on a mods root; returns ashloader.diag.json.</summary>
    public static string RunLoader(string? modsRoot)
    {
        ResetLoader();
        Environment.SetEnvironmentVariable("ASHLOADER_MODS", modsRoot);
        try { ModLoaderCore.Run(); }
        finally { Environment.SetEnvironmentVariable("ASHLOADER_MODS", null); }
        return File.ReadAllText(Path.Combine(LoaderDir, "ashloader.diag.json"));
    }
}

/// <summary>One run of the game stand-in, with the loader injected as a player has it.</summary>
internal sealed class GameRun
{
    public string Output = "";
    public string Diag = "";
}

internal static class Game
{
    public static string Dir(bool modular) => Path.Combine(TestEnv.RepoRoot, "stubs", "AscentOfAshes",
        modular ? "bin" : "bin-flat", TestEnv.Configuration, "net10.0");

    /// <summary>Clears what earlier runs left beside the loader and in res://Mods.</summary>
    public static void Reset(bool modular = true)
    {
        string dir = Dir(modular);
        foreach (string f in Directory.GetFiles(dir, "ashloader.*").Append(Path.Combine(dir, BrokerCatalog.ContractsFileName))) File.Delete(f);
        string resMods = Path.Combine(dir, "..", "Mods");
        if (Directory.Exists(resMods)) Directory.Delete(resMods, true);
    }

    /// <summary>
    /// Starts the game with ASHLOADER_MODS=<paramref name="mods"/> and plays <paramref name="args"/>.
    /// Unsigned mods are allowed (ASHLOADER_ALLOW_UNSIGNED=1) unless <paramref name="env"/> unsets it.
    /// A fresh run first <see cref="Reset"/>s.
    /// </summary>
    public static GameRun Run(string mods, string userData, string[] args, bool modular = true, bool fresh = true,
                              params (string Name, string? Value)[] env)
    {
        string dir = Dir(modular);
        string dll = Path.Combine(dir, "Ascent of Ashes.dll");
        if (!File.Exists(dll)) throw new FileNotFoundException("build the game stand-in first (see README)", dll);
        if (fresh) Reset(modular);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        psi.ArgumentList.Add(dll);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["ASHLOADER_MODS"] = mods;
        psi.Environment["XDG_DATA_HOME"] = userData;
        psi.Environment["ASHLOADER_ALLOW_UNSIGNED"] = "1";
        psi.Environment.Remove("RENRIMEX_DEV");
        foreach (var (name, value) in env)
            if (value is null) psi.Environment.Remove(name); else psi.Environment[name] = value;

        using Process p = Process.Start(psi)!;
        Task<string> err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("game stand-in did not exit"); }
        string diag = Path.Combine(dir, "ashloader.diag.json");
        return new GameRun { Output = output + err.Result, Diag = File.Exists(diag) ? File.ReadAllText(diag) : "" };
    }
}
