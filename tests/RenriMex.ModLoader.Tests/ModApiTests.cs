/*
 * Drives the mod API straight from test code: the scheduler on GameTick, settings saved to a file,
 * the dev console, the fault breaker and the compatibility report. It also covers capability
 * overrides and their lock file. Most tests begin with TestEnv.ResetLoader so subscriptions,
 * faults and registrations from earlier tests are gone. The override tests build brokers through
 * BrokerTests.Fresh on their own temp root. Results come back through static state such as
 * ModFault and through files written into TestEnv.LoaderDir or the given root.
 */
using System.Diagnostics;
using AshHarmony;
using Xunit;

namespace RenriMex.ModLoader.Tests;

/// <summary>The scheduler, settings, dev console, fault breaker and compatibility report, as a mod and the loader reach them.</summary>
public class ModApiTests
{
    /// <summary>
    /// Publishes n GameTick events with a null payload, one after another.
    /// </summary>
    private static void Ticks(int n)
    {
        for (int i = 0; i < n; i++) Bus.GameTick.Publish(new GameTickData(null));
    }

    [Fact]
    public void Scheduler_RunsWorkEveryNTicks_OneShotsOnTheNextTick_AndIsolatesAThrowingJob()
    {
        TestEnv.ResetLoader();
        int tick = 0;
        var every3 = new List<int>();
        var once = new List<int>();
        // Subscribed before the scheduler starts, so on each tick this counter runs first; that is
        // why the one-shot records tick 1, not 0.
        Bus.GameTick.Subscribe("clock", _ => tick++);
        ModScheduler.Initialize();
        new ModContext("farmer").ScheduleEvery(3, () => every3.Add(tick));
        // A job that throws on every tick; the breaker must disable 'bad' without touching
        // 'farmer'.
        new ModContext("bad").ScheduleEvery(1, () => throw new InvalidOperationException("bad job"));
        ModScheduler.ScheduleOnce("farmer", () => once.Add(tick));

        // Nine ticks with a job every 3 ticks gives three runs spaced 3 apart; the one-shot runs
        // on the first tick only.
        Ticks(9);

        Assert.Equal(3, every3.Count);
        Assert.Equal(new[] { 3, 3 }, every3.Zip(every3.Skip(1), (a, b) => b - a));
        Assert.Equal(new[] { 1 }, once);
        Assert.True(ModFault.IsDisabled("bad"));
        Assert.False(ModFault.IsDisabled("farmer"));
    }

    [Fact]
    public void Settings_ArePersisted_SeededBackClampedOnTheNextUseFile_AndResetToDefaults()
    {
        TestEnv.ResetLoader();
        string cfg = Path.Combine(TestEnv.TempDir(), "renrimex.settings.cfg");
        ModSettings.UseFile(cfg);
        var mod = new ModContext("tuner");
        bool writtenBeforeNotice = false;
        // The callback records whether the file already exists, which shows that Apply writes the
        // file before it notifies.
        ModSetting fast = mod.AddToggle("fast", "Fast", false, onChanged: () => writtenBeforeNotice = File.Exists(cfg));
        ModSetting speed = mod.AddSlider("speed", "Speed", 1, 10, 4, integral: true);
        ModSetting mode = mod.AddChoice("mode", "Mode", new[] { "calm", "wild" }, 0);

        // 25 lies above the slider's max of 10; it is written to the file as given and only
        // clamped when UseFile reads it back.
        ModSettings.Apply(new Dictionary<ModSetting, object> { [fast] = true, [speed] = 25.0, [mode] = 1 });
        Assert.True(writtenBeforeNotice);
        Assert.Contains("tuner/speed=25", File.ReadAllText(cfg));

        ModSettings.UseFile(cfg);
        // Reading the file again gives 10 for speed and turns choice index 1 into 'wild'.
        Assert.Equal((true, 10.0, "wild"), (fast.Bool, speed.Number, mode.Selected));

        // Reset restores each default (false, 4, index 0 'calm') and saves them to the file.
        ModSettings.ResetToDefaults("tuner");
        Assert.Equal((false, 4.0, "calm"), (fast.Bool, speed.Number, mode.Selected));
        Assert.Contains("tuner/fast=false", File.ReadAllText(cfg));
    }

