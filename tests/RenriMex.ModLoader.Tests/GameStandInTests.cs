/*
 * Exercises loader features that need a running game through Game.Run. These are the unsigned-mod
 * gate and the player opt-in with its trust marks, Dec validation when the modular parser is off,
 * and repair of saves whose hair style is gone. It also covers Godot asset pack mounting, the mod
 * benchmark, and the broker's dump and contracts export. OneMod makes the usual starting point, a
 * temp root with one mod, and tests add folders or files to it. Some tests call Game.Reset, write
 * a flag file into Game.Dir(true) and then run with fresh: false.
 */
using System.Text.Json;
using Xunit;

namespace RenriMex.ModLoader.Tests;

/// <summary>The signing gate, the non-modular Dec takeover, save repair and the asset bridge, in the game stand-in.</summary>
public class GameStandInTests
{
    /// <summary>
    /// Returns the root, not the mod folder: TestEnv.Mod returns the folder it made, and its parent
    /// is the new temp root. The mod's id equals its folder name.
    /// </summary>
    private static string OneMod(string folder = "plain", string? decs = null) =>
        Path.GetDirectoryName(TestEnv.Mod(TestEnv.TempDir(), folder, $"{{\"id\": \"{folder}\"}}", decs))!;

    [Fact]
    public void SigningGate_RejectsUnsignedModsUnlessTheSessionOptsIn()
    {
        string mods = OneMod();
        // 'sealed' carries a signature.json holding only an empty JSON object, so it fails on the
        // review key rather than for lacking the file.
        File.WriteAllText(Path.Combine(TestEnv.Mod(mods, "sealed", "{\"id\": \"sealed\"}"), "signature.json"), "{}");

        // Passing null for the variable clears it for this run, which turns the gate on; the run
        // without env is expected to allow unsigned mods, as the assertions below show.
        GameRun refused = Game.Run(mods, TestEnv.TempDir(), Array.Empty<string>(), env: ("ASHLOADER_ALLOW_UNSIGNED", null));
        GameRun allowed = Game.Run(mods, TestEnv.TempDir(), Array.Empty<string>());

        Assert.Equal("rejected", TestEnv.DiagEntry(refused.Diag, "plain").GetProperty("outcome").GetString());
        Assert.Equal("unsigned: no signature.json", TestEnv.DiagEntry(refused.Diag, "plain").GetProperty("signatureReason").GetString());
        Assert.Contains("no RenriMex review key", TestEnv.DiagEntry(refused.Diag, "sealed").GetProperty("signatureReason").GetString());
        Assert.Equal("loaded", TestEnv.DiagEntry(allowed.Diag, "plain").GetProperty("outcome").GetString());
        Assert.Equal("unsigned-allowed", TestEnv.DiagEntry(allowed.Diag, "plain").GetProperty("signature").GetString());
    }

