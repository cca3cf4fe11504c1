/*
 * Checks the text and JSON the broker produces and the files the loader writes for the game's own
 * Mods dialog. Broker tests start from BrokerTests.Fresh and add providers with
 * BrokerTests.Provide. They then read the resolution report, the manifest reconciliation, the
 * contracts export or the save notices. The NativeModMenu tests publish one tuple per mod (id,
 * name, author, version, folder, enabled) into temp resource and user folders. They then call
 * LoadFrom again to read back what the player or the game changed.
 */
using AshHarmony;
using Xunit;

namespace RenriMex.ModLoader.Tests;

/// <summary>The broker's reports and the game's native Mods dialog.</summary>
public class ReportTests
{
    [Fact]
    public void ResolutionReport_ListsEachCapabilitysChainAndTheLoaderFloor()
    {
        WorldStateBroker broker = BrokerTests.Fresh();
        // Two providers of one exclusive capability: mid at priority 15 wins, and low at 10 stays
        // dormant.
        BrokerTests.Provide("low", Capabilities.ColonyNetWorth, 10, () => new ColonyNetWorth(100, 1));
        BrokerTests.Provide("mid", Capabilities.ColonyNetWorth, 15, () => new ColonyNetWorth(300, 3));

        string report = ResolutionSnapshot.Capture(broker).Render();

        Assert.Contains("6 capability(ies)", report);
        Assert.Contains("renrimex.ColonyNetWorth@1   [EXCLUSIVE, unit=credits]", report);
        Assert.Matches(@"▣ mid\s+pri\s+15\s+ACTIVE  ◀ winning", report);
        Assert.Matches(@"▤ low\s+pri\s+10\s+DORMANT  \(lower priority\)", report);
        // RegionThreat has no provider, so the report shows the loader default at priority 0
        // answering on its own.
        Assert.Matches(@"renrimex.RegionThreat@1   \[AGGREGATE[^\n]*\n[^\n]*\n  ▤ \(loader default\)\s+pri\s+0\s+ANSWERING \(default-only\)", report);
    }

    [Fact]
    public void ManifestCapabilities_GiveBetterWithLinks_AndReconcileBothWays()
    {
        WorldStateBroker broker = BrokerTests.Fresh();
        // farm declares that it provides ColonyNetWorth and publishes HarvestDone but registers no
        // provider; market consumes and subscribes to both.
        ModCapabilityRegistry.Register(ModCapabilityRegistry.Parse("farm",
            "{\"capabilities\": {\"provides\": [\"renrimex.ColonyNetWorth@1\"], \"publishes\": [\"HarvestDone\"]}}"));
        ModCapabilityRegistry.Register(ModCapabilityRegistry.Parse("market",
            "{\"capabilities\": {\"consumes\": [\"renrimex.ColonyNetWorth\"], \"subscribes\": [\"HarvestDone\"]}}"));
        BrokerTests.Provide("market", Capabilities.RegionThreat, 1, () => new RegionThreat(0.1f));

        // The link lists the shared capability id in lowercase and the event name as written.
        Assert.Equal("market works better with farm (renrimex.colonynetworth, HarvestDone)",
                     Assert.Single(ModCapabilityRegistry.ComputeBetterWith()).ToString());
        // Two warnings, in this order: farm declared a provider it never registered, and market
        // registered RegionThreat without declaring it.
        List<string> warnings = ModCapabilityRegistry.Reconcile(broker);
        Assert.Equal(2, warnings.Count);
        Assert.StartsWith("DECLARED-NOT-REGISTERED: 'farm'", warnings[0]);
        Assert.StartsWith("REGISTERED-NOT-DECLARED: 'market' registered a provider for renrimex.RegionThreat@1", warnings[1]);
    }

    [Fact]
    public void ContractsJson_IsTheSameWhateverTheRegistrationOrder()
    {
        // Registers the definitions in the order given, using the typed overload each one needs,
        // and then exports the contracts.
        static string Export(params CapabilityDefinitionBase[] defs)
        {
            var broker = new WorldStateBroker();
            foreach (var def in defs)
                if (def is CapabilityDefinition<string> s) broker.RegisterCapability(s);
                else broker.RegisterCapability((CapabilityDefinition<RegionThreat>)def);
            return BrokerCatalog.ExportContractsJson(broker);
        }
        CapabilityDefinitionBase A() => new CapabilityDefinition<string>(new CapabilityId("renrimex", "Alpha", 1), ResolutionMode.Exclusive, _ => "a", unit: "u");
        CapabilityDefinitionBase B() => new CapabilityDefinition<RegionThreat>(new CapabilityId("renrimex", "Beta", 2), ResolutionMode.Aggregate,
            _ => new RegionThreat(0), compose: parts => parts[0].Payload);
        // Gamma sits in the acme namespace, which the export is expected to leave out.
        CapabilityDefinitionBase Other() => new CapabilityDefinition<string>(new CapabilityId("acme", "Gamma", 1), ResolutionMode.Exclusive, _ => "g");

        string json = Export(A(), B(), Other());

        // Reversing the order must give the same JSON, so the export cannot follow registration
        // order; Beta has no unit, so it is written as null.
        Assert.Equal(json, Export(Other(), B(), A()));
        Assert.Contains("{ \"name\": \"Alpha\", \"version\": 1, \"mode\": \"exclusive\", \"unit\": \"u\", \"payload\": \"String\" },\n" +
                        "    { \"name\": \"Beta\", \"version\": 2, \"mode\": \"aggregate\", \"unit\": null, \"payload\": \"RegionThreat\" }\n", json);
        Assert.DoesNotContain("Gamma", json);
    }

