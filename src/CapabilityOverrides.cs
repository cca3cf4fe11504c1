using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// User capability overrides — PLAYER-FACING. <c>&lt;mods&gt;/ashloader.overrides.json</c> can, per
    /// capability, MOVE any provider to another priority slot in the resolution order, or DISABLE a
    /// provider outright — no source edits, no rebuild. (Standalone, with no mod contributing, the
    /// loader floor is still the only answer.)
    ///
    /// Wholly optional: absent file → no overrides; malformed file → loading continues with
    /// no overrides plus one non-fatal error in the log.
    /// </summary>
    public static class CapabilityOverrides
    {
        /// <summary>Overrides file format version.</summary>
        public const int Format = 1;

        /// <summary>File name looked up under the mods root.</summary>
        public const string FileName = "ashloader.overrides.json";

        private static readonly object Gate = new object();
        /// <summary>
        /// Never null: it is replaced only by a new Doc or by a deserialized one whose capabilities
        /// were checked as non-null.
        /// </summary>
        private static Doc _doc = new Doc();

        /// <summary>True once <see cref="Load"/> has set a file path, so changes can be written to disk.</summary>
        public static bool Persistent => _path != null;

        /// <summary>How many distinct capabilities currently carry user overrides.</summary>
        public static int OverriddenCapabilityCount
        {
            get { lock (Gate) return _doc.capabilities.Count; }
        }

        // Tiny retry for the rename: the player's editor or a backup tool (OneDrive) can hold the
        // file for a few hundred ms. Total budget ≈ 200 ms, paid only under contention.
        private const int SwapAttempts = 5;
        /// <summary>
        /// Five attempts at 40 ms each give the roughly 200 ms budget.
        /// </summary>
        private const int SwapRetryMs = 40;

        private static string _path;

        /// <summary>Reads <c>ashloader.overrides.json</c> beside the mods. Call once at loader boot.</summary>
        public static void Load(string modsRoot)
        {
            // A blank root leaves no path, so Save reports success without writing anything.
            lock (Gate) { _doc = new Doc(); _path = string.IsNullOrWhiteSpace(modsRoot) ? null : Path.Combine(modsRoot, FileName); }
            if (_path == null) return;

            try
            {
                // An absent file keeps the path, so the first Save creates the file.
                if (!File.Exists(_path)) { AshLog.Info("[broker] no capability overrides (" + FileName + " absent)."); return; }

                // Shared-read open: the player's live console write-temps + rename concurrently, and a
                // logging hook can read while a live edit is mid-replace. Sharing all three lets the
                // swap always succeed; ReadToEnd over a renamed handle still yields one coherent version.
                string json;
                using (FileStream fs = OpenForShare(_path))
                using (var sr = new StreamReader(fs))
                    json = sr.ReadToEnd();
                // Default options match property names case-sensitively, so JSON keys must be the
                // lowercase names declared on Doc and Entry. A file containing only null yields
                // null here.
                Doc d = JsonSerializer.Deserialize<Doc>(json);
                if (d?.capabilities == null) return;

                // A user typo must not corrupt a registry: drop entries with no mod id.
                foreach (var kv in d.capabilities)
                {
                    // Null lists are kept. TryGet and Mutate treat a null list as having no
                    // entries.
                    kv.Value?.RemoveAll(e => e == null || string.IsNullOrWhiteSpace(e.providerModId));
                }

                // The cleaned document replaces the empty one only after every list is filtered.
                lock (Gate) _doc = d;
                AshLog.Info($"[broker] loaded capability overrides for {d.capabilities.Count} capability(ies).");
            }
            catch (Exception ex)
            {
                // Non-fatal by design: a bad overrides file must never stop a loader. Log it so the
                // player knows THIS file was the culprit, then fall back to baked + defaults.
                AshLog.Error("[broker] failed reading " + FileName + " — continuing with NO overrides (non-fatal)", ex);
                lock (Gate) _doc = new Doc();
            }
        }

        /// <summary>Resolution-time lookup used by the broker. True when <paramref name="modId"/> has
        /// an override for <paramref name="capability"/>; fills the (possibly absent) new priority
        /// and the enabled flag. Matching is case-insensitive, the same way load order is keyed.</summary>
        public static bool TryGet(CapabilityId capability, string modId, out int? priority, out bool enabled)
        {
            priority = null;
            enabled = true;
            if (string.IsNullOrEmpty(modId)) return false;

            lock (Gate)
            {
                // Keys are the exact CapabilityId.ToString() text and the dictionary compares
                // ordinally, so a key that differs only in case does not match, unlike
                // CapabilityId equality.
                if (!_doc.capabilities.TryGetValue(capability.ToString(), out List<Entry> entries) || entries == null)
                    return false;
                // If one mod has duplicate entries, the first wins.
                Entry e = entries.FirstOrDefault(x => string.Equals(x.providerModId, modId, StringComparison.OrdinalIgnoreCase));
                if (e == null) return false;
                // Priority may be null while enabled is false, which disables a provider without
                // moving it.
                priority = e.effectivePriority;
                enabled = e.enabled;
                return true;
            }
        }

        /// <summary>Enables or disables one mod's provider for a capability, then persists.
        /// <paramref name="modId"/> is the exact string reported as a provider id. Returns whether
        /// the change was saved (see CapabilityOverrides.Save); the in-memory change applies either way.</summary>
        public static bool SetEnabled(CapabilityId capability, string modId, bool enabled)
            => Mutate(capability, modId, e => e.enabled = enabled);

        /// <summary>Pins one provider's resolution priority for a capability (higher wins), then
        /// persists. Returns the result of Save.</summary>
        public static bool SetPriority(CapabilityId capability, string modId, int priority)
            => Mutate(capability, modId, e => e.effectivePriority = priority);

        /// <summary>Removes ALL overrides for one capability — back to shipped priorities/defaults.</summary>
        public static bool ResetCapability(CapabilityId capability)
        {
            bool removed;
            lock (Gate) removed = _doc.capabilities.Remove(capability.ToString());
            // Nothing is written when the capability had no overrides.
            if (removed) Save();
            return removed;
        }

        /// <summary>Clears in-memory state before a re-read (tests / hot reload). The file on
        /// disk is untouched; the path is dropped until the next Load sets it, so Save
        /// writes nothing until then.</summary>
        public static void Reset()
        {
            lock (Gate) { _doc = new Doc(); _path = null; }
        }

        private static bool Mutate(CapabilityId capability, string modId, Action<Entry> edit)
        {
            // A blank mod id changes nothing and returns false without saving.
            if (string.IsNullOrWhiteSpace(modId)) return false;
            lock (Gate)
            {
                string key = capability.ToString();
                // Also replaces a null list left by a hand-edited file.
                if (!_doc.capabilities.TryGetValue(key, out List<Entry> entries) || entries == null)
                    _doc.capabilities[key] = entries = new List<Entry>();
                Entry e = entries.FirstOrDefault(x => string.Equals(x.providerModId, modId, StringComparison.OrdinalIgnoreCase));
                if (e == null)
                {
                    // A new entry starts enabled with no priority, so SetPriority alone never
                    // disables a provider.
                    e = new Entry { providerModId = modId };
                    entries.Add(e);
                }
                edit(e);
            }
            // Called outside the lock. Save re-serializes the whole document, so a concurrent edit
            // may be included in this write.
            return Save();
        }

        /// <summary>
        /// Crash-safe persist: write a temp file beside the real one, then replace the real one.
        ///
        ///  • No data loss. <see cref="File.Replace"/> swaps in one step, so the real overrides
        ///    file is always a complete document — even if the game is killed mid-save.
        ///
        ///  • Never overwrites the user's file with a partial write. The temp is written
        ///    FIRST; if the disk is full / read-only / locked, <see cref="File.WriteAllText"/> on the
        ///    temp throws and we skip the swap entirely — the previous overrides on disk stay untouched.
        ///
        /// Best-effort overall: Save() NEVER throws. A failed write leaves the in-memory registry as
        /// the source of truth for this session and the PREVIOUS overrides file intact on disk.
        /// Failure is logged, non-fatal — shipped capability defaults remain the floor.
        /// </summary>
        // One save at a time, so two callers never share the temp file and the newest snapshot is written last.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool Save()
        {
            string path;
            string json;
            lock (Gate)
            {
                // Here true means nothing failed, not that a file was written.
                if (_path == null) return true; // nothing loaded yet — nothing to persist
                // Without the write-lock another instance owns the file: keep the change in memory only.
                if (!OverridesLock.Held) { AshLog.Warn($"[broker] {FileName} not saved — this session is READ-ONLY (no write-lock); the change applies to THIS SESSION ONLY."); return false; }
                path = _path;
                // Serialized under the lock, so the written JSON is one consistent state of the
                // document.
                json = JsonSerializer.Serialize(_doc, JsonOpts);
            }

            // The same directory keeps the temp on the target's volume, which File.Replace
            // requires. The fixed name means a stale temp from an earlier failed save is
            // overwritten.
            string tmp = path + ".tmp";
            try
            {
                File.WriteAllText(tmp, json);

                // Bounded retry-on-locked: on Windows the final swap can fail transiently while another
                // process still holds a handle. Replace the overrides file ONLY after the temp is written.
                Exception last = null;
                // Every failed attempt sleeps, including the last, so a swap that keeps failing
                // costs about 200 ms.
                for (int attempt = 0; attempt < SwapAttempts; attempt++)
                {
                    try
                    {
                        // If the file appears between this check and Move, Move throws IOException
                        // and the next attempt takes the Replace branch.
                        if (File.Exists(path))
                        {
                            // Same-volume swap: the real file is never empty/partial and never
                            // deleted while a reader may be mid-read (see Load).
                            File.Replace(tmp, path, null);
                        }
                        else
                        {
                            // First save, nothing to preserve: a plain rename can't half-overwrite.
                            File.Move(tmp, path);
                        }
                        return true;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        // Only IO and access errors are retried. Anything else goes straight to
                        // the outer catch.
                        last = e;
                        System.Threading.Thread.Sleep(SwapRetryMs);
                    }
                }

                // An exhausted retry must land in the SAME catch as the write failure below,
                // so Save() never throws.
                throw last ?? new IOException("swap failed");
            }
            catch (Exception ex)
            {
                // Best-effort: a write failure (read-only mods folder, locked file, transient I/O)
                // must not throw into the caller. Report failure; the in-memory registry
                // stays as the truth for this launch; previous on-disk overrides survive.
                AshLog.Error(
                    $"[broker] failed writing {FileName} [{ex.GetType().Name}] — change applies to THIS SESSION ONLY; previous overrides on disk are intact",
                    ex);
                // A cleanup failure is swallowed, so Save still returns false instead of throwing.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* leave tmp behind; harmless */ }
                return false;
            }
        }

        /// <summary>Opens a file for reading while permitting concurrent writers and the
        /// File.Replace swap in <see cref="Save"/>. ReadWrite+Delete sharing keeps the replace
        /// deterministic.</summary>
        public static FileStream OpenForShare(string path)
            => new FileStream(path, FileMode.Open, FileAccess.Read,
                              FileShare.ReadWrite | FileShare.Delete);

        /// <summary>
        /// Indented so players can read and edit the file by hand.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>On-disk override document: capability key → override entries, keyed by capability id string.</summary>
        private sealed class Doc
        {
            /// <summary>
            /// Written on every save. Load does not check it.
            /// </summary>
            public int format { get; set; } = Format;
            public Dictionary<string, List<Entry>> capabilities { get; set; } = new Dictionary<string, List<Entry>>();
        }

        /// <summary>
        /// One provider's user overrides on one capability. An absent field means "leave the provider
        /// alone" (keeps its shipped priority, stays enabled), so a user writes ONLY what they want to change.
        /// </summary>
        public sealed class Entry
        {
            /// <summary>Mod id whose provider this overrides (case-insensitive, e.g. "author.mod").</summary>
            public string providerModId { get; set; }

            /// <summary>If set, replaces the provider's order (higher wins). Use a number above the
            /// loader default 0 to put a mod ahead of the core default (e.g. prio 5).</summary>
            public int? effectivePriority { get; set; }

            /// <summary>True = provider participates in resolution; false skips THIS provider entirely
            /// (the chain continues). Default true.</summary>
            public bool enabled { get; set; } = true;
        }
    }
}
