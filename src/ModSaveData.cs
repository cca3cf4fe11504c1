using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Sidecar persistence for per-WORLD mod data.
    ///
    /// Each provider registers a save/load pair together with its own int schema
    /// version. On save every provider's blob is collected and written to a
    /// SEPARATE file beside the save (<see cref="SidecarSuffix"/>); on load that
    /// file is staged and later handed back to the matching providers.
    ///
    /// A sidecar blob whose key has no registered provider this run is simply
    /// ignored, so an uninstalled or renamed mod never breaks a load.
    /// </summary>
    public static class ModSaveData
    {
        /// <summary>
        /// Written into every envelope's format field; the read path never checks it.
        /// </summary>
        public const int SidecarFormat = 1;
        public const string SidecarSuffix = ".renrimex";

        private sealed class Provider
        {
            public string ModId;
            public string Key;
            public int Version;
            public Func<string> Save;
            public Action<ModSaveLoad> Load;
        }

        private sealed class Envelope
        {
            /// <summary>Identity of the world this data belongs to (<see cref="SaveIdentity"/>).
            /// Null when no identity was known at save time.</summary>
            public string world { get; set; }

            public int format { get; set; } = SidecarFormat;
            public Dictionary<string, Entry> mods { get; set; } = new Dictionary<string, Entry>();
        }

        private sealed class Entry
        {
            /// <summary>The provider's schema version at save time.</summary>
            public int version { get; set; }
            /// <summary>Opaque JSON, owned entirely by the mod.</summary>
            public string data { get; set; }
        }

        private static readonly object Gate = new object();
        private static readonly List<Provider> Providers = new List<Provider>();
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>Staged by <see cref="Stage"/>, handed out by <see cref="DispatchPending"/>.</summary>
        private static Envelope _pending;
        private static bool _pendingActive;

        /// <summary>Number of registered providers (diagnostics).</summary>
        public static int ProviderCount { get { lock (Gate) return Providers.Count; } }

        /// <summary>
        /// Register a provider for per-world mod data.
        ///
        /// <paramref name="save"/> is invoked at save time and may return null to
        /// say "nothing this run" (the key is then omitted from the sidecar).
        /// <paramref name="load"/> is invoked on every dispatch; when the staged
        /// sidecar holds no blob for this key it gets <c>Existed = false</c>.
        /// Both are fault-isolated: on an exception the mod simply gets no data
        /// and keeps its compiled-in defaults.
        /// </summary>
        public static void Register(string modId, string key, int currentVersion,
                                    Func<string> save, Action<ModSaveLoad> load)
        {
            if (string.IsNullOrWhiteSpace(modId) || save == null || load == null)
            {
                AshLog.Warn($"ModSaveData.Register ignored: bad args (modId='{modId}', key='{key}', " +
                            $"save={save != null}, load={load != null}).");
                return;
            }
            // A blank key falls back to the mod id, so a mod with one provider need not invent a
            // key.
            key = string.IsNullOrWhiteSpace(key) ? modId : key;

            lock (Gate)
            {
                // Re-registration replaces, so a hot reload / double Initialize
                // can't leave two providers racing on one key.
                Providers.RemoveAll(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
                Providers.Add(new Provider
                {
                    ModId = modId, Key = key, Version = currentVersion, Save = save, Load = load
                });
            }
            AshLog.Mod(modId, $"registered save-data '{key}' (v{currentVersion}).");
        }

        /// <summary>
        /// Collects every provider's blob and writes
        /// <paramref name="saveFilePath"/> + <see cref="SidecarSuffix"/>.
        /// Nothing is written when no provider is registered.
        /// </summary>
        public static void WriteSidecar(string saveFilePath)
        {
            if (string.IsNullOrEmpty(saveFilePath)) return;
            Provider[] snapshot;
            lock (Gate)
            {
                if (Providers.Count == 0) return;
                // The array snapshot lets provider callbacks run outside the lock; a provider
                // registered mid-save is not collected until the next save.
                snapshot = Providers.ToArray();
            }

            // The world identity is stamped at write time so a later load can reject this file if
            // it sits beside a different world's save.
            var env = new Envelope { world = SaveIdentity.CurrentOrOverride() };
            foreach (Provider p in snapshot)
            {
                string blob = null;
                bool ok = ModFault.SafeInvoke(p.ModId, () => blob = p.Save(), "savedata:save");
                // A throwing provider contributes NOTHING — not an empty entry — so its
                // key is omitted from the rewritten file.
                if (ok && blob != null)
                    env.mods[p.Key] = new Entry { version = p.Version, data = blob };
            }

            // The sidecar path is the full save path plus the suffix, e.g. "Colony.sav" becomes
            // "Colony.sav.renrimex".
            string path = saveFilePath + SidecarSuffix;
            try
            {
                // The whole file is rewritten, so blobs for keys with no provider this run are
                // dropped from it rather than carried forward.
                File.WriteAllText(path, JsonSerializer.Serialize(env, JsonOpts));
                AshLog.Info($"Save-data: wrote sidecar ({env.mods.Count} mod blob(s)) -> {Path.GetFileName(path)}");
            }
            catch (Exception e)
            {
                // Non-fatal: a failed write costs this save's mod data, never the save itself.
                AshLog.Error("Save-data: failed writing sidecar " + path + " (non-fatal)", e);
            }
        }

        /// <summary>
        /// Reads the sidecar beside <paramref name="saveFilePath"/> and parks it in
        /// <see cref="_pending"/>; nothing is published here.
        /// </summary>
        public static void Stage(string saveFilePath)
        {
            Envelope env = null;
            string path = saveFilePath + SidecarSuffix;
            try
            {
                if (File.Exists(path))
                {
                    // A file holding the JSON literal null deserializes to null; it is treated as
                    // an empty envelope rather than as a failure.
                    env = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(path)) ?? new Envelope();
                    AshLog.Info($"Save-data: staged sidecar ({env.mods?.Count ?? 0} mod blob(s)) from {Path.GetFileName(path)}");
                }
            }
            catch (Exception e)
            {
                // A corrupt or half-written sidecar must not break the load — fall
                // back to "no mod data", exactly what a save with no sidecar gets.
                AshLog.Error("Save-data: failed reading sidecar " + path + " (loading with none)", e);
                env = null;
            }

            lock (Gate)
            {
                // Staging always arms a dispatch, even with no sidecar, so every provider later
                // receives Existed = false and can reset per-world state from the previous game.
                _pending = env ?? new Envelope();
                _pendingActive = true;
            }
        }

        /// <summary>
        /// Hands the staged data to every registered provider, once per
        /// <see cref="Stage"/>. Providers without a blob get <c>Existed = false</c>.
        /// </summary>
        public static void DispatchPending()
        {
            Envelope env;
            Provider[] snapshot;
            lock (Gate)
            {
                // Clearing the flag inside the lock makes each Stage produce at most one dispatch,
                // even if DispatchPending is called repeatedly or from two threads.
                if (!_pendingActive) return;
                _pendingActive = false;
                env = _pending;
                _pending = null;
                // Providers are read at dispatch time rather than stage time, so a provider
                // registered between Stage and DispatchPending still receives its data.
                snapshot = Providers.ToArray();
            }
            if (env == null) env = new Envelope();

            // World-identity guard (see Envelope.world): data that names a different
            // world is ignored. Sidecars without a world pass untouched.
            string cur = SaveIdentity.CurrentOrOverride();
            // The check applies only when both identities are known; a null on either side lets
            // the data through.
            if (env.world != null && cur != null && !string.Equals(env.world, cur, StringComparison.Ordinal))
            {
                AshLog.Warn($"Save-data: this save's mod data belongs to a DIFFERENT world " +
                            $"({env.world} vs {cur}) — almost certainly a sidecar left behind by a " +
                            $"deleted colony whose name was reused. Ignoring it; every mod will load " +
                            $"its defaults for this game.");
                env = new Envelope();
            }

            foreach (Provider p in snapshot)
            {
                Entry e = null;
                // The mods map can be null after deserializing a file that sets "mods" to null,
                // hence the null-conditional lookup.
                env.mods?.TryGetValue(p.Key, out e);
                // Existed=false: no blob for this key, the mod keeps its compiled-in defaults.
                var info = e == null
                    ? new ModSaveLoad { Data = null, Version = 0, Existed = false }
                    : new ModSaveLoad { Data = e.data, Version = e.version, Existed = true };
                // Load callbacks run outside the lock so a provider may call Register or other
                // ModSaveData members without deadlocking.
                ModFault.SafeInvoke(p.ModId, () => p.Load(info), "savedata:load");
            }
        }

        /// <summary>Drop all providers and any staged data.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Providers.Clear();
                _pending = null;
                _pendingActive = false;
            }
        }
    }
}