    [Fact]
    public void SaveDiagnostics_NoticeAProviderThatChangedSinceTheSave()
    {
        BrokerTests.Fresh();
        BrokerTests.Provide("old.mint", Capabilities.ColonyNetWorth, 10, () => new ColonyNetWorth(1, 1));
        // The blob records old.mint as the provider; new.mint at the higher priority 20 then takes
        // over before Load compares.
        string blob = BrokerSaveDiagnostics.Save();
        BrokerTests.Provide("new.mint", Capabilities.ColonyNetWorth, 20, () => new ColonyNetWorth(2, 1));

        BrokerSaveDiagnostics.Load(new ModSaveLoad { Data = blob, Version = 1, Existed = true });

        Assert.Equal("renrimex.ColonyNetWorth@1: was provided by 'old.mint'; it is now provided by 'new.mint'. Derived values may differ.",
                     Assert.Single(BrokerSaveDiagnostics.Notices));
    }

    [Fact]
    public void NativeModsDialog_PublishesStubsAndLists_HonoursTheTicks_AndRestoresAResetList()
    {
        string res = TestEnv.TempDir(), user = TestEnv.TempDir(), root = TestEnv.TempDir();
        // Points the seed file into this test's own temp folder.
        NativeModMenu.SeedPathOverride = Path.Combine(TestEnv.TempDir(), "ashloader.nativeseed.txt");
        // Both mods start enabled; Item5 is the mod folder and Item6 the enabled flag that the
        // with expression below changes.
        var mods = new[] { "alpha", "beta" }.Select(id => (id, id.ToUpperInvariant(), (string?)"me", (string?)"1.0", Path.Combine(root, id), true)).ToList();
        NativeModMenu.LoadFrom(res, user, root);
        NativeModMenu.Publish(mods);

        Assert.Contains("<Name>ALPHA</Name><Author>me</Author><ModVersion>1.0</ModVersion>", File.ReadAllText(Path.Combine(res, "alpha", "About.xml")));
        Assert.Equal("<ModOrder><li>alpha</li><li>beta</li></ModOrder>", File.ReadAllText(Path.Combine(user, "ModOrder.xml")));
        Assert.Equal("<ActiveMods><li>alpha</li><li>beta</li></ActiveMods>", File.ReadAllText(Path.Combine(user, "ActiveMods.xml")));

        File.WriteAllText(Path.Combine(user, "ActiveMods.xml"), "<ActiveMods><li>alpha</li></ActiveMods>");   // the player unticks beta
        NativeModMenu.LoadFrom(res, user, root);
        // The player's untick is read back from ActiveMods.xml, so beta resolves disabled even
        // though the default passed in is true.
        Assert.False(NativeModMenu.ResolveEnabled("beta", mods[1].Item5, true));
        NativeModMenu.Publish(mods.Select(m => m.Item1 == "beta" ? m with { Item6 = false } : m));

        File.Delete(Path.Combine(user, "ActiveMods.xml"));                                                 // the game reset its lists
        // With ActiveMods.xml gone, LoadFrom is expected to restore the last published choices, so
        // beta stays off and alpha stays on.
        NativeModMenu.LoadFrom(res, user, root);
        Assert.True(NativeModMenu.ResolveEnabled("alpha", mods[0].Item5, true));
        Assert.False(NativeModMenu.ResolveEnabled("beta", mods[1].Item5, true));
    }

    [Fact]
    public void NativeModsDialog_RetiresAStaleEmptyStub_ButRefusesABulkRetirement()
    {
        string res = TestEnv.TempDir(), user = TestEnv.TempDir(), root = TestEnv.TempDir();
        NativeModMenu.SeedPathOverride = Path.Combine(TestEnv.TempDir(), "ashloader.nativeseed.txt");
        var all = new[] { "a", "b", "c", "d" }.Select(id => (id, id, (string?)null, (string?)null, Path.Combine(root, id), true)).ToList();
        NativeModMenu.LoadFrom(res, user, root);
        // The first publish creates stubs for all four mods.
        NativeModMenu.Publish(all);

        NativeModMenu.LoadFrom(res, user, root);
        NativeModMenu.Publish(all.Take(3));                  // d uninstalled
        // A single missing mod's stub is removed.
        Assert.False(Directory.Exists(Path.Combine(res, "d")));

        NativeModMenu.LoadFrom(res, user, root);
        NativeModMenu.Publish(all.Take(1));                  // b and c "gone" at once: more likely a bad root
        Assert.True(Directory.Exists(Path.Combine(res, "b")));
        Assert.True(Directory.Exists(Path.Combine(res, "c")));
        Assert.Contains("<li>b</li>", File.ReadAllText(Path.Combine(user, "ModOrder.xml")));
    }
}
