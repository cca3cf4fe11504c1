/*
 * Runs the whole loader through Game.Run on temporary mods and user folders, then checks the
 * game's console output and the diagnostics JSON. SampleMods builds the shared starting point: one
 * mod with a manifest, a MoonGate DestinationDec and the SampleMod assembly. The tests add more
 * mod folders to it before the run. Each run takes a list of game commands (tick, discover, save,
 * load and others) that drive the game after boot. The assertions then read the lines the mods and
 * loader printed and each mod's entry in the diagnostics.
 */
using Xunit;

namespace RenriMex.ModLoader.Tests;

/// <summary>The loader booted inside the game stand-in (injector postfix → Entry.Bootstrap), as a player runs it.</summary>
public class GameBootTests
{
    /// <summary>
    /// Its Label, Moon Gate, is what the event and discovery lines print, so the assertions look
    /// for the label rather than the decName.
    /// </summary>
    private const string MoonGate = "<DestinationDec decName=\"MoonGate\"><Label>Moon Gate</Label></DestinationDec>";

    /// <summary>
    /// Returns a fresh temp root holding only the 'sample' mod; each call makes a new folder, so
    /// tests never share mod folders.
    /// </summary>
    private static string SampleMods()
    {
        string root = TestEnv.TempDir();
        TestEnv.Mod(root, "sample", "{\"id\": \"sample\", \"name\": \"Sample\", \"version\": \"1.0\"}", MoonGate,
                    TestEnv.ModDll("SampleMod"));
        return root;
    }

    [Fact]
    public void Boot_RunsModEntryPointsAndDecs_AndAccountsForEveryMod()
    {
        string mods = SampleMods();
        // One mod whose manifest sets enabled to false and one whose JSON breaks off inside an
        // array; both must still get a diagnostics entry for accountedFor to be true.
        TestEnv.Mod(mods, "off", "{\"id\": \"off\", \"enabled\": false}");
        TestEnv.Mod(mods, "garbled", "{\"id\": \"garbled\", \"dependencies\": [ }");

        // The command list advances four ticks and then discovers the dec named MoonGate.
        GameRun run = Game.Run(mods, TestEnv.TempDir(), new[] { "tick", "4", "discover", "MoonGate" });

        Assert.Contains("[sample] init sample", run.Output);
        Assert.Contains("[sample] plain init", run.Output);
        Assert.Contains("[sample] event DestinationDiscovered Moon Gate", run.Output);   // the mod's Decs are in Dec.Database
        Assert.Equal("loaded", TestEnv.DiagEntry(run.Diag, "sample").GetProperty("outcome").GetString());
        Assert.Equal("disabled", TestEnv.DiagEntry(run.Diag, "off").GetProperty("outcome").GetString());
        Assert.Equal("excluded", TestEnv.DiagEntry(run.Diag, "garbled").GetProperty("outcome").GetString());
        // An unparseable manifest is excluded with its own dependencyRule, manifest-unreadable,
        // rather than left out of the diagnostics.
        Assert.Equal("manifest-unreadable", TestEnv.DiagEntry(run.Diag, "garbled").GetProperty("dependencyRule").GetString());
        Assert.Contains("\"accountedFor\": true", run.Diag);
    }

    [Fact]
    public void GameEmitPoints_ReachTheModsBusSubscriptions()
    {
        // Each command fires one of the game's emit points, and the sample mod prints a line for
        // each bus event it receives.
        GameRun run = Game.Run(SampleMods(), TestEnv.TempDir(), new[]
            { "tick", "4", "discover", "AshenWaste", "expedition", "GlassReef", "damage", "5", "down", "kill" });

        Assert.Contains("[sample] tick 2", run.Output);           // GameTick, and the scheduler on it
        Assert.Contains("[sample] tick 4", run.Output);
        Assert.Contains("[sample] event DestinationDiscovered Ashen Waste", run.Output);
        // For this event the sample mod's line shows the type name DestinationDec, while
        // DestinationDiscovered above printed the label.
        Assert.Contains("[sample] event ExpeditionStarted DestinationDec", run.Output);
        Assert.Contains("[sample] event DamageDealt 5", run.Output);
        Assert.Contains("[sample] event PawnDowned Human", run.Output);
        Assert.Contains("[sample] event PawnDied Human", run.Output);
    }

