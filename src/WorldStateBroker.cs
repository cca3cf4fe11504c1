/*
 * Keeps one State per registered capability id (its definition, last value, winner and stale
 * flag), along with the registration order, the change subscribers and a tick counter, all under
 * _gate. Registration creates the State; adding a provider hands it to the definition and marks
 * the capability stale. Query and AdvanceTick decide under the lock what must be resolved, then
 * Resolve calls the definition's ResolveBoxed with the lock released, stores the result under the
 * lock, and notifies a copy of the subscriber list only when an earlier value changed by the
 * definition's comparer.
 */
namespace RenriMex.ModLoader;

/// <summary>
/// The world-state capability broker: holds the capability definitions, their resolved values,
/// the change subscribers and the tick clock. The resolution policy itself lives in each
/// <see cref="CapabilityDefinition{T}"/>. One lock guards the broker's state and is never held
/// while a provider, default, compose or change handler runs.
/// </summary>
public sealed class WorldStateBroker
{
    /// <summary>The one shared broker.</summary>
    public static WorldStateBroker Instance { get; } = new WorldStateBroker();

    /// <summary>
    /// Its Value, Resolved, Stale, WinnerId and AnsweredByProvider fields are read and written only
    /// while _gate is held.
    /// </summary>
    private sealed class State
    {
        public CapabilityDefinitionBase Definition = null!;
        /// <summary>
        /// Wraps the definition's typed comparer so Resolve can compare boxed values; it is built
        /// once, at registration.
        /// </summary>
        public Func<object?, object?, bool> Same = null!;
        public object? Value;
        public bool Resolved;
        public bool Stale;
        public string WinnerId = ModFault.CoreId;
        public bool AnsweredByProvider;
    }

    private sealed class Subscriber
    {
        public string ModId = null!;
        public Action Handler = null!;
    }

    /// <summary>
    /// Carries the tick read under the lock before resolving, so a provider sees that value even if
    /// AdvanceTick advances the clock meanwhile.
    /// </summary>
    private sealed class TickContext : IWorldStateContext
    {
        public long Tick { get; init; }
    }

