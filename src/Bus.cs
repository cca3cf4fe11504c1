/*
 * Routes loader events to mod handlers along two paths. The first is the string-keyed Bus, where
 * each handler subscribed under an event name receives a BusEvent wrapping whatever object was
 * emitted. The second is a typed BusChannel such as GameTick, built for per-tick traffic. Both
 * paths drop a handler that is already registered, copy the subscriber list before dispatching,
 * and call each handler through ModFault.SafeInvoke with the subscriber's mod id and a
 * "bus:"-prefixed context. The sealed classes at the end are plain payload carriers for named
 * events, read by subscribers through BusEvent.As.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AshHarmony;

namespace RenriMex.ModLoader;

/// <summary>Payload handed to every <see cref="Bus"/> subscriber. `As&lt;T&gt;()` does the downcast for event kinds with a known producer;
/// raw mod-defined events read <see cref="Data"/> against the producer's documented contract.</summary>
public sealed class BusEvent
{
    public string Name { get; }
    public object Data { get; }
    public BusEvent(string name, object data) { Name = name; Data = data; }
    /// <summary>
    /// Because this uses `as`, it returns null rather than throwing when Data is null or has a
    /// different type, so callers must null-check the result.
    /// </summary>
    public T As<T>() where T : class => Data as T;
}

/// <summary>RenriMex loader Bus.</summary>
public static class Bus
{
    private sealed class Subscription { public string ModId; public Action<BusEvent> Handler; }
    private static readonly object Gate = new();
    /// <summary>
    /// Event names are keyed case-insensitively, so "GameTick" and "gametick" share one subscriber
    /// list.
    /// </summary>
    private static readonly Dictionary<string, List<Subscription>> Subs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Typed per-tick channel — see <see cref="GameTickData"/>.</summary>
    public static readonly BusChannel<GameTickData> GameTick = new("GameTick");

    public static void Subscribe(string eventName, string modId, Action<BusEvent> handler)
    {
        if (string.IsNullOrWhiteSpace(eventName) || handler == null)
        { AshLog.Warn($"Bus.Subscribe ignored: bad args (event='{eventName}', modId='{modId}', handler={handler != null})"); return; }
        lock (Gate)
        {
            // A list is created on the first subscription to a name. Unsubscribe only empties it;
            // the list is removed only by Reset.
            if (!Subs.TryGetValue(eventName, out var list)) Subs[eventName] = list = new List<Subscription>();
            // Delegates are compared by value, so the same method on the same target is kept once.
            // If a second mod id re-registers that handler, the first mod id stays recorded.
            if (list.Any(s => s.Handler == handler)) return;               // dedupe identical handler
            list.Add(new Subscription { ModId = modId ?? "(unknown)", Handler = handler });
        }
        AshLog.Mod(modId, $"subscribed to '{eventName}'.");
    }

    public static void Unsubscribe(string eventName, Action<BusEvent> handler)
    {
        if (string.IsNullOrWhiteSpace(eventName) || handler == null) return;
        lock (Gate)
            if (Subs.TryGetValue(eventName, out var list)) list.RemoveAll(s => s.Handler == handler);
    }

    public static void Emit(string eventName, object data = null)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return;
        Subscription[] snapshot;
        lock (Gate)
        {
            // Returning here means nothing is allocated when a name has no subscribers.
            if (!Subs.TryGetValue(eventName, out var list) || list.Count == 0) return;
            // Handlers run on a copy taken under the lock, outside it. A handler that subscribes
            // or unsubscribes therefore cannot deadlock, and its change only applies from the next
            // Emit.
            snapshot = list.ToArray();
        }
        var evt = new BusEvent(eventName, data);
        string ctx = "bus:" + eventName;
        foreach (var s in snapshot) ModFault.SafeInvoke(s.ModId, s.Handler, evt, ctx);
    }

    public static int SubscriberCount(string eventName)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return 0;
        lock (Gate) return Subs.TryGetValue(eventName, out var list) ? list.Count : 0;
    }

    public static void Reset() { lock (Gate) Subs.Clear(); }   // test/dev helper
}

/// <summary>Typed hot-path channel: subscribers live in a copy-on-write array,
/// so <see cref="Publish"/> takes no lock and allocates nothing.</summary>
public sealed class BusChannel<T>
{
    private struct Sub { public string ModId; public Action<T> Handler; }
    private readonly string _context;
    private readonly object _gate = new();
    /// <summary>
    /// The array is replaced and never mutated once published. Volatile lets Publish on any thread
    /// read the newest reference without taking the lock.
    /// </summary>
    private volatile Sub[] _subs = Array.Empty<Sub>();

    public BusChannel(string name) { _context = "bus:" + name; }

    public int SubscriberCount => _subs.Length;

    public void Subscribe(string modId, Action<T> handler)
    {
        if (handler == null) return;
        lock (_gate)
        {
            var current = _subs;
            for (int i = 0; i < current.Length; i++)
                if (current[i].Handler == handler) return;                 // dedupe identical handler
            // This is copy-on-write: the array is rebuilt one slot longer. A Publish already
            // iterating the old array finishes on it unchanged. For example, with 2 subscribers a
            // new 3-slot array is built and the handler goes into index 2.
            var next = new Sub[_subs.Length + 1];
            Array.Copy(_subs, next, _subs.Length);
            next[_subs.Length] = new Sub { ModId = modId ?? "(unknown)", Handler = handler };
            _subs = next;
        }
        AshLog.Mod(modId, "subscribed to hot channel " + _context + ".");
    }

    public void Unsubscribe(Action<T> handler)
    {
        if (handler == null) return;
        lock (_gate)
        {
            // Only the first match is removed, which is enough because Subscribe never stores the
            // same delegate twice.
            int index = Array.FindIndex(_subs, s => s.Handler == handler);
            if (index < 0) return;
            // The array is rebuilt one slot shorter, skipping index. For example, removing index 1
            // from 3 entries copies entries 0 and 2 into a 2-slot array.
            var next = new Sub[_subs.Length - 1];
            for (int i = 0, j = 0; i < _subs.Length; i++)
                if (i != index) next[j++] = _subs[i];
            _subs = next;
        }
    }

    public void Publish(T data)
    {
        // The field is read once, so handlers added or removed during this loop take effect only
        // from the next Publish.
        var snapshot = _subs;
        if (snapshot.Length == 0) return;
        for (int i = 0; i < snapshot.Length; i++)
        {
            var s = snapshot[i];
            ModFault.SafeInvoke(s.ModId, s.Handler, data, _context);
        }
    }

    /// <summary>
    /// Any Publish already holding the old array still finishes delivering to those subscribers.
    /// </summary>
    public void Reset() { lock (_gate) _subs = Array.Empty<Sub>(); }
}

/// <summary>Payload for the <see cref="Bus.GameTick"/> channel.  The opaque
/// <see cref="Source"/> is the game object that advanced the clock; it is
/// carried, never inspected.</summary>
public readonly struct GameTickData
{
    /// <summary>
    /// Being a readonly struct, the payload passes to Action&lt;T&gt; handlers without a heap
    /// allocation per tick.
    /// </summary>
    public readonly object Source;
    public GameTickData(object source) { Source = source; }
}

/// <summary>Payload for the documented <c>renrimex:raid_spawned</c> wire.</summary>
public sealed class RaidSpawnedEvent
{
    public int  Count; public int Wealth; public bool Forced;
    public RaidSpawnedEvent() { }
    public RaidSpawnedEvent(int count, int wealth, bool forced) { Count = count; Wealth = wealth; Forced = forced; }
}

/// <summary>Payload for the documented <c>renrimex:destination_discovered</c>
/// wire.  It wraps the live game DTO rather than copying it.</summary>
public sealed class DestinationDiscoveredEvent
{
    public object Dec; public string Label; public string Description;
    public DestinationDiscoveredEvent() { }
    public DestinationDiscoveredEvent(object dec, string label, string description)
    { Dec = dec; Label = label; Description = description; }
}

/// <summary>Payload for the documented <c>renrimex:expedition_started</c> wire.</summary>
public sealed class ExpeditionStartedEvent
{
    public object Dec;
    public ExpeditionStartedEvent() { }
    public ExpeditionStartedEvent(object dec) { Dec = dec; }
}

/// <summary>Payload for the documented <c>renrimex:raid_incoming</c> wire.</summary>
public sealed class RaidIncomingEvent
{
    public int    Size;
    public string Faction;
    public long   WealthBasis;
    public int    EtaDays;
    public RaidIncomingEvent() { }
    public RaidIncomingEvent(int size, string faction, long wealthBasis, int etaDays)
    { Size = size; Faction = faction; WealthBasis = wealthBasis; EtaDays = etaDays; }
}

/// <summary>Payload for <c>renrimex:captive_sale_offered</c>.</summary>
public sealed class CaptiveSaleOfferedEvent
{
    public string PawnName, BuyerFaction; public int AskingPrice;
    public CaptiveSaleOfferedEvent() { }
    public CaptiveSaleOfferedEvent(string pawnName, string buyerFaction, int askingPrice)
    { PawnName = pawnName; BuyerFaction = buyerFaction; AskingPrice = askingPrice; }
}

/// <summary>Payload for the documented <c>renrimex:pawn_died</c> wire.</summary>
public sealed class PawnDiedEvent
{
    public object Pawn;
    public string FactionId;
    public PawnDiedEvent() { }
    public PawnDiedEvent(object pawn, string factionId) { Pawn = pawn; FactionId = factionId; }
}

/// <summary>Payload for the documented <c>renrimex:pawn_downed</c> wire.</summary>
public sealed class PawnDownedEvent
{
    public object Pawn;
    public string FactionId;
    public PawnDownedEvent() { }
    public PawnDownedEvent(object pawn, string factionId) { Pawn = pawn; FactionId = factionId; }
}

/// <summary>Payload for the documented <c>renrimex:damage_dealt</c> wire.</summary>
public sealed class DamageDealtEvent
{
    public object Target;
    public double Amount;
    public DamageDealtEvent() { }
    public DamageDealtEvent(object target, double amount) { Target = target; Amount = amount; }
}