    [Fact]
    public void PlayerOptIn_LogsTheHashes_AndMarksTheScreen_WithTheBadgeOrTheTitle_OrFailsClosed()
    {
        string mods = OneMod("plain", "<DestinationDec decName=\"Shrine\" />");
        // Lowercase hex SHA-256 of the Decs file as written; the trust log is expected to print
        // this digest followed by the file's path inside the mod.
        string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            File.ReadAllBytes(Path.Combine(mods, "plain", "Decs", "Defs.xml"))));
        // Each run resets the game directory, writes the player opt-in file and clears the session
        // variable, so only the opt-in allows the unsigned mod; tier forces which trust mark is
        // used.
        GameRun Run(string? tier)
        {
            Game.Reset();
            File.WriteAllText(Path.Combine(Game.Dir(true), "ashloader.allowunsigned.txt"), "true\n");
            return Game.Run(mods, TestEnv.TempDir(), new[] { "tick", "1" }, fresh: false,
                            env: new[] { ("ASHLOADER_ALLOW_UNSIGNED", (string?)null), ("ASHLOADER_TRUST_FORCE_TIER", tier) });
        }

        // Tier null is expected to show the badge, tier 2 to mark the window title, and tier 3 to
        // reject the mod rather than load it unmarked.
        GameRun badge = Run(null), title = Run("2"), closed = Run("3");

        Assert.Contains("UNSIGNED mod 'plain' allowed (player opt-in", badge.Output);
        Assert.Contains("[trust]     " + hash + "  Decs/Defs.xml", badge.Output);
        Assert.Contains("CanvasLayer RenriMexTrustIndicator", badge.Output);
        // The badge counts unverified mods; with the one mod here it reads 1 unverified mod.
        Assert.Contains("\"  ⚠  1 unverified mod  \"", badge.Output);
        Assert.Contains("window: Ascent of Ashes  —  UNVERIFIED MODS", title.Output);
        Assert.Equal("rejected", TestEnv.DiagEntry(closed.Diag, "plain").GetProperty("outcome").GetString());
        Assert.Equal("loaded", TestEnv.DiagEntry(badge.Diag, "plain").GetProperty("outcome").GetString());
    }

    [Fact]
    public void NonModularDec_ValidatesEachModByDryRun_AndReusesTheCachedVerdict()
    {
        string mods = OneMod("good", "<DestinationDec decName=\"MoonGate\"><Label>Moon Gate</Label></DestinationDec>");
        // 'bad' gives its DestinationDec a Colour field, which validation is expected to reject,
        // while 'good' uses only Label.
        TestEnv.Mod(mods, "bad", "{\"id\": \"bad\"}", "<DestinationDec decName=\"Mire\"><Colour>red</Colour></DestinationDec>");
        // AshenWaste comes from no mod, so discovering it checks that the base Decs survive
        // validation; Mire belongs to the rejected mod and must be missing.
        string[] play = { "discover", "MoonGate", "discover", "AshenWaste", "discover", "Mire" };

        GameRun first = Game.Run(mods, TestEnv.TempDir(), play, modular: false);
        // A second run over unchanged mods should reuse the first run's verdicts: a cache hit, no
        // new passed validation line, and 'bad' still excluded with the same rule.
        GameRun second = Game.Run(mods, TestEnv.TempDir(), play, modular: false);

        Assert.Contains("Patched Dec.Parser.Finish", first.Output);
        Assert.Contains("[mod:good] Decs passed validation.", first.Output);
        Assert.Contains("[mod:bad] DISABLED (failed def validation)", first.Output);
        Assert.Equal("excluded", TestEnv.DiagEntry(first.Diag, "bad").GetProperty("outcome").GetString());
        Assert.Equal("decs-failed-validation", TestEnv.DiagEntry(second.Diag, "bad").GetProperty("dependencyRule").GetString());
        // The log must not report the finish step being called a second time in one boot.
        Assert.DoesNotContain("called a SECOND time", first.Output);
        Assert.Contains("DecCacheGuard: protecting 2 game-side dec cache(s)", first.Output);
        Assert.Contains("Validation cache HIT", second.Output);
        Assert.DoesNotContain("passed validation", second.Output);
        foreach (GameRun run in new[] { first, second })
        {
            Assert.Contains("[game] discovered Moon Gate", run.Output);
            Assert.Contains("[game] discovered Ashen Waste", run.Output);
            Assert.Contains("no DestinationDec named 'Mire'", run.Output);
        }
    }

    [Fact]
    public void SaveRepair_GivesAPawnWhoseHairstyleModIsGoneAStyleOfItsGender()
    {
        string mods = OneMod("stylish", "<HairStyleDec decName=\"Mohawk\"><Gender>Male</Gender></HairStyleDec>");
        string user = TestEnv.TempDir();
        // The first session gives a pawn the mod's male Mohawk style and saves; deleting the mod
        // folder afterward leaves the save naming a style that no longer exists.
        Game.Run(mods, user, new[] { "hair", "Mohawk", "save", "Colony1" });
        Directory.Delete(Path.Combine(mods, "stylish"), true);

        GameRun run = Game.Run(mods, user, new[] { "load", "Colony1" });

        // Repair is expected to pick Buzz, a style of the same gender, and the load must log no
        // failure at all.
        Assert.Contains("gave it 'Buzz'", run.Output);
        Assert.Contains("[game] pawn drawn: Male, hair Buzz", run.Output);
        Assert.DoesNotContain("failed", run.Output);
    }

    [Fact]
    public void AssetBridge_MountsEachModsPacks_AndLogsTheOnesGodotRefuses()
    {
        string mods = OneMod("assets");
        string assets = Path.Combine(mods, "assets", "Assets");
        Directory.CreateDirectory(assets);
        // good.pck starts with Godot's GDPC pack magic; bad.pck is plain text that Godot should
        // refuse, with the refusal logged and the good pack still mounted.
        File.WriteAllBytes(Path.Combine(assets, "good.pck"), "GDPC\0\0\0\0"u8.ToArray());
        File.WriteAllText(Path.Combine(assets, "bad.pck"), "not a pack");

        GameRun run = Game.Run(mods, TestEnv.TempDir(), Array.Empty<string>());

        Assert.Contains("[mod:assets] asset pack mounted: good.pck", run.Output);
        Assert.Contains("[mod:assets] asset pack REFUSED by Godot: bad.pck", run.Output);
    }

    [Fact]
    public void ModBench_WithItsFlag_TimesTheGamesLoadModsAndASyntheticCurve()
    {
        Game.Reset();
        // The flag file is empty, so only its presence turns the bench on; the results land in
        // ashloader.modbench.json in the same directory.
        File.WriteAllText(Path.Combine(Game.Dir(true), "ashloader.modbench.txt"), "");
        Game.Run(OneMod(), TestEnv.TempDir(), Array.Empty<string>(), fresh: false);

        using var bench = JsonDocument.Parse(File.ReadAllText(Path.Combine(Game.Dir(true), "ashloader.modbench.json")));
        Assert.True(bench.RootElement.GetProperty("inSituLoadModsMs").GetDouble() >= 0);
        // The synthetic curve must have one row for each of these mod counts, in this order, each
        // with non-negative timings.
        Assert.Equal(new[] { 1, 10, 50, 100, 500 },
                     bench.RootElement.GetProperty("curve").EnumerateArray().Select(r => r.GetProperty("mods").GetInt32()));
        Assert.All(bench.RootElement.GetProperty("curve").EnumerateArray(),
                   r => Assert.True(r.GetProperty("aboutParseMs").GetDouble() >= 0 && r.GetProperty("listReadMs").GetDouble() >= 0));
    }

    [Fact]
    public void BrokerReports_TheDumpLogsOnItsTicks_AndTheBootWritesTheContracts()
    {
        // 600 ticks are expected to produce the first of three dumps but not the second.
        GameRun run = Game.Run(OneMod(), TestEnv.TempDir(), new[] { "tick", "600" }, env: ("ASHLOADER_BROKER_DUMP", "1"));

        Assert.Contains("===== BROKER PLAYTEST DUMP 1/3 =====", run.Output);
        Assert.DoesNotContain("DUMP 2/3", run.Output);
        Assert.Contains("=== RenriMex World-State Broker — Resolution ===", run.Output);
        using var contracts = JsonDocument.Parse(File.ReadAllText(Path.Combine(Game.Dir(true), BrokerCatalog.ContractsFileName)));
        // The contracts file must list the six capabilities by name in exactly this order, which
        // is alphabetical.
        Assert.Equal(new[] { "ColonyNetWorth", "FactionStanding", "LocusState", "PrisonerRoster", "RegionThreat", "WorldLocations" },
                     contracts.RootElement.GetProperty("capabilities").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
    }
}
