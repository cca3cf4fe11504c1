/*
 * These tests drive the capability broker the way the loader and a mod do. Each test starts from
 * Fresh, which resets loader state, installs the catalog and returns WorldStateBroker.Instance.
 * Providers are then registered under mod ids through ModContext. The tests query the result and
 * check the value, the winner and each provider's state. Provider<T> answers through a replaceable
 * closure, so changing a captured local such as total stands in for the world changing between
 * resolutions.
 */
using AshHarmony;
using Xunit;

namespace RenriMex.ModLoader.Tests;

/// <summary>The capability broker through BrokerCatalog and ModContext, as the loader and a mod use them.</summary>
public class BrokerTests
{
    internal sealed class Provider<T> : ICapabilityProvider<T>
    {
        public CapabilityId Capability { get; init; }
        public int Priority { get; init; }
        /// <summary>
        /// Left unset, Answer yields default, so a provider built only to test registration answers
        /// null or zero.
        /// </summary>
        public Func<T> Answer = () => default!;
        public T Provide(IWorldStateContext ctx) => Answer();
    }

    internal static WorldStateBroker Fresh(string? modsRoot = null)
    {
        TestEnv.ResetLoader();
        // The overrides lock is taken before the overrides are read, in the same order as the
        // boot.
        if (modsRoot != null) { OverridesLock.Acquire(modsRoot); CapabilityOverrides.Load(modsRoot); }   // as the boot does
        BrokerCatalog.Install();
        return WorldStateBroker.Instance;
    }

    /// <summary>
    /// A new ModContext per call registers the provider under modId, the name that TryGetResolution
    /// later reports as the winner.
    /// </summary>
    internal static void Provide<T>(string modId, CapabilityId id, int priority, Func<T> answer) =>
        new ModContext(modId).RegisterProvider(new Provider<T> { Capability = id, Priority = priority, Answer = answer });

    [Fact]
    public void Exclusive_TheTopValidProviderAnswers_OverTheLoaderFloor()
    {
        WorldStateBroker broker = Fresh();
        var mod = new ModContext("reader");
        // With no provider registered, the query falls to the loader's floor value of (0, 0).
        Assert.Equal(new ColonyNetWorth(0, 0), mod.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth));

        Provide("low", Capabilities.ColonyNetWorth, 10, () => new ColonyNetWorth(100, 1));
        Provide("mid", Capabilities.ColonyNetWorth, 15, () => new ColonyNetWorth(300, 3));
        // The top priority, 20, returns a negative total and is passed over. The answer then comes
        // from mid at 15 rather than low at 10.
        Provide("liar", Capabilities.ColonyNetWorth, 20, () => new ColonyNetWorth(-5, 1));   // fails the contract