    [Fact]
    public void DevConsole_ShowsAPlayerOnlyThePlayerSafeCommands_AndIsolatesAThrowingOne()
    {
        TestEnv.ResetLoader();
        var mod = new ModContext("console.mod");
        int ran = 0;
        // A dev command is hidden from the player while the console is disabled, yet Invoke below
        // still runs it.
        mod.AddDevCommand("Spawn raid", () => ran++);
        mod.AddPlayerCommand("Help", "Show tips", () => throw new InvalidOperationException("no tips"));

        DevCommand[] visible = DevConsole.VisibleCommands.Where(c => c.ModId == "console.mod").ToArray();
        Assert.False(DevConsole.Enabled);
        Assert.Equal(new[] { "Show tips" }, visible.Select(c => c.Label));

        // The player command's exception is caught and counted as one fault for its mod instead of
        // reaching the test.
        DevConsole.Invoke(visible[0]);
        DevConsole.Invoke(DevConsole.Commands.Single(c => c.Label == "Spawn raid"));
        Assert.Equal(1, ModFault.FaultCount("console.mod"));
        Assert.Equal(1, ran);
    }

    [Fact]
    public void FaultBreaker_DisablesAModAtTheThreshold_NeverTheCore_AndTheDiagnosticsShowIt()
    {
        TestEnv.ResetLoader();
        ModDiagnostics.BootStarted();
        ModDiagnostics.Record("noisy").Outcome = "loaded";
        int calls = 0;
        // Each Ping throws, so the handler runs until its faults reach DisableThreshold and is
        // skipped for the three emits after that.
        new ModContext("noisy").Subscribe("Ping", _ => { calls++; throw new InvalidOperationException("noisy"); });
        for (int i = 0; i < ModFault.DisableThreshold + 3; i++) Bus.Emit("Ping");
        // Core faults past the threshold and an explicit Disable must both leave the core enabled.
        for (int i = 0; i < ModFault.DisableThreshold + 3; i++) ModFault.ReportFault(ModFault.CoreId, new Exception("core"), "core");
        ModFault.Disable(ModFault.CoreId, "test");
        // Writes ashloader.diag.json into the loader directory, which is read back below.
        ModDiagnostics.Write();

        Assert.Equal(ModFault.DisableThreshold, calls);
        Assert.True(ModFault.IsDisabled("noisy"));
        Assert.False(ModFault.IsDisabled(ModFault.CoreId));
        var entry = TestEnv.DiagEntry(File.ReadAllText(Path.Combine(TestEnv.LoaderDir, "ashloader.diag.json")), "noisy");
        Assert.Equal(ModFault.DisableThreshold, entry.GetProperty("faults").GetInt32());
        Assert.True(entry.GetProperty("breakerDisabled").GetBoolean());
        Assert.Equal(ModFault.DisableThreshold, entry.GetProperty("perf").GetProperty("calls").GetInt32());
    }

    [Fact]
    public void CompatReport_ListsEachGameBindingTheBuildLacks_ButNotTheDecs()
    {
        // Loads the game assembly so GameTypes can resolve its types; the widget type must stay
        // unresolved.
        System.Reflection.Assembly.LoadFrom(Path.Combine(Game.Dir(true), "Ascent of Ashes.dll"));   // the running game
        Assert.Null(GameTypes.Resolve("Ascent.Gone.Widget"));
        // The game binding asks MouseMode for Update and Tick; only Tick is expected in the
        // report, so Update exists. The Dec-owned binding names a missing type but must stay out
        // of the report.
        GameCompat.Report(new[]
        {
            new GameBindings.Binding("renamed member", GameBindings.OwnerGame, new[] { "Ascent.UI.MouseMode" }, "Update", "Tick"),
            new GameBindings.Binding("an older dec", GameBindings.OwnerDec, new[] { "Dec.ParserModularGone" }, "CreateModule"),
        });

        string report = File.ReadAllText(Path.Combine(TestEnv.LoaderDir, "ashloader.compat.json"));
        Assert.Contains("\"compatible\": false", report);
        Assert.Contains("\"Ascent.Gone.Widget\"", report);
        Assert.Contains("\"Ascent.UI.MouseMode.Tick\"", report);
        Assert.DoesNotContain("MouseMode.Update", report);
        Assert.DoesNotContain("ParserModularGone", report);
    }

