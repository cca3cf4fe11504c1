/*
 * Calls ModLoaderCore.Run through TestEnv.RunLoader with no game present. It checks how the mods
 * root is chosen and what the player opt-in does without a scene tree. Files written into
 * TestEnv.LoaderDir are deleted in finally blocks, so later tests start without them.
 */
using Xunit;

namespace RenriMex.ModLoader.Tests;

/// <summary>ModLoaderCore.Run in this process, on mods folders made by the tests (no game loaded).</summary>
public class LoaderTests
{
    [Fact]
    public void ModsRoot_ComesFromTheVariable_ElseTheFirstLineOfModsTxt_ElseModsBesideTheLoader()
    {
        string fromVar = TestEnv.TempDir(), fromFile = TestEnv.TempDir();
        string modsTxt = Path.Combine(TestEnv.LoaderDir, "ashloader.mods.txt");
        // Blank and whitespace-only lines come first, so the first non-blank line, fromFile, is
        // expected to win; fromVar on the next line is ignored.
        File.WriteAllText(modsTxt, "\n  \n" + fromFile + "\n" + fromVar + "\n");
        try
        {
            TestEnv.RunLoader(fromVar);
            Assert.Equal(fromVar, ModLoaderCore.ModsRoot);
            TestEnv.RunLoader(null);
            Assert.Equal(fromFile, ModLoaderCore.ModsRoot);
        }
        finally { File.Delete(modsTxt); }
        // Runs after the file is deleted: a whitespace-only variable counts as unset, leaving the
        // Mods folder beside the loader.
        TestEnv.RunLoader(" ");
        Assert.Equal(Path.Combine(TestEnv.LoaderDir, "Mods"), ModLoaderCore.ModsRoot);
    }

    [Fact]
    public void PlayerOptIn_WithNoSceneTreeToMark_SuspendsTheUnsignedMods()
    {
        string mods = TestEnv.TempDir();
        TestEnv.Mod(mods, "plain", "{\"id\": \"plain\"}");
        string optIn = Path.Combine(TestEnv.LoaderDir, "ashloader.allowunsigned.txt");
        // Here the opt-in alone is not enough: with no scene tree to carry a trust mark, the
        // unsigned mod is rejected and no mod loads.
        File.WriteAllText(optIn, "1");
        string diag;
        try { diag = TestEnv.RunLoader(mods); }
        finally { File.Delete(optIn); }

        Assert.Equal("rejected", TestEnv.DiagEntry(diag, "plain").GetProperty("outcome").GetString());
        Assert.Contains("no trust surface", TestEnv.DiagEntry(diag, "plain").GetProperty("signatureReason").GetString());
        Assert.Empty(ModLoaderCore.Mods);
    }
}
