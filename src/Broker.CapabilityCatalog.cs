using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AshHarmony;

namespace RenriMex.ModLoader;

/// <summary>
/// The world's known locations; two instances are equal when they list the
/// same ids in the same order.
/// </summary>
public sealed class WorldLocations : IEquatable<WorldLocations>
{
    public IReadOnlyList<WorldLocation> Locations;
    public WorldLocations() { Locations = Array.Empty<WorldLocation>(); }
    public WorldLocations(IReadOnlyList<WorldLocation> locations) { Locations = locations ?? Array.Empty<WorldLocation>(); }
    public bool Equals(WorldLocations o)
    {
        if (o == null || Locations.Count != o.Locations.Count) return false;
        for (int i = 0; i < Locations.Count; i++)
            if (!string.Equals(Locations[i]?.Id, o.Locations[i]?.Id, StringComparison.Ordinal)) return false;
        return true;
    }
    public override bool Equals(object o) => Equals(o as WorldLocations);
    /// <summary>
    /// Hashing by count keeps equal instances on equal hashes, at the cost of colliding every list
    /// of the same length.
    /// </summary>
    public override int GetHashCode() => Locations.Count;
}

/// <summary>One prisoner on the roster.</summary>
public sealed class PrisonerInfo
{
    public string PawnName;
    public string Faction;
    public int Resistance;
    public PrisonerInfo() { }
    public PrisonerInfo(string pawnName, string faction, int resistance) { PawnName = pawnName; Faction = faction; Resistance = resistance; }
}

/// <summary>
/// Every prisoner the game currently holds.
/// </summary>
public sealed class PrisonerRoster : IEquatable<PrisonerRoster>
{
    public IReadOnlyList<PrisonerInfo> Prisoners;
    public int Count => Prisoners.Count;
    public PrisonerRoster() { Prisoners = Array.Empty<PrisonerInfo>(); }
    public PrisonerRoster(IReadOnlyList<PrisonerInfo> prisoners) { Prisoners = prisoners ?? Array.Empty<PrisonerInfo>(); }
    public bool Equals(PrisonerRoster o)
    {
        if (o == null || Prisoners.Count != o.Prisoners.Count) return false;
        for (int i = 0; i < Prisoners.Count; i++)
        {
            if (!string.Equals(Prisoners[i]?.PawnName, o.Prisoners[i]?.PawnName, StringComparison.Ordinal)) return false;
            // Faction is not compared, so a roster that differs only in factions counts as equal.
            if (Prisoners[i]?.Resistance != o.Prisoners[i]?.Resistance) return false;
        }
        return true;
    }
    public override bool Equals(object o) => Equals(o as PrisonerRoster);
    public override int GetHashCode() => Prisoners.Count;
}

/// <summary>
/// The loader-owned locus/planetary substrate.
/// </summary>
public sealed class LocusState : IEquatable<LocusState>
{
    public int ContractVersion;
    public float AscensionClock;
    public float MachinePresence;
    public float TradeWebHealth;
    public float Fracture;
    /// <summary>
    /// ContractVersion defaults to 1 and all floats to 0, which passes the 0..1 validator below.
    /// </summary>
    public LocusState() { ContractVersion = 1; }
    public LocusState(int contractVersion, float ascensionClock, float machinePresence,
                      float tradeWebHealth, float fracture)
    {
        ContractVersion = contractVersion; AscensionClock = ascensionClock; MachinePresence = machinePresence;
        TradeWebHealth = tradeWebHealth; Fracture = fracture;
    }
    /// <summary>
    /// Floats compare exactly. A NaN field makes an instance unequal even to itself, and the
    /// validator rejects NaN as well, because every comparison with it is false.
    /// </summary>
    public bool Equals(LocusState o)
        => o != null && ContractVersion == o.ContractVersion
           && AscensionClock == o.AscensionClock && MachinePresence == o.MachinePresence
           && TradeWebHealth == o.TradeWebHealth && Fracture == o.Fracture;
    public override bool Equals(object o) => Equals(o as LocusState);
    public override int GetHashCode()
        => (((((17 * 31) + ContractVersion) * 31 + AscensionClock.GetHashCode()) * 31
             + MachinePresence.GetHashCode()) * 31 + TradeWebHealth.GetHashCode()) * 31 + Fracture.GetHashCode();
}

