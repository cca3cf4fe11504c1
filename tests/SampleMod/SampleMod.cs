/*
 * Sample mod entry points that print to standard output what the loader gives them. The context
 * entry counts game ticks, prints that count on a schedule, echoes five named events, and
 * registers save data; the plain entry only prints on init.
 */
using RenriMex.ModLoader;

namespace SampleMod;

/// <summary>A mod that reports, on standard output, what the loader hands it.</summary>
public sealed class SampleEntry : IRenriMexModContext
{
    private int _ticks;

    public void Init(ModContext context)
    {
        Console.WriteLine("[sample] init " + context.ModId);
        context.OnGameTick(_ => _ticks++);
        // The scheduled print reads the count kept by the tick handler above.
        context.ScheduleEvery(2, () => Console.WriteLine("[sample] tick " + _ticks));
        foreach (string name in new[] { "DestinationDiscovered", "ExpeditionStarted", "PawnDied", "PawnDowned", "DamageDealt" })
            context.Subscribe(name, e => Console.WriteLine("[sample] event " + e.Name + " " + Describe(e.Data)));
        context.RegisterSaveData(1, () => "ticks=" + _ticks,
            load => Console.WriteLine($"[sample] save-data existed={load.Existed} data={load.Data}"));
    }

    /// <summary>
    /// Reduces each payload to a short text: a label, a type name (empty when null), or an
    /// invariant-culture amount so output does not depend on the locale.
    /// </summary>
    private static string Describe(object data) => data switch
    {
        DestinationDiscoveredEvent d => d.Label,
        ExpeditionStartedEvent x => x.Dec?.GetType().Name ?? "",
        PawnDownedEvent p => p.Pawn?.GetType().Name ?? "",
        PawnDiedEvent p => p.Pawn?.GetType().Name ?? "",
        DamageDealtEvent d => d.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => data?.GetType().Name ?? "",
    };
}

/// <summary>A plain entry point with no context.</summary>
public sealed class PlainEntry : IRenriMexMod
{
    public void Init() => Console.WriteLine("[sample] plain init");
}