    [Fact]
    public void SaveData_IsHandedBackAfterLoad_AndASidecarFromAnotherWorldIsIgnored()
    {
        string mods = SampleMods(), user = TestEnv.TempDir();
        // First session: three ticks and save Home in the seed-1 world, then start a seed-2 world
        // and save it as Other.
        Game.Run(mods, user, new[] { "tick", "3", "save", "Home", "newworld", "2", "save", "Other" });
        string saves = Path.Combine(user, "godot", "app_userdata", "Ascent of Ashes", "saves");
        // Overwrites Other's sidecar with Home's, so Other's save now carries mod data recorded in
        // the seed-1 world.
        File.Copy(Path.Combine(saves, "Home.sav.renrimex"), Path.Combine(saves, "Other.sav.renrimex"), overwrite: true);

        // The second session loads both saves in order. Home should hand back ticks=3 with
        // existed=True. Other's mismatched sidecar should be ignored, giving existed=False and
        // empty data.
        GameRun run = Game.Run(mods, user, new[] { "load", "Home", "load", "Other" });

        string[] loads = run.Output.Split('\n').Where(l => l.StartsWith("[sample] save-data")).ToArray();
        // The split is on '\n' only, so TrimEnd strips the '\r' that CRLF output leaves at the end
        // of each line.
        Assert.Equal(new[] { "[sample] save-data existed=True data=ticks=3", "[sample] save-data existed=False data=" },
                     loads.Select(l => l.TrimEnd('\r')).ToArray());
        Assert.Contains("belongs to a DIFFERENT world (seed:1 vs seed:2)", run.Output);
    }

    [Fact]
    public void ModAssemblies_AreQuarantinedWhenBuiltForAnotherGame_AndAThrowingEntryPointCostsOnlyItsMod()
    {
        string mods = SampleMods();
        // 'old' gets no DLL from TestEnv; OldGameAssembly writes one into its Assemblies folder
        // that references Ascent.Things.Thing, which the output is expected to name as the reason
        // for quarantine.
        string old = TestEnv.Mod(mods, "old", "{\"id\": \"old\"}");
        Directory.CreateDirectory(Path.Combine(old, "Assemblies"));
        OldGameAssembly.Write(Path.Combine(old, "Assemblies", "OldMod.dll"));
        // 'broken' has no Decs (null) and ships the BrokenMod assembly, whose BrokenEntry is
        // expected to throw while it is being constructed.
        TestEnv.Mod(mods, "broken", "{\"id\": \"broken\"}", null, TestEnv.ModDll("BrokenMod"));

        GameRun run = Game.Run(mods, TestEnv.TempDir(), new[] { "tick", "1" });

        Assert.Equal("incompatible", TestEnv.DiagEntry(run.Diag, "old").GetProperty("outcome").GetString());
        Assert.Contains("QUARANTINED mod 'old'", run.Output);
        Assert.Contains("Ascent.Things.Thing", run.Output);
        Assert.Contains("[mod:broken] fault [construct:BrokenMod.BrokenEntry]", run.Output);
        // The faulting mod never reaches init, yet the sample mod's init still prints, so one
        // failure stays with its own mod.
        Assert.DoesNotContain("[broken] init", run.Output);
        Assert.Contains("[sample] init sample", run.Output);
    }

    [Fact]
    public void ModularDec_AddsEachModsDecsAsAModule_AndQuarantinesDecsNamingMissingClasses()
    {
        string mods = SampleMods();
        // StarshipDec names a Dec class the game does not have, so the starships mod is expected
        // to be marked incompatible, with the class named in its signatureReason.
        TestEnv.Mod(mods, "starships", "{\"id\": \"starships\"}", "<StarshipDec decName=\"Ark\" />");

        GameRun run = Game.Run(mods, TestEnv.TempDir(), new[] { "discover", "MoonGate" });

        Assert.Contains("Modular dec injection: added module 'sample'", run.Output);
        Assert.Contains("[game] discovered Moon Gate", run.Output);
        Assert.Equal("incompatible", TestEnv.DiagEntry(run.Diag, "starships").GetProperty("outcome").GetString());
        Assert.Contains("StarshipDec", TestEnv.DiagEntry(run.Diag, "starships").GetProperty("signatureReason").GetString());
        // Only the sample mod's Decs count as a module; the quarantined starships mod adds none.
        Assert.Contains("\"modDecModules\": 1", run.Diag);
    }