/// <summary>
/// Registers the loader's first-class capability catalog with the broker:
/// each entry pairs one capability id with one default algorithm and one
/// contract validator.
/// </summary>
public static class BrokerCatalog
{
    /// <summary>Set (any non-empty value) to have the loader log
    /// <see cref="ResolutionSnapshot.Render"/> a few times across the run.</summary>
    public const string DumpEnvVar = "ASHLOADER_BROKER_DUMP";

    /// <summary>File name that <see cref="ExportContractsJson"/>'s output is
    /// written to.  Generated, never hand-edited.</summary>
    public const string ContractsFileName = "broker-contracts.json";

    private static bool _catalogInstalled;
    private static bool _wired;

    /// <summary>
    /// A single cached delegate, so any repeat subscription hits the channel's delegate dedupe
    /// instead of adding a second tick handler.
    /// </summary>
    private static readonly Action<GameTickData> TickHandler = _ => WorldStateBroker.Instance.AdvanceTick();

    /// <summary>Registers the full catalog once; a repeat call is a no-op
    /// while capabilities remain registered.</summary>
    public static void Install()
    {
        var broker = WorldStateBroker.Instance;
        // The guard relies on the broker still holding registrations. If they were cleared, the
        // catalog registers again, while _wired keeps the tick hook, console command and dump from
        // being added twice.
        if (_catalogInstalled && broker.RegisteredCapabilities().Count > 0) return;
        _catalogInstalled = true;
        broker.EnableAutoRefresh(300);
        BrokerSaveDiagnostics.Install();

        broker.RegisterCapability(new CapabilityDefinition<ColonyNetWorth>(
            id: Capabilities.ColonyNetWorth,
            mode: ResolutionMode.Exclusive,
            defaultProvider: _ => new ColonyNetWorth(0L, 0),
            validate: w => w is not null && w.Total >= 0,
            unit: "credits", scalarSelector: w => w is null ? 0.0 : w.Total));

        broker.RegisterCapability(new CapabilityDefinition<FactionStanding>(
            id: Capabilities.FactionStanding,
            mode: ResolutionMode.Exclusive,
            defaultProvider: _ => new FactionStanding(),
            validate: s => s is not null));

        // Positional arguments. In Aggregate mode the payloads' Levels are summed, and a null
        // payload counts as 0; for example, contributions 0.2 and 0.5 give 0.7.
        broker.RegisterCapability(new CapabilityDefinition<RegionThreat>(
            Capabilities.RegionThreat,
            ResolutionMode.Aggregate,
            _ => new RegionThreat(0f),
            t => t is not null,
            // Contributions are summed arithmetically.
            parts => new RegionThreat(parts.Sum(p => p.Payload?.Level ?? 0f)),
            null,
            "threat (normalized, additive)", t => t is null ? 0.0 : t.Level,
            0.0, null));

        broker.RegisterCapability(new CapabilityDefinition<WorldLocations>(
            id: Capabilities.WorldLocations,
            mode: ResolutionMode.Exclusive,
            defaultProvider: _ => new WorldLocations(),            // no-world-loaded fallback
            validate: l => l is not null));

        broker.RegisterCapability(new CapabilityDefinition<PrisonerRoster>(
            id: Capabilities.PrisonerRoster,
            mode: ResolutionMode.Exclusive,
            defaultProvider: _ => new PrisonerRoster(),
            validate: r => r is not null));

        broker.RegisterCapability(new CapabilityDefinition<LocusState>(
            Capabilities.LocusState,
            ResolutionMode.Exclusive,
            _ => new LocusState(),
            l => l is not null && l.AscensionClock >= 0f && l.AscensionClock <= 1f
                && l.MachinePresence >= 0f && l.MachinePresence <= 1f
                && l.TradeWebHealth >= 0f && l.TradeWebHealth <= 1f
                && l.Fracture >= 0f && l.Fracture <= 1f,
            null, null,
            "machine presence (0..1, active map)",
            l => l is null ? 0.0 : l.MachinePresence,
            0.0, 1.0));

        if (!_wired)
        {
            // Set before subscribing, so even a failure part-way through wiring is never retried
            // by a later Install.
            _wired = true;
            Bus.GameTick.Subscribe("renrimex.broker", TickHandler);
            DevConsole.Register("renrimex.broker", "Broker",
                "Dump resolution report", () => AshLog.Info("\n" + ResolutionSnapshot.Capture(WorldStateBroker.Instance).Render()));
            InstallPlaytestDump();
        }
        AshLog.Info($"[broker] official capability catalog installed " +
                    $"({broker.RegisteredCapabilities().Count} capabilities, defaults ready).");
    }

