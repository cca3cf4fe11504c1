using System;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// The object handed to every mod — the mod's window onto the loader.
    /// It carries the mod's identity (so everything it subscribes is attributed to it)
    /// and is the single place a mod reaches the bus and the scheduler.
    /// </summary>
    public sealed class ModContext
    {
        /// <summary>This mod's manifest id (folder name).</summary>
        public string ModId { get; }

        /// <summary>
        /// This mod's load order, used as its priority when registering capability providers.
        /// Assigned by the loader.
        /// </summary>
        public int LoadOrder { get; }

        /// <summary>Creates a context with the default load order of 100.</summary>
        public ModContext(string modId) : this(modId, 100) { }

        /// <summary>
        /// Creates a context with an explicit load order.
        /// </summary>
        public ModContext(string modId, int loadOrder)
        {
            // The id is stored as given; every subscription, schedule, save record and setting
            // made through this context is attributed to it.
            ModId = modId;
            LoadOrder = loadOrder;
        }

        /// <summary>
        /// Subscribe to a bus event, owned by this mod. Delegates to <see cref="Bus.Subscribe(string, string, Action{BusEvent})"/>.
        /// </summary>
        public void Subscribe(string eventName, Action<BusEvent> handler) => Bus.Subscribe(eventName, ModId, handler);

        /// <summary>
        /// Emit a cold-path bus event. Delegates to <see cref="Bus.Emit"/>.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        /// <param name="data">Optional event payload.</param>
        public void Emit(string eventName, object? data = null) => Bus.Emit(eventName, data);

        /// <summary>
        /// Subscribe to the game's hot per-frame channel, owned by this mod. The canonical way
        /// for a mod to run code during liveplay.
        /// </summary>
        public void OnGameTick(Action<GameTickData> handler) => Bus.GameTick.Subscribe(ModId, handler);

        /// <summary>
        /// Schedule work every N game ticks, owned by this mod. Delegates to
        /// <see cref="ModScheduler.ScheduleEvery"/>.
        /// </summary>
        /// <returns>The handle of the schedule.</returns>
        public object ScheduleEvery(int intervalTicks, Action work) => ModScheduler.ScheduleEvery(ModId, intervalTicks, work);

        /// <summary>
        /// Attach mod-owned text to the world save under this mod's id. Delegates to
        /// <see cref="ModSaveData.Register"/>; use a distinct key if you need more than one record.
        /// </summary>
        /// <param name="currentVersion">Version you write; may differ from the file version.</param>
        /// <param name="save">Produces the string to store.</param>
        /// <param name="load">Called with the stored data and its file version.</param>
        public void RegisterSaveData(int currentVersion, Func<string> save, Action<ModSaveLoad> load) =>
            ModSaveData.Register(ModId, ModId, currentVersion, save, load);

        /// <summary>
        /// Same as <see cref="RegisterSaveData(int, Func{string}, Action{ModSaveLoad})"/> but
        /// with an explicit sub-key, so one mod can carry more than one independently versioned
        /// record.
        /// </summary>
        public void RegisterSaveData(string key, int currentVersion, Func<string> save, Action<ModSaveLoad> load) =>
            ModSaveData.Register(ModId, key, currentVersion, save, load);

        // ---- Dev console ----

        /// <summary>
        /// Add a dev-console command under this mod's own console category. Delegates to
        /// <see cref="DevConsole.Register"/>.
        /// </summary>
        public void AddDevCommand(string label, Action action) => DevConsole.Register(ModId, ModId, label, action);

        /// <summary>Add a command under an explicit console category.</summary>
        /// <param name="category">Console category to group under.</param>
        /// <param name="label">Command label.</param>
        /// <param name="action">Handler for the command.</param>
        public void AddDevCommand(string category, string label, Action action) => DevConsole.Register(ModId, category, label, action);

        /// <summary>
        /// Contribute a command to the player console, under the given category.
        /// Delegates to <see cref="DevConsole.Register(string, string, string, Action, bool)"/>.
        /// </summary>
        /// <param name="category">Player-console category to group under.</param>
        /// <param name="label">Command label.</param>
        /// <param name="action">Handler for the command.</param>
        public void AddPlayerCommand(string category, string label, Action action) => DevConsole.Register(ModId, category, label, action, true);

        // ---- Settings ----

        /// <summary>
        /// Declare a toggle setting under this mod. Returns the live
        /// <see cref="ModSetting"/>. Delegates to <see cref="ModSettings.Register"/>.
        /// </summary>
        public ModSetting AddToggle(string key, string label, bool defaultValue, string? tooltip = null, Action? onChanged = null) =>
            ModSettings.Register(new ModSetting { ModId = ModId, Key = key, Label = label, Tooltip = tooltip, Kind = SettingKind.Toggle, Default = defaultValue, OnChanged = onChanged });

        /// <summary>
        /// Declare a numeric slider (set <paramref name="integral"/> for whole numbers). Returns
        /// the live <see cref="ModSetting"/>. Delegates to
        /// <see cref="ModSettings.Register"/>.
        /// </summary>
        public ModSetting AddSlider(string key, string label, double min, double max, double defaultValue, bool integral = false, string? tooltip = null, Action? onChanged = null) =>
            ModSettings.Register(new ModSetting { ModId = ModId, Key = key, Label = label, Tooltip = tooltip, Kind = SettingKind.Slider, Min = min, Max = max, Integral = integral, Default = Math.Clamp(integral ? Math.Round(defaultValue) : defaultValue, min, max), OnChanged = onChanged });

        /// <summary>
        /// Declare a choice within a fixed list of options. Returns the live
        /// <see cref="ModSetting"/>. Delegates to <see cref="ModSettings.Register"/>.
        /// </summary>
        public ModSetting AddChoice(string key, string label, string[] options, int defaultIndex, string? tooltip = null, Action? onChanged = null) =>
            ModSettings.Register(new ModSetting { ModId = ModId, Key = key, Label = label, Tooltip = tooltip, Kind = SettingKind.Choice, Options = options ?? Array.Empty<string>(), Default = options is not null && defaultIndex >= 0 && defaultIndex < options.Length ? defaultIndex : 0, OnChanged = onChanged });

        /// <summary>
        /// Goes through the shared broker instance, so every mod queries the same world state.
        /// </summary>
        public T? Query<T>(CapabilityId capability) => WorldStateBroker.Instance.Query<T>(capability);

        public bool TryQuery<T>(CapabilityRequest request, out T? value, out int resolvedVersion) =>
            WorldStateBroker.Instance.TryQuery(request, out value, out resolvedVersion);

        public void RegisterProvider<T>(ICapabilityProvider<T> provider) =>
            WorldStateBroker.Instance.RegisterProvider<T>(provider, ModId, LoadOrder);

        public void RegisterCapability<T>(CapabilityDefinition<T> definition) =>
            WorldStateBroker.Instance.RegisterCapability(definition, false, ModId);

        public IDisposable OnCapabilityChanged(CapabilityId capability, Action handler) =>
            WorldStateBroker.Instance.OnChanged(capability, ModId, handler);

        /// <summary>
        /// Invalidation is not tied to this mod's id; any mod can invalidate any capability.
        /// </summary>
        public void InvalidateCapability(CapabilityId capability) => WorldStateBroker.Instance.Invalidate(capability);
    }
}