    [Fact]
    public void Dependencies_OrderTheMods_AndExcludeEachBrokenRule()
    {
        string mods = TestEnv.TempDir();
        // Builds a mod from its id plus the given manifest fields, holding one DestinationDec
        // named after the id, so every mod that loads adds a module line.
        void Mod(string id, string rest) =>
            TestEnv.Mod(mods, id, $"{{\"id\": \"{id}\", {rest}}}", $"<DestinationDec decName=\"{id}Place\" />");
        // Expected order, traced: early (loadOrder 200) moves ahead of core through loadBefore;
        // core (50) follows; addon (1) must wait for core, whose 2.0 meets its min of 1.5; current
        // (300) comes last. rival (60) is dropped because of its incompatibleWith core.
        Mod("core", "\"version\": \"2.0\", \"loadOrder\": 50");
        Mod("addon", "\"loadOrder\": 1, \"dependencies\": [{\"id\": \"core\", \"min\": \"1.5\"}]");
        Mod("early", "\"loadOrder\": 200, \"loadBefore\": [\"core\"]");
        Mod("orphan", "\"dependencies\": [\"missing.mod\"]");
        Mod("child", "\"dependencies\": [\"orphan\"]");
        Mod("picky", "\"dependencies\": [{\"id\": \"core\", \"min\": \"3.0\"}]");
        Mod("rival", "\"loadOrder\": 60, \"incompatibleWith\": [\"core\"]");
        Mod("ping", "\"loadAfter\": [\"pong\"]");
        Mod("pong", "\"loadAfter\": [\"ping\"]");
        // With build id 12345 written below, future (min 20000) is expected to be excluded and
        // current (100 to 20000) to load.
        Mod("future", "\"gameVersion\": {\"min\": \"20000\"}");
        Mod("current", "\"loadOrder\": 300, \"gameVersion\": {\"min\": \"100\", \"max\": \"20000\"}");
        // Even an optional dependency excludes lens: core is present at 2.0, above the max of 1.0,
        // so the rule is version-out-of-range, and viewer, which needs lens, cascades.
        Mod("lens", "\"dependencies\": [{\"id\": \"core\", \"max\": \"1.0\", \"optional\": true}]");
        Mod("viewer", "\"dependencies\": [\"lens\"]");
        // The manifest goes into the game directory and is deleted in finally even if the run
        // throws, so later runs see no build id.
        string manifest = Path.Combine(Game.Dir(true), "appmanifest_2209140.acf");   // the install's Steam build
        File.WriteAllText(manifest, "\"AppState\"\n{\n\t\"buildid\"\t\t\"12345\"\n}\n");
        GameRun run;
        try { run = Game.Run(mods, TestEnv.TempDir(), Array.Empty<string>()); }
        finally { File.Delete(manifest); }

        // Module lines read added module 'id', so the text between the first pair of quotes is the
        // mod id, and the lines come in load order.
        string[] order = run.Output.Split('\n').Where(l => l.Contains("Modular dec injection: added module"))
                                   .Select(l => l.Split('\'')[1]).ToArray();
        Assert.Equal(new[] { "early", "core", "addon", "current" }, order);
        // orphan needs the absent missing.mod, child needs orphan, picky needs core 3.0 or higher,
        // and ping and pong each ask to load after the other.
        foreach (var (id, rule) in new[] { ("orphan", "missing-dependency"), ("child", "cascade"), ("picky", "version-out-of-range"),
                                           ("rival", "incompatible"), ("ping", "cycle"), ("pong", "cycle"), ("future", "game-version"),
                                           ("lens", "version-out-of-range"), ("viewer", "cascade") })
            Assert.Equal(rule, TestEnv.DiagEntry(run.Diag, id).GetProperty("dependencyRule").GetString());
    }
}