    /// <summary>Opt-in playtest aid: does nothing unless the
    /// <see cref="DumpEnvVar"/> process environment variable is set.
    /// Otherwise logs <see cref="ResolutionSnapshot.Render"/> a handful of
    /// times, without leaving a per-tick hook armed in ordinary runs.</summary>
    private static void InstallPlaytestDump()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DumpEnvVar))) return;
        // The callback stays scheduled after the limit and simply returns, so at most three
        // reports are logged. Each report comes no sooner than 600 ticks after the previous one.
        const int intervalTicks = 600, maxDumps = 3;
        // Captured by the closure, so the count persists across scheduled invocations.
        int dumps = 0;
        ModScheduler.ScheduleEvery("renrimex.broker", intervalTicks, () =>
        {
            if (dumps >= maxDumps) return;
            dumps++;
            AshLog.Info($"\n===== BROKER PLAYTEST DUMP {dumps}/{maxDumps} =====\n" +
                        ResolutionSnapshot.Capture(WorldStateBroker.Instance).Render());
        });
        AshLog.Info($"[broker] {DumpEnvVar} set — will log the resolution report {maxDumps}× " +
                    $"(every {intervalTicks} ticks, once a map is running).");
    }

    /// <summary>Serializes the loader-namespace contract surface the broker
    /// holds as a flat JSON document.  No file IO here.  Deterministic:
    /// capabilities are sorted ordinally by name, and no per-provider data is
    /// included, so identical registrations serialize byte-identically whatever
    /// the mod load order.</summary>
    public static string ExportContractsJson(WorldStateBroker b)
    {
        // Only the "renrimex" namespace (matched case-insensitively) is exported. Ordinal sorting
        // makes the output independent of registration order.
        var caps = b.RegisteredCapabilities()
            .Where(id => string.Equals(id.Namespace, "renrimex", StringComparison.OrdinalIgnoreCase))
            .OrderBy(id => id.Name, StringComparer.Ordinal)
            .ToList();
        var sb = new StringBuilder();
        sb.Append("{\n  \"format\": 1,\n");
        sb.Append("  \"generatedBy\": \"AshLoader BrokerCatalog.ExportContractsJson — DO NOT HAND-EDIT\",\n");
        sb.Append("  \"namespace\": \"").Append("renrimex").Append("\",\n");
        sb.Append("  \"capabilities\": [\n");
        for (int i = 0; i < caps.Count; i++)
        {
            var id = caps[i];
            // Return values are ignored. An id the broker cannot describe is written with the
            // default mode and a null unit or payload.
            b.TryGetCapabilityInfo(id, out var mode, out var unit);
            b.TryGetPayloadType(id, out var payload);
            sb.Append("    { \"name\": ").Append(Str(id.Name))
              .Append(", \"version\": ").Append(id.Version)
              .Append(", \"mode\": ").Append(Str(mode.ToString().ToLowerInvariant()))
              .Append(", \"unit\": ").Append(Str(unit))
              .Append(", \"payload\": ").Append(Str(payload?.Name))
              .Append(" }").Append(i < caps.Count - 1 ? "," : "").Append('\n');
        }
        sb.Append("  ]\n}\n");
        return sb.ToString();
    }

    /// <summary>
    /// A null string becomes the JSON literal null rather than a quoted string.
    /// </summary>
    private static string Str(string s) => s == null
        ? "null"
        : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
