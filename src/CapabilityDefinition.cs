using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriMex.ModLoader
{
    /// <summary>One provider's submission for a typed capability.</summary>
    public readonly struct Contribution<T>
    {
        /// <summary>Submitting mod id (for telemetry / status UI). The loader's own default is
        /// <c>"renrimex.loader"</c>; consumers can recognise the floor by that id.</summary>
        public readonly string ProviderId;

        /// <summary>The provider's effective priority. The loader's baked-in default is <c>0</c>
        /// (mods may negative-prioritise to override).</summary>
        public readonly int Priority;

        /// <summary>The version this contribution was shaped for.</summary>
        public readonly int Version;

        /// <summary>True for the loader's own default floor; false for a mod provider.
        /// Lets Compose functions do floor-aware arithmetic (e.g. parameter deltas).</summary>
        public readonly bool IsDefault;

        /// <summary>The provider's payload. May be default(T) ONLY if T is nullable AND the
        /// Compose function can accept it; typically a baked truth so Compose is arithmetic.</summary>
        public readonly T Payload;

        public Contribution(string providerId, int priority, int version, bool isDefault, T payload)
        {
            ProviderId = providerId;
            Priority = priority;
            Version = version;
            IsDefault = isDefault;
            Payload = payload;
        }
    }

    /// <summary>Display/telemetry view of one provider on a capability (incl. user override state).</summary>
    public readonly struct ProviderDescriptor
    {
        public readonly string ModId;

        /// <summary>The provider's manifest priority (the shipped default).</summary>
        public readonly int Priority;
        /// <summary>
        /// Tie-breaker in exclusive resolution: among equal effective priorities, the lower load
        /// order is tried first.
        /// </summary>
        public readonly int LoadOrder;

        /// <summary>The priority this provider ACTUALLY uses. Exclusive resolution sorts on this, so a
        /// user override can reorder the registry. Equals <see cref="Priority"/> without one.</summary>
        public readonly int EffectivePriority;
        public readonly bool Enabled;

        /// <summary>True when the user has pinned a non-default priority (status UI renders it).</summary>
        public bool Overridden => EffectivePriority != Priority;

        /// <summary>
        /// With no override, the effective priority equals the manifest priority and the provider
        /// is enabled, so Overridden is false.
        /// </summary>
        public ProviderDescriptor(string modId, int priority, int loadOrder)
            : this(modId, priority, loadOrder, priority, enabled: true)
        {
        }

        public ProviderDescriptor(string modId, int priority, int loadOrder, int effectivePriority, bool enabled)
        {
            ModId = modId;
            Priority = priority;
            LoadOrder = loadOrder;
            EffectivePriority = effectivePriority;
            Enabled = enabled;
        }
    }

    /// <summary>Non-generic base so the broker can hold heterogeneous capability definitions
    /// and run priority resolution / recompute jobs without knowing the payload type.</summary>
    public abstract class CapabilityDefinitionBase
    {
        /// <summary>The payload type T (non-generic handle for introspection tooling).</summary>
        public abstract Type PayloadType { get; }

        /// <summary>Priority-resolves the capability: the HOT-PATH value for Exclusive/Scalar, or the
        /// loader-composed payload for Aggregate. Returns boxed object.
        /// Aggregate contract: the result is composed over <c>Default()</c> even when no provider
        /// answers, so a standalone load still gets the loader floor.</summary>
        /// <param name="ctx">Tick context.</param>
        /// <param name="winnerId">Provider that actually produced the result, for telemetry.</param>
        /// <param name="answeredByProvider">False when the loader floor (Default) was used —
        /// for an Aggregate, the composition counts as provider-answered only if
        /// at least one provider contributed.</param>
        /// <returns>The resolved payload, boxed.</returns>
        internal abstract object ResolveBoxed(WorldStateBroker broker, IWorldStateContext ctx, out string winnerId, out bool answeredByProvider);

        /// <summary>
        /// Throws when the provider does not implement ICapabilityProvider&lt;T&gt;. A user
        /// override is applied once, at registration.
        /// </summary>
        internal abstract void AddProviderBoxed(object provider, string modId, int loadOrder);

        /// <summary>Enable/disable one mod's provider of this capability at runtime (in-memory, no file I/O).</summary>
        internal abstract bool SetProviderEnabled(string modId, bool enabled);

        /// <summary>Re-enables every provider disabled in memory; returns whether anything changed.</summary>
        internal abstract bool ResetProviderOverridesLive();

        /// <summary>Count of registered providers (status/telemetry only).</summary>
        internal abstract int ProviderCount { get; }

        /// <summary>Describes every provider for display, reflecting user overrides: effective
        /// priority = the order actually used right now, Enabled = which ones are consulted
        /// (a disabled provider stays in the list). Read-only, safe to call any time.</summary>
        public abstract IReadOnlyList<ProviderDescriptor> DescribeProviders();

        /// <summary>Force-resolves one capability and pushes the result to subscribers.
        /// Invoked by the live console when the user changes an override, so consumers refresh
        /// immediately rather than on their next consumption (mirrors Dispatcher.RunResolve).</summary>
        internal abstract void RecomputeAndNotify(WorldStateBroker broker);

        /// <summary>The stable identity (Namespace.Name@Version).</summary>
        public CapabilityId Id { get; protected set; }

        /// <summary>How providers compete.</summary>
        public ResolutionMode Mode { get; protected set; }

        /// <summary>Display unit for the scalar (e.g. "f", "%"). Optional.</summary>
        public string Unit { get; protected internal set; }

        /// <summary>Marks the core API namespace (RenriMex.Loader.*) — surfaced in status; internal.</summary>
        public bool IsLoaderOwned { get; internal set; }

        /// <summary>Owner id used for SafeInvoke attribution when a provider's lambda throws —
        /// /ashloader-stats surfaces these as capability-provider faults. Registry-made
        /// definitions stamp the source mod; capabilities declared inside the loader (e.g. the
        /// quest sentence) keep the default loader stamp.</summary>
        public string OwnerId { get; internal set; } = ModFault.CoreId;

        /// <summary>Cadence for the deferred resolve job scheduled by
        /// <see cref="CapabilityOverrides.SetPriority"/> / <see cref="CapabilityOverrides.SetEnabled"/>,
        /// propagated into <see cref="WorldStateBroker.Register{T}"/>. Mirrors the
        /// <see cref="WorldStateBroker.Register{T}"/> parameter; 0 keeps the loader default.</summary>
        public int RefreshEveryTicks { get; protected set; }
    }

    /// <summary>A typed, versioned capability declaration holding its default, validation and compose hooks
    /// and the registered providers. <see cref="WorldStateBroker"/> calls into it to re-resolve.</summary>
    public sealed class CapabilityDefinition<T> : CapabilityDefinitionBase
    {
        private readonly Func<T, bool> _validate;
        private readonly Func<IReadOnlyList<Contribution<T>>, T> _compose;
        private readonly Func<IWorldStateContext, T> _default;
        private readonly IEqualityComparer<T> _comparer;
        private readonly Func<T, double> _scalar;
        private readonly double? _scalarMin;
        private readonly double? _scalarMax;
        /// <summary>
        /// Built once per definition, so each provider and compose call reuses the same attribution
        /// string instead of concatenating it on every resolve.
        /// </summary>
        private readonly string _provideContext;
        private readonly string _composeContext;

        /// <summary>Registered providers, mutated under <see cref="_gate"/>; snapshotted for resolution.</summary>
        private readonly List<Entry> _providers = new List<Entry>();

        /// <summary>Serialises provider add/remove against resolve-snapshot only. Never held across a
        /// provider call, so providers can't deadlock the broker.</summary>
        private readonly object _gate = new object();

        /// <summary>Creates a capability declaration with its deterministic default provider and optional validation/compose hooks.</summary>
        /// <param name="id">Stable capability namespace/name/version identity.</param>
        /// <param name="mode">How mod providers and the deterministic default combine.</param>
        /// <param name="defaultProvider">
        /// The architected default policy. Required, version-owned, acceptable standalone.
        /// Forbidden to consult mods or the world time axis.
        /// </param>
        /// <param name="validate">Optional guard; an invalid mod value is skipped (provider chain continues). Separate from the scalar bounds.</param>
        /// <param name="compose">Required for Aggregate mode; spec-literal: <c>Default() + Σ Apply(c) − Σ NeutralValue(c)</c>.</param>
        /// <param name="comparer">Change-detection equality for the snapshot (no-op value types: skip the swap).</param>
        /// <param name="unit">Display unit for the scalar (e.g. "f", "%").</param>
        /// <param name="scalarSelector">
        /// OPTIONAL: extract a display/clamp scalar from T. NEVER routes hot-path reads — it exists so consumers
        /// (the status console, the bounds guard) can treat capabilities uniformly.
        /// </param>
        /// <param name="scalarMin">Inclusive lower bound on the scalar; out-of-range contributions are skipped (not thrown).</param>
        /// <param name="scalarMax">Inclusive upper bound, same rule.</param>
        /// <param name="refreshEveryTicks">
        /// Declared cadence for the broker's recompute job over this capability. 0 → loader default; negative values clamp to 0.
        /// </param>
        public CapabilityDefinition(
            CapabilityId id,
            ResolutionMode mode,
            Func<IWorldStateContext, T> defaultProvider,
            Func<T, bool> validate = null,
            Func<IReadOnlyList<Contribution<T>>, T> compose = null,
            IEqualityComparer<T> comparer = null,
            string unit = null,
            Func<T, double> scalarSelector = null,
            double? scalarMin = null,
            double? scalarMax = null,
            int refreshEveryTicks = 0)
        {
            Id = id;
            Mode = mode;
            // A negative cadence becomes 0, which means the loader default.
            RefreshEveryTicks = refreshEveryTicks < 0 ? 0 : refreshEveryTicks;
            // Checked for every mode. Exclusive returns this value when no provider answers.
            _default = defaultProvider
                       ?? throw new ArgumentNullException(nameof(defaultProvider),
                           "Every capability MUST have a default — it is the standalone floor.");
            // Only Aggregate is checked here, because no other mode calls Compose.
            if (mode == ResolutionMode.Aggregate && compose == null)
                throw new ArgumentNullException(nameof(compose),
                    "Aggregate capabilities require a Compose function.");
            _validate = validate;
            _compose = compose;
            // Falls back to the type's default equality, so reference types compare through their
            // own Equals.
            _comparer = comparer ?? EqualityComparer<T>.Default;
            Unit = unit;
            _scalar = scalarSelector;
            _scalarMin = scalarMin;
            _scalarMax = scalarMax;
            _provideContext = "broker:provide:" + Id;
            _composeContext = "broker:compose:" + Id;
        }

        /// <summary>The payload type this definition declares.</summary>
        public override Type PayloadType => typeof(T);

        internal IEqualityComparer<T> Comparer => _comparer;

        internal override int ProviderCount
        {
            get
            {
                lock (_gate)
                    return _providers.Count;
            }
        }

        /// <summary>Reports registered providers and their effective priority/enabled state for console diagnostics.</summary>
        public override IReadOnlyList<ProviderDescriptor> DescribeProviders()
        {
            lock (_gate)
            {
                // The list is copied inside the lock, so the caller can iterate it while providers
                // are being added. Disabled providers are included.
                return _providers
                    .Select(e => new ProviderDescriptor(
                        e.ModId, e.Provider.Priority, e.LoadOrder, e.EffectivePriority, e.Enabled))
                    .ToList();
            }
        }

        /// <summary>Enables or disables a provider in memory for diagnostics, without persistence or re-resolution.</summary>
        internal override bool SetProviderEnabled(string modId, bool enabled)
        {
            lock (_gate)
            {
                // Matches case-insensitively, and only the first entry with that id changes.
                Entry e = _providers.FirstOrDefault(p =>
                    string.Equals(p.ModId, modId, StringComparison.OrdinalIgnoreCase));
                if (e == null)
                    return false;
                // The return value means the provider was found, not that its state changed, so an
                // unchanged flag still returns true.
                if (e.Enabled == enabled)
                    return true;
                // Entry objects are shared with any snapshot array taken earlier, so a resolve
                // already iterating may see the new flag.
                e.Enabled = enabled;
            }

            return true;
        }

        /// <summary>Clears every in-memory provider disable override without changing file-backed priority overrides.</summary>
        internal override bool ResetProviderOverridesLive()
        {
            // Only enabled flags are reset. Effective priorities taken from CapabilityOverrides
            // stay as they are.
            bool changed = false;
            lock (_gate)
            {
                foreach (Entry e in _providers)
                    if (!e.Enabled)
                    {
                        e.Enabled = true;
                        changed = true;
                    }
            }

            return changed;
        }

        /// <summary>Invokes the architected default under SafeInvoke attribution; returns default(T) if it throws.</summary>
        internal T InvokeDefault(IWorldStateContext ctx)
        {
            // If the default throws, callers get default(T), and Exclusive also returns it as its
            // last resort.
            T value = default;
            ModFault.SafeInvoke(OwnerId, () => value = _default(ctx), "broker:default:" + Id);
            return value;
        }

        /// <summary>Validates a payload through the optional guard and scalar bounds — returns false if it must not be accepted.</summary>
        internal bool IsValid(T payload)
        {
            // Bounds apply only when a selector and at least one bound are given. Bounds without a
            // selector are ignored.
            if (_scalar != null && (_scalarMin.HasValue || _scalarMax.HasValue))
            {
                double s = 0;
                bool got = false;
                ModFault.SafeInvoke(OwnerId, () =>
                {
                    s = _scalar(payload);
                    got = true;
                }, "broker:scalar:" + Id);
                // A throwing selector skips the bounds check rather than failing it, and the
                // payload still goes on to the validator.
                if (got)
                {
                    // Both bounds are inclusive: with min 0 and max 1, a scalar of 1 passes and
                    // 1.0001 fails. NaN compares false both ways and passes.
                    if (_scalarMin.HasValue && s < _scalarMin.Value)
                        return false;

                    if (_scalarMax.HasValue && s > _scalarMax.Value)
                        return false;
                }
            }

            if (_validate == null)
                return true;

            // Starts false, so a validator that throws rejects the payload.
            bool ok = false;
            ModFault.SafeInvoke(OwnerId, () => ok = _validate(payload), "broker:validate:" + Id);
            return ok;
        }

        /// <summary>Type-erased dispatch target: recomputes and notifies for this capability's payload type.</summary>
        internal override void RecomputeAndNotify(WorldStateBroker broker)
            => broker.Resolve(this);

        internal override void AddProviderBoxed(object provider, string modId, int loadOrder)
        {
            // A null provider also fails this test and is reported as "null".
            if (!(provider is ICapabilityProvider<T> typed))
                throw new InvalidOperationException(
                    $"Provider for {Id} must implement ICapabilityProvider<{typeof(T).Name}> " +
                    $"(got {provider?.GetType().Name ?? "null"}).");

            // User override (ashloader.overrides.json): move this provider in the resolution order
            // and/or disable it.
            int eff = typed.Priority;
            bool enabled = true;
            // Overrides are read only here, so later changes in CapabilityOverrides do not alter
            // this entry's priority or flag.
            if (CapabilityOverrides.TryGet(Id, modId, out int? ov, out bool ovEnabled))
            {
                enabled = ovEnabled;
                // An entry may carry only an enabled flag, in which case the manifest priority
                // stays.
                if (ov.HasValue)
                    eff = ov.Value;

                AshLog.Mod(modId,
                    $"[broker] override on {Id}: priority {typed.Priority}→{eff}, {(enabled ? "enabled" : "DISABLED by user")}.");
            }

            // There is no duplicate check, so registering the same mod twice adds two entries.
            lock (_gate)
                _providers.Add(new Entry
                {
                    Provider = typed, ModId = modId, LoadOrder = loadOrder,
                    EffectivePriority = eff, Enabled = enabled
                });
        }

        /// <summary>
        /// Re-resolves and returns a boxed T. Dispatches by <see cref="ResolutionMode"/>:
        /// Aggregate is composed, every other mode picks a winner.
        /// </summary>
        /// <param name="broker">
        /// Owning broker (for attribution by callers); intentionally NOT consulted —
        /// the policy is a pure function of providers + defaults.
        /// </param>
        internal override object ResolveBoxed(WorldStateBroker broker, IWorldStateContext ctx,
            out string winnerId, out bool answeredByProvider)
        {
            // Only Aggregate is passed to Compose. Every other mode picks a single winner.
            return Mode == ResolutionMode.Aggregate
                ? ResolveAggregate(ctx, out winnerId, out answeredByProvider)
                : ResolveExclusive(ctx, out winnerId, out answeredByProvider);
        }

        /// <summary>Exclusive: highest-priority valid provider wins; the loader default is the floor.</summary>
        private T ResolveExclusive(IWorldStateContext ctx, out string winnerId, out bool answeredByProvider)
        {
            Entry[] snapshot;
            // Copied under the lock, then providers are called outside it, so they run without
            // holding _gate.
            lock (_gate)
                snapshot = _providers.ToArray();

            // Priority DESC; ties broken by load order ASC then mod id — never hash-order.
            Array.Sort(snapshot, (a, b) =>
            {
                // Comparing b to a gives descending priority. Example: (5, order 2), (0, order 1),
                // (5, order 1) sort as (5,1), (5,2), (0,1). Array.Sort is unstable, hence the full
                // tie-break.
                int c = b.EffectivePriority.CompareTo(a.EffectivePriority);
                if (c != 0)
                    return c;

                int d = a.LoadOrder.CompareTo(b.LoadOrder);
                return d != 0 ? d : string.Compare(a.ModId, b.ModId, StringComparison.OrdinalIgnoreCase);
            });

            foreach (Entry e in snapshot)
            {
                if (!e.Enabled)
                    continue; // user-disabled in ashloader.overrides.json — fall through to next/default

                if (ModFault.IsDisabled(e.ModId))
                    continue;

                // An invalid or throwing provider falls through to the next one, not straight to
                // the default.
                if (TryProvide(e, ctx, out T value) && IsValid(value))
                {
                    winnerId = e.ModId;
                    answeredByProvider = true;
                    return value;
                }
            }

            // Reached when nothing is registered, every provider is disabled or faulted, or none
            // returned a valid value.
            winnerId = ModFault.CoreId;
            answeredByProvider = false;
            return InvokeDefault(ctx);
        }

        /// <summary>Aggregate: the loader Default participates as a contribution and the loader
        /// Compose is the ONLY combiner. <c>Compose(Default(), Σ mods)</c>.</summary>
        private T ResolveAggregate(IWorldStateContext ctx, out string winnerId, out bool answeredByProvider)
        {
            Entry[] snapshot;
            lock (_gate)
                snapshot = _providers.ToArray();

            // One extra slot holds the default, which always sits at index 0 with priority 0 and
            // IsDefault true.
            var all = new List<Contribution<T>>(snapshot.Length + 1);

            // ── The loader's default participates as a first-class, neutral contribution ──
            // Every mod then reasons in DELTAS from this exact default: a mod returning
            // Default() + 0 alters nothing, and a mod that never loads contributes nothing at all.
            all.Add(new Contribution<T>(ModFault.CoreId, 0, Id.Version, true, InvokeDefault(ctx)));

            // answeredByProvider depends only on contributions, not on whether Compose itself
            // succeeded.
            bool sawModProvider = false;
            foreach (Entry e in snapshot)
            {
                if (!e.Enabled || ModFault.IsDisabled(e.ModId)) continue;
                if (!TryProvide(e, ctx, out T value) || !IsValid(value)) continue;
                // Mods are appended in registration order, not sorted by priority, so Compose can
                // rely on nothing about order beyond index 0.
                all.Add(new Contribution<T>(e.ModId, e.EffectivePriority, Id.Version, false, value));
                sawModProvider = true;
            }

            // Compose faults are attributed to OwnerId, not to any contributing mod.
            ModFault.SafeInvoke(OwnerId, ComposeFn, new ComposeArgs(_compose, all), _composeContext, out T composed);
            // "composed" is a fixed id meaning at least one mod contributed.
            winnerId = sawModProvider ? "composed" : ModFault.CoreId;
            answeredByProvider = sawModProvider;
            return composed;
        }

        /// <summary>
        /// These static delegates take their inputs through the args structs instead of capturing
        /// locals, so no closure is allocated per call.
        /// </summary>
        private static readonly Func<ProvideArgs, T> ProvideFn = a => a.Provider.Provide(a.Ctx);
        private static readonly Func<ComposeArgs, T> ComposeFn = a => a.Compose(a.Contributions);

        private readonly struct ProvideArgs
        {
            public readonly ICapabilityProvider<T> Provider;
            public readonly IWorldStateContext Ctx;

            public ProvideArgs(ICapabilityProvider<T> provider, IWorldStateContext ctx)
            {
                Provider = provider;
                Ctx = ctx;
            }
        }

        private readonly struct ComposeArgs
        {
            public readonly Func<IReadOnlyList<Contribution<T>>, T> Compose;
            public readonly IReadOnlyList<Contribution<T>> Contributions;

            public ComposeArgs(Func<IReadOnlyList<Contribution<T>>, T> compose,
                IReadOnlyList<Contribution<T>> contributions)
            {
                Compose = compose;
                Contributions = contributions;
            }
        }

        /// <summary>
        /// Faults are attributed to the provider's own mod id rather than OwnerId.
        /// </summary>
        private bool TryProvide(Entry e, IWorldStateContext ctx, out T value)
            => ModFault.SafeInvoke(e.ModId, ProvideFn, new ProvideArgs(e.Provider, ctx), _provideContext, out value);

        /// <summary>Provider record; a class so the enabled flag can be changed in place.</summary>
        private sealed class Entry
        {
            public ICapabilityProvider<T> Provider;
            public string ModId;
            public int LoadOrder;

            /// <summary>Priority actually used: the manifest priority unless overrides.json
            /// pinned one — then THIS drives resolution order.</summary>
            public int EffectivePriority;

            /// <summary>False when overrides.json disabled this mod's provider — skipped, but still
            /// shown by every consumer so it reads as enabled:false rather than vanishing.</summary>
            public bool Enabled;

            /// <summary>True when the user pinned a non-default priority.</summary>
            public bool Overridden => EffectivePriority != Provider.Priority;
        }
    }

}