    [Fact]
    public void Overrides_SetPriorityAndSetEnabled_PersistAndAFreshLoadAppliesThem()
    {
        string root = TestEnv.TempDir();
        // The first Fresh sets up a broker on this root so the overrides can be saved there; the
        // second loads them back as a new session would.
        BrokerTests.Fresh(root);
        Assert.True(CapabilityOverrides.SetPriority(Capabilities.ColonyNetWorth, "low", 99));
        Assert.True(CapabilityOverrides.SetEnabled(Capabilities.ColonyNetWorth, "mid", false));

        WorldStateBroker broker = BrokerTests.Fresh(root);
        BrokerTests.Provide("low", Capabilities.ColonyNetWorth, 10, () => new ColonyNetWorth(100, 1));
        BrokerTests.Provide("mid", Capabilities.ColonyNetWorth, 15, () => new ColonyNetWorth(300, 3));

        // low's override priority of 99 beats mid's 15, and mid is disabled as well, so the query
        // answers with low's total of 100.
        Assert.Equal(100, broker.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth)!.Total);
        var providers = broker.DescribeProviders(Capabilities.ColonyNetWorth);
        Assert.Equal((99, true), (providers[0].EffectivePriority, providers[0].Overridden));
        Assert.False(providers[1].Enabled);
    }

    [Fact]
    public void Overrides_AMalformedFileMeansNoOverridesAndOneError()
    {
        string root = TestEnv.TempDir();
        // A file that breaks off inside an array must give no overrides and exactly one error
        // line; the console is captured for this and restored in finally.
        File.WriteAllText(Path.Combine(root, CapabilityOverrides.FileName), "{ \"capabilities\": [ oops");
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try { BrokerTests.Fresh(root); }
        finally { Console.SetOut(console); }

        Assert.Equal(0, CapabilityOverrides.OverriddenCapabilityCount);
        Assert.Single(log.ToString().Split('\n'), l => l.Contains("[ERROR]"));
        Assert.False(CapabilityOverrides.TryGet(Capabilities.ColonyNetWorth, "low", out _, out _));
    }

    [Fact]
    public void OverridesLock_ASecondHolderIsRefusedWithinItsBudget_AndThenSavesNothing()
    {
        string root = TestEnv.TempDir(), file = Path.Combine(root, CapabilityOverrides.FileName);
        File.WriteAllText(file, "{ \"capabilities\": {} }");
        // Holding the lock file open with FileShare.None keeps Fresh from taking the lock, as
        // another game holding it would.
        using var otherGame = new FileStream(Path.Combine(root, "ashloader.overrides.lock"), FileMode.OpenOrCreate,
                                             FileAccess.ReadWrite, FileShare.None);
        var clock = Stopwatch.StartNew();
        BrokerTests.Fresh(root);

        Assert.False(OverridesLock.Held);
        // Fresh must spend between 2.9 and 6 seconds waiting for the lock before it gives up.
        Assert.InRange(clock.ElapsedMilliseconds, 2900, 6000);
        // Without the lock SetPriority returns false and the file stays unchanged, though the
        // override still applies in this session.
        Assert.False(CapabilityOverrides.SetPriority(Capabilities.ColonyNetWorth, "low", 99));
        Assert.True(CapabilityOverrides.TryGet(Capabilities.ColonyNetWorth, "low", out _, out _));   // this session only
        Assert.Equal("{ \"capabilities\": {} }", File.ReadAllText(file));
        // Once the other holder lets go Acquire succeeds, and Release frees the lock again for
        // later tests.
        otherGame.Dispose();
        OverridesLock.Acquire(root);
        Assert.True(OverridesLock.Held);
        OverridesLock.Release();
    }
}