    /// <summary>
    /// Dispose removes this exact Subscriber; a second Dispose finds nothing to remove, and an
    /// emptied list stays in the dictionary.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private readonly WorldStateBroker _broker;
        private readonly CapabilityId _id;
        private readonly Subscriber _sub;
        public Subscription(WorldStateBroker broker, CapabilityId id, Subscriber sub) { _broker = broker; _id = id; _sub = sub; }
        public void Dispose()
        {
            lock (_broker._gate)
                if (_broker._subscribers.TryGetValue(_id, out var list)) list.Remove(_sub);
        }
    }

    private readonly object _gate = new();
    /// <summary>
    /// Registration order; AdvanceTick resolves in this order and TryQuery scans it.
    /// </summary>
    private readonly List<CapabilityId> _order = new();
    private readonly Dictionary<CapabilityId, State> _states = new();
    private readonly Dictionary<CapabilityId, List<Subscriber>> _subscribers = new();
    /// <summary>
    /// Ids already warned about by Query, so each bad id or payload type is logged once.
    /// </summary>
    private readonly HashSet<CapabilityId> _warned = new();
    private long _tick;
    /// <summary>
    /// Zero means no fallback cadence: only capabilities that declare their own refresh period
    /// re-resolve on schedule.
    /// </summary>
    private int _autoRefreshTicks;

    /// <summary>Registers a capability. An id already registered keeps its first definition.</summary>
    public bool RegisterCapability<T>(CapabilityDefinition<T> definition, bool loaderOwned = true, string ownerId = ModFault.CoreId)
    {
        if (definition is null) { AshLog.ModWarn(ownerId, "[broker] RegisterCapability ignored: null definition."); return false; }
        // Taken before the lock and captured by the Same lambda below.
        IEqualityComparer<T> comparer = definition.Comparer;
        lock (_gate)
        {
            // The duplicate check comes before the ownership fields are written, so a refused
            // definition keeps its own OwnerId and IsLoaderOwned.
            if (_states.ContainsKey(definition.Id))
            {
                AshLog.ModWarn(ownerId, $"[broker] capability {definition.Id} is already registered by " +
                                        $"'{_states[definition.Id].Definition.OwnerId}' — this registration is refused.");
                return false;
            }
            definition.IsLoaderOwned = loaderOwned;
            definition.OwnerId = ownerId;
            _states[definition.Id] = new State
            {
                Definition = definition,
                Same = (a, b) => comparer.Equals((T)a!, (T)b!),
            };
            _order.Add(definition.Id);
        }
        AshLog.Info($"[broker] registered capability {definition.Id} ({definition.Mode}, owner '{ownerId}').");
        return true;
    }

    /// <summary>Adds a mod's provider to the capability it names; refused, never thrown, when that fails.</summary>
    public bool RegisterProvider<T>(ICapabilityProvider<T> provider, string modId, int loadOrder)
    {
        try
        {
            if (provider is null) { AshLog.ModWarn(modId, "[broker] RegisterProvider ignored: null provider."); return false; }
            CapabilityId id = provider.Capability;
            State? st;
            // Only the lookup holds the lock; the type check and AddProviderBoxed run after it is
            // released.
            lock (_gate) _states.TryGetValue(id, out st);
            if (st is null) { AshLog.ModWarn(modId, $"[broker] provider refused: capability {id} is not registered."); return false; }
            // The types must match exactly; a provider for a base or derived type of the payload
            // is refused.
            if (st.Definition.PayloadType != typeof(T))
            {
                AshLog.ModWarn(modId, $"[broker] provider refused: {id} carries {st.Definition.PayloadType.Name}, " +
                                      $"the provider gives {typeof(T).Name}.");
                return false;
            }
            st.Definition.AddProviderBoxed(provider, modId, loadOrder);
            // Marks the capability stale so the next Query or tick resolves it again with the new
            // provider included.
            lock (_gate) st.Stale = true;
            AshLog.Mod(modId, $"[broker] provider registered for {id} (priority {provider.Priority}).");
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions thrown while adding the provider, such as from its Capability getter or
            // AddProviderBoxed, become a logged refusal.
            AshLog.ModWarn(modId, "[broker] provider refused: " + ex.Message);
            return false;
        }
    }

    /// <summary>Every registered capability id, in registration order.</summary>
    public IReadOnlyList<CapabilityId> RegisteredCapabilities()
    {
        // Returns a copy, so callers neither change _order nor see later registrations appear in
        // it.
        lock (_gate) return _order.ToList();
    }

    public IReadOnlyList<ProviderDescriptor> DescribeProviders(CapabilityId id)
    {
        State? st;
        lock (_gate) _states.TryGetValue(id, out st);
        return st?.Definition.DescribeProviders() ?? Array.Empty<ProviderDescriptor>();
    }

    public bool TryGetCapabilityInfo(CapabilityId id, out ResolutionMode mode, out string unit)
    {
        lock (_gate)
        {
            if (_states.TryGetValue(id, out var st)) { mode = st.Definition.Mode; unit = st.Definition.Unit; return true; }
        }
        mode = default; unit = null!;
        return false;
    }

    public bool TryGetPayloadType(CapabilityId id, out Type payload)
    {
        lock (_gate)
        {
            if (_states.TryGetValue(id, out var st)) { payload = st.Definition.PayloadType; return true; }
        }
        payload = null!;
        return false;
    }

    /// <summary>The last resolution of a capability; false until it was resolved this session.</summary>
    public bool TryGetResolution(CapabilityId id, out string winnerId, out bool answeredByProvider)
    {
        lock (_gate)
        {
            if (_states.TryGetValue(id, out var st) && st.Resolved)
            {
                winnerId = st.WinnerId; answeredByProvider = st.AnsweredByProvider;
                return true;
            }
        }
        winnerId = null!; answeredByProvider = false;
        return false;
    }

    /// <summary>Recomputes a capability and tells its subscribers when the value changed.</summary>
    internal void Resolve<T>(CapabilityDefinition<T> definition) => Resolve(definition.Id);

    /// <summary>
    /// Resolves in two phases: the state and tick are read under the lock, the definition resolves
    /// without it, and the result is stored under it again.
    /// </summary>
    private void Resolve(CapabilityId id)
    {
        State? st;
        long tick;
        lock (_gate)
        {
            if (!_states.TryGetValue(id, out st)) return;
            tick = _tick;
        }
        object value = st.Definition.ResolveBoxed(this, new TickContext { Tick = tick }, out string winnerId, out bool byProvider);
        bool changed;
        Subscriber[] subs;
        lock (_gate)
        {
            // The first resolution never counts as a change, so handlers stay silent then; for
            // example a first value of 5 notifies no one, 5 then 7 notifies, and 7 then 7 does
            // not.
            changed = st.Resolved && !st.Same(st.Value, value);
            st.Value = value;
            st.WinnerId = winnerId;
            st.AnsweredByProvider = byProvider;
            st.Resolved = true;
            st.Stale = false;
            // The array copy lets handlers subscribe or dispose during notification, and they are
            // called after the lock is released.
            subs = changed && _subscribers.TryGetValue(id, out var list) ? list.ToArray() : Array.Empty<Subscriber>();
        }
        foreach (var s in subs)
            ModFault.SafeInvoke(s.ModId, s.Handler, "broker:changed:" + id);
    }

    /// <summary>The hot-path read: the stored value, resolved first when never resolved or stale.</summary>
    public T? Query<T>(CapabilityId id)
    {
        State? st;
        bool resolve;
        lock (_gate)
        {
            _states.TryGetValue(id, out st);
            // An unregistered id or a T that is not exactly the payload type answers default(T)
            // without resolving.
            if (st is null || st.Definition.PayloadType != typeof(T))
            {
                if (_warned.Add(id))
                    AshLog.Warn(st is null
                        ? $"[broker] Query for unregistered capability {id} — answering default."
                        : $"[broker] Query<{typeof(T).Name}> for {id}, which carries {st.Definition.PayloadType.Name} — answering default.");
                return default;
            }
            // The decision is made under the lock, but the resolve happens after it is released,
            // so two callers can both resolve the same stale capability.
            resolve = !st.Resolved || st.Stale;
        }
        if (resolve) Resolve(id);
        lock (_gate) return (T?)st.Value;
    }

    /// <summary>Answers from the highest registered version of the request's family within its range.</summary>
    public bool TryQuery<T>(CapabilityRequest request, out T? value, out int resolvedVersion)
    {
        CapabilityId? best = null;
        lock (_gate)
        {
            // Picks the highest matching version: with versions 1 and 3 registered and a request
            // containing 1 and 2, version 1 answers.
            foreach (var id in _order)
                if (id.Family == request.Family && request.Contains(id.Version) &&
                    _states[id].Definition.PayloadType == typeof(T) &&
                    (best is null || id.Version > best.Value.Version))
                    best = id;
        }
        // No match gives false, default(T) and version 0.
        if (best is null) { value = default; resolvedVersion = 0; return false; }
        value = Query<T>(best.Value);
        resolvedVersion = best.Value.Version;
        return true;
    }

    /// <summary>Calls <paramref name="handler"/>, under the mod's id, whenever the capability's value changes.</summary>
    public IDisposable OnChanged(CapabilityId id, string modId, Action handler)
    {
        var sub = new Subscriber { ModId = modId, Handler = handler };
        lock (_gate)
        {
            // The id need not be registered yet; the handler fires at the first change after the
            // capability is registered and resolved.
            if (!_subscribers.TryGetValue(id, out var list)) _subscribers[id] = list = new List<Subscriber>();
            list.Add(sub);
        }
        return new Subscription(this, id, sub);
    }

    /// <summary>Marks a capability stale: re-resolved at its next Query or the next tick.</summary>
    public void Invalidate(CapabilityId id)
    {
        lock (_gate)
            if (_states.TryGetValue(id, out var st)) st.Stale = true;
    }

    /// <summary>The refresh cadence for capabilities that declare none of their own.</summary>
    public void EnableAutoRefresh(int everyTicks)
    {
        // A negative period is clamped to 0, which turns the fallback cadence off.
        lock (_gate) _autoRefreshTicks = Math.Max(0, everyTicks);
    }

    /// <summary>One game tick: advances the clock and re-resolves what is stale or due.</summary>
    public void AdvanceTick()
    {
        var due = new List<CapabilityId>();
        lock (_gate)
        {
            // Pre-increment, so the first tick counted is 1.
            long tick = ++_tick;
            foreach (var id in _order)
            {
                State st = _states[id];
                // A positive RefreshEveryTicks on the definition wins over the broker default.
                // With every = 5, ticks 5, 10 and 15 re-resolve; a capability not yet resolved is
                // never due by cadence, only when it is stale.
                int every = st.Definition.RefreshEveryTicks > 0 ? st.Definition.RefreshEveryTicks : _autoRefreshTicks;
                if (st.Stale || (st.Resolved && every > 0 && tick % every == 0)) due.Add(id);
            }
        }
        // Resolved outside the lock, in registration order.
        foreach (var id in due) Resolve(id);
    }

    /// <summary>Test/dev helper: drops every registration, value and subscriber.</summary>
    internal void Reset()
    {
        lock (_gate)
        {
            // Subscriptions handed out earlier stay valid but inert: their Dispose no longer finds
            // a list.
            _order.Clear(); _states.Clear(); _subscribers.Clear(); _warned.Clear();
            _tick = 0; _autoRefreshTicks = 0;
        }
    }
}