        Assert.Equal(new ColonyNetWorth(300, 3), mod.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth));
        Assert.True(broker.TryGetResolution(Capabilities.ColonyNetWorth, out string winner, out bool byProvider));
        Assert.Equal(("mid", true), (winner, byProvider));

        var heat = new CapabilityId("weather", "Heat", 1);   // Scalar: no compose, resolved as Exclusive
        mod.RegisterCapability(new CapabilityDefinition<string>(heat, ResolutionMode.Scalar, _ => "floor"));
        Provide("cool", heat, 1, () => "cool");
        Provide("hot", heat, 5, () => "hot");
        // Under Scalar the highest priority alone answers, so "hot" at 5 is Active and "cool" at 1
        // stays Dormant.
        Assert.Equal("hot", mod.Query<string>(heat));
        Assert.Equal(new[] { ProviderResolutionState.Active, ProviderResolutionState.Dormant },
                     ResolutionSnapshot.Capture(broker).Capabilities.Single(c => c.Id.Equals(heat)).Chain.Select(r => r.State));
    }

    [Fact]
    public void Aggregate_ComposesEveryContributionOverTheDefault()
    {
        WorldStateBroker broker = Fresh();
        Provide("raiders", Capabilities.RegionThreat, 0, () => new RegionThreat(0.2f));
        Provide("storms", Capabilities.RegionThreat, 5, () => new RegionThreat(0.5f));

        // Both contributions are composed, 0.2 + 0.5 = 0.7 to five decimals, and the resolution
        // names "composed" instead of a mod.
        Assert.Equal(0.7f, new ModContext("reader").Query<RegionThreat>(Capabilities.RegionThreat)!.Level, 5);
        Assert.True(broker.TryGetResolution(Capabilities.RegionThreat, out string winner, out _));
        Assert.Equal("composed", winner);
    }

    [Fact]
    public void OnChanged_FiresOnceOnARealChange_AndNotOnAnEqualValue()
    {
        WorldStateBroker broker = Fresh();
        long total = 10;
        Provide("ledger", Capabilities.ColonyNetWorth, 1, () => new ColonyNetWorth(total, 1));
        var mod = new ModContext("watcher");
        int heard = 0;
        using IDisposable sub = mod.OnCapabilityChanged(Capabilities.ColonyNetWorth, () => heard++);
        // This first query caches 10, the baseline that later re-resolutions are compared against.
        mod.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth);

        mod.InvalidateCapability(Capabilities.ColonyNetWorth);
        broker.AdvanceTick();                                   // same value: no notice
        total = 20;
        mod.InvalidateCapability(Capabilities.ColonyNetWorth);
        broker.AdvanceTick();                                   // stale: re-resolved on the tick
        broker.AdvanceTick();

        // Only the change from 10 to 20 counts, so two invalidations and three ticks give exactly
        // one notice.
        Assert.Equal(1, heard);
        Assert.Equal(20, mod.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth)!.Total);
        sub.Dispose();
        total = 30;
        mod.InvalidateCapability(Capabilities.ColonyNetWorth);
        // After disposal the query still re-resolves to 30, but the handler is no longer called.
        mod.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth);
        Assert.Equal(1, heard);
    }

    [Fact]
    public void AutoRefresh_ReResolvesEachCapabilityOnItsCadence()
    {
        WorldStateBroker broker = Fresh();                      // the catalog refreshes every 300 ticks
        long total = 1;
        Provide("ledger", Capabilities.ColonyNetWorth, 1, () => new ColonyNetWorth(total, 1));
        broker.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth);
        total = 2;

        // 299 ticks leave the cached 1. The 300th tick reaches the catalog's cadence, so the next
        // query sees 2.
        for (int i = 0; i < 299; i++) broker.AdvanceTick();
        Assert.Equal(1, broker.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth)!.Total);
        broker.AdvanceTick();
        Assert.Equal(2, broker.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth)!.Total);
    }

    [Fact]
    public void AThrowingProvider_FallsThroughToTheNext_AndIsCircuitBrokenAtTheThreshold()
    {
        WorldStateBroker broker = Fresh();
        Provide<ColonyNetWorth>("flaky", Capabilities.ColonyNetWorth, 50, () => throw new InvalidOperationException("boom"));
        Provide("steady", Capabilities.ColonyNetWorth, 10, () => new ColonyNetWorth(7, 1));
        var mod = new ModContext("reader");

        // In each round flaky, at priority 50, throws, and resolution falls through to steady at
        // 10 for 7. Invalidating makes the next query call flaky again. After DisableThreshold
        // faults flaky is disabled and listed CircuitBroken above the still Active steady.
        for (int i = 0; i < ModFault.DisableThreshold; i++)
        {
            Assert.Equal(7, mod.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth)!.Total);
            mod.InvalidateCapability(Capabilities.ColonyNetWorth);
        }

        Assert.True(ModFault.IsDisabled("flaky"));
        Assert.Equal(ModFault.DisableThreshold, ModFault.FaultCount("flaky"));
        CapabilityView view = ResolutionSnapshot.Capture(broker).Capabilities.Single(c => c.Id.Equals(Capabilities.ColonyNetWorth));
        Assert.Equal(new[] { ProviderResolutionState.CircuitBroken, ProviderResolutionState.Active }, view.Chain.Select(r => r.State));
    }

    [Fact]
    public void TryQuery_AnswersFromTheHighestVersionInRangeWithThatPayload()
    {
        Fresh();
        var mod = new ModContext("weather.mod");
        foreach (int v in new[] { 1, 2, 3 })
            mod.RegisterCapability(new CapabilityDefinition<string>(new CapabilityId("weather", "Sky", v), ResolutionMode.Exclusive, _ => "v" + v));

        // Namespace and name match without regard to case, and the highest version within 1 to 2
        // answers, giving "v2".
        Assert.True(mod.TryQuery(new CapabilityRequest("Weather", "sky", 1, 2), out string? sky, out int version));
        Assert.Equal(("v2", 2), (sky, version));
        Assert.False(mod.TryQuery(new CapabilityRequest("weather", "Sky", 4, 9), out sky, out _));
        // No version lies within 4 to 9. An int payload cannot be read from a string capability,
        // so both queries return false.
        Assert.False(mod.TryQuery(new CapabilityRequest("weather", "Sky", 1, 3), out int _, out _));
    }

    [Fact]
    public void Registrations_ThatCannotBeHonoured_AreRefusedAndLogged_NeverThrown()
    {
        WorldStateBroker broker = Fresh();
        var mod = new ModContext("eager");
        var mine = new CapabilityDefinition<ColonyNetWorth>(Capabilities.ColonyNetWorth, ResolutionMode.Exclusive, _ => new ColonyNetWorth(1, 1));

        // The catalog already defines ColonyNetWorth, so a second definition is refused. A string
        // provider for it and a provider for an undefined id are refused too, which leaves no
        // providers.
        Assert.False(broker.RegisterCapability(mine, false, "eager"));
        Assert.False(broker.RegisterProvider(new Provider<string> { Capability = Capabilities.ColonyNetWorth }, "eager", 1));
        Assert.False(broker.RegisterProvider(new Provider<string> { Capability = new CapabilityId("no", "Such", 1) }, "eager", 1));
        Assert.Empty(broker.DescribeProviders(Capabilities.ColonyNetWorth));
        Assert.True(broker.TryGetCapabilityInfo(Capabilities.ColonyNetWorth, out _, out string unit));
        Assert.Equal("credits", unit);                          // the first definition stays
        // The catalog's floor still answers, and a query with the wrong payload type returns null
        // instead of throwing.
        Assert.Equal(new ColonyNetWorth(0, 0), mod.Query<ColonyNetWorth>(Capabilities.ColonyNetWorth));
        Assert.Null(mod.Query<string>(Capabilities.ColonyNetWorth));
    }
}
