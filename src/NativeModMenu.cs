using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Publishes the loaded mod set into the game's own native Mods dialog, and
    /// lets the tick state of that dialog decide what actually runs.
    /// </summary>
    /// <remarks>
    /// The game reads its mod lists from user://ModOrder.xml and user://ActiveMods.xml
    /// and gets a mod's name, author and version from the About.xml in its folder.
    /// We write a stub About.xml for every loader mod, merge our entries into both
    /// lists, and leave ticking and reordering to the game. The lists name FOLDERS,
    /// not mod ids, so every entry is keyed by <see cref="DialogKey"/>.
    ///
    /// The game resets both lists when any mod fails to load, so we keep a copy in
    /// our own directory and put it back when ActiveMods.xml is gone.
    /// </remarks>
    internal static class NativeModMenu
    {
        private const string AboutFile = "About.xml";
        private const string OrderFile = "ModOrder.xml";
        private const string ActiveFile = "ActiveMods.xml";
        private const string SeededFile = "ashloader.nativeseed.txt";

        private static string _modsDir;      // res://Mods
        private static string _userDir;      // user://
        private static bool _available;
        private static bool _activeFilePresent;
        private static string _loaderRoot;
        private const string OrderBackupFile = "ashloader.modorder.bak";
        private const string ActiveBackupFile = "ashloader.activemods.bak";
        private static bool _tickStateKnown;

        /// <summary>Test seam: redirects SeedPath.</summary>
        internal static string SeedPathOverride;

        private const char RootSeparator = '|';

        // Folder names we have written. These are the ONLY entries this class is
        // ever allowed to delete — a user ticks mods that predate us and must keep
        // doing so. Persisted so a mod that is later removed from disk can have its
        // stub retired on the next launch.
        private static List<string> _seeded = new List<string>();

        // Roots the seeds were written under, keyed OrdinalIgnoreCase by folder name.
        // Populated by ReadSeeded() at boot, consumed by Retire(), and extended by
        // WriteSeeded(). A missing key means a seed entry without a recorded root,
        // which is never treated as belonging to this run's root.
        private static Dictionary<string, string> _seededRoots =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static bool Available => _available;

        public static void Load(string loaderRoot)
        {
            try
            {
                var resDir = GlobalizePath("res://");
                var userDir = GlobalizePath("user://");
                if (resDir == null || userDir == null)
                {
                    AshLog.Info("Native mod menu: this build has no user://-resolvable mod system — integration off.");
                    return;
                }
                LoadFrom(Path.Combine(resDir, "Mods"), userDir, loaderRoot);
            }
            catch (Exception e)
            {
                AshLog.Error("Native mod menu: could not read native mod state", e);
            }
        }

        internal static void LoadFrom(string modsDir, string userDir, string loaderRoot)
        {
            try
            {
                _modsDir = modsDir;
                _userDir = userDir;
                _loaderRoot = loaderRoot;
                var activePath = Path.Combine(userDir, ActiveFile);
                _activeFilePresent = File.Exists(activePath);
                _order = ReadList(Path.Combine(userDir, OrderFile), "ModOrder");
                _active = ReadList(activePath, "ActiveMods");
                _seeded = ReadSeeded();
                _available = true;
                // Tick state is trusted only when ActiveMods.xml existed at load or RestoreLists
                // put back our copy; otherwise ResolveEnabled falls back to each mod.json.
                _tickStateKnown = _activeFilePresent;
                // Runs after ReadSeeded so the warning can tell whether we had seeded anything
                // before the lists vanished.
                if (!_activeFilePresent)
                    RestoreLists();
                AshLog.Info($"Native mod menu: {_order.Count} listed by the game, {_active.Count} ticked, " +
                            $"{_seeded.Count} previously seeded by us.");
            }
            catch (Exception e)
            {
                AshLog.Error("Native mod menu: could not read native mod state", e);
            }
        }

        private static void RestoreLists()
        {
            try
            {
                // With no backup yet, _tickStateKnown stays false and every mod is enabled by its
                // manifest for this run.
                if (!File.Exists(ActiveBackupPath))
                {
                    if (_seeded.Count > 0)
                        AshLog.Warn("Native mod menu: ActiveMods.xml is gone and we have no copy of it " +
                                    "yet. The game resets both of its mod lists when any mod fails to " +
                                    "load. Falling back to each mod.json for now; a copy is kept from " +
                                    "this run onward.");
                    return;
                }
                var active = ReadList(ActiveBackupPath, "ActiveMods");
                _active = active;
                // The order list is restored only when the game's own copy came back empty, so an
                // order the game kept is never overwritten by an older backup.
                if (_order.Count == 0 && File.Exists(OrderBackupPath))
                    _order = ReadList(OrderBackupPath, "ModOrder");
                _tickStateKnown = true;
                AshLog.Warn($"Native mod menu: ActiveMods.xml was GONE — the game resets both of its mod lists " +
                            $"when any mod fails to load. Restored {active.Count} ticked mod(s) and {_order.Count} " +
                            $"listed mod(s) from our own copy, so nobody has to re-tick anything. " +
                            $"Check the game's log for the mod that failed to load.");
            }
            catch (Exception e)
            {
                AshLog.Error("Native mod menu: could not restore the mod lists", e);
            }
        }

        private static void BackupLists(List<string> order, List<string> active)
        {
            try
            {
                WriteList(OrderBackupPath, "ModOrder", order);
                WriteList(ActiveBackupPath, "ActiveMods", active);
            }
            catch (Exception e)
            {
                AshLog.Error("Native mod menu: could not back up the mod lists", e);
            }
        }

        private static string OrderBackupPath => Path.Combine(StateDir, OrderBackupFile);

        private static string ActiveBackupPath => Path.Combine(StateDir, ActiveBackupFile);

        private static string SeedPath =>
            SeedPathOverride ?? Path.Combine(Path.GetDirectoryName(typeof(NativeModMenu).Assembly.Location)
                                             ?? ".", SeededFile);

        // Named rather than inlined, so the test seam redirects the backup writes
        // along with SeedPath.
        private static string StateDir => Path.GetDirectoryName(SeedPath) ?? ".";

        private static List<string> ReadSeeded()
        {
            // Reset before reading, so roots from a previous load never attach to a freshly read
            // seed list.
            _seededRoots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(SeedPath)) return new List<string>();
                var list = new List<string>();
                foreach (var raw in File.ReadAllLines(SeedPath))
                {
                    var id = raw.Trim();
                    // Blank lines and lines starting with '#' are skipped. For example,
                    // "Foo|C:\Mods" gives key "Foo" with root "C:\Mods", and "Foo|" gives key
                    // "Foo" with no root.
                    if (id.Length == 0 || id.StartsWith("#", StringComparison.Ordinal)) continue;
                    // Each line is "<id>" or "<id>|<root>".
                    int sep = id.IndexOf(RootSeparator);
                    var key = sep < 0 ? id : id.Substring(0, sep).Trim();
                    if (key.Length == 0) continue;
                    list.Add(key);
                    if (sep >= 0)
                    {
                        var r = id.Substring(sep + 1).Trim();
                        // An empty root means "no recorded root".
                        if (r.Length > 0) _seededRoots[key] = r;
                    }
                }
                return list;
            }
            catch { return new List<string>(); }
        }

        private static void WriteSeeded(IEnumerable<string> ids)
        {
            try
            {
                // This merges into the existing seeds rather than replacing them, so stubs from
                // other roots or earlier runs stay recorded and remain eligible for later
                // retirement.
                var set = new List<string>(_seeded);
                foreach (var id in ids)
                {
                    if (!set.Contains(id, StringComparer.OrdinalIgnoreCase)) set.Add(id);
                    // Attribute every id this write asserts to this run's root.
                    if (!string.IsNullOrEmpty(_loaderRoot)) _seededRoots[id] = _loaderRoot;
                }
                File.WriteAllLines(SeedPath, set.Select(k =>
                    _seededRoots.TryGetValue(k, out var r) && !string.IsNullOrEmpty(r)
                        ? k + RootSeparator + r
                        : k));
                // The in-memory list is replaced only after the file write succeeds, so a failed
                // write leaves memory matching the old file.
                _seeded = set;
            }
            catch (Exception e) { AshLog.Error("Native mod menu: could not record seeded mods", e); }
        }

        private static readonly string[] OsLitter = new[] { "desktop.ini", "Thumbs.db", ".DS_Store" };

        private static bool IsEmptyStub(string dir)
        {
            try
            {
                // OS metadata files are ignored, so a folder holding only About.xml and, say,
                // Thumbs.db still counts as an empty stub.
                var present = Directory.GetFileSystemEntries(dir).Select(Path.GetFileName)
                                       .Where(n => !OsLitter.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
                // Any other file, or an About.xml missing altogether, means the folder is not
                // deleted. Errors also answer false, so an unreadable folder is kept.
                return present.Count == 1 && string.Equals(present[0], AboutFile, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Do these two paths name the same directory once normalised?
        /// Empty or unresolvable on EITHER side answers false, the retire-nothing direction.
        /// </summary>
        private static bool SameRoot(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Retire stubs we made for mods that are no longer installed, so the dialog
        /// does not keep listing them.
        ///
        /// Only seeds recorded under THIS run's root are candidates; an entry with no
        /// recorded root, or one from another root, stays listed but is never deleted.
        /// A directory that is already absent is simply retired; anything that is not
        /// an EMPTY stub is never deleted.
        /// </summary>
        private static List<string> Retire(HashSet<string> current, int discoveredCount)
        {
            var retired = new List<string>();
            // An empty publish is treated as a bad discovery, not as every mod being uninstalled,
            // so nothing is retired.
            if (discoveredCount == 0) return retired;

            // A seed holding another install's root is skipped here even while its
            // directory is absent, so one install never deletes another's stubs.
            var eligible = _seeded.Where(k =>
                _seededRoots.TryGetValue(k, out var sr) && SameRoot(sr, _loaderRoot)).ToList();
            var skipped = _seeded.Count - eligible.Count;
            if (skipped > 0)
                AshLog.Info($"Native mod menu: {eligible.Count} of {_seeded.Count} seeded mod(s) belong to this mods " +
                            $"root; {skipped} are recorded against another root or not yet attributed, and " +
                            $"are not candidates for retirement.");
            var vanished = eligible.Where(k => !current.Contains(k)).ToList();
            if (vanished.Count == 0) return retired;

            // A mod directory that fails to resolve this pass will look deleted. Then
            // every seeded mod "vanished" at once — that is a bad mods root, not a
            // pile of uninstalls. Refuse to retire in bulk rather than trust it.
            if (vanished.Count > eligible.Count / 2 && vanished.Count > 1)
            {
                AshLog.Warn($"Native mod menu: {vanished.Count} of this root's {eligible.Count} seeded mod(s) look " +
                            $"gone in one pass. That is more likely a bad mods root than a real uninstall, " +
                            $"so nothing is being retired. Stubs are harmless; deleting the wrong ones is not.");
                return retired;
            }

            foreach (var id in vanished)
            {
                try
                {
                    var dir = Path.Combine(_modsDir, id);
                    // A folder the user already deleted is counted as retired, so its entries are
                    // dropped from both lists.
                    if (!Directory.Exists(dir)) { retired.Add(id); continue; }   // already gone
                    // A non-empty folder stays on disk and is not returned, so it keeps its list
                    // entries and its seed record.
                    if (!IsEmptyStub(dir)) continue;                             // never delete real content
                    Directory.Delete(dir, recursive: true);
                    retired.Add(id);
                }
                catch (Exception e)
                {
                    AshLog.Error("Native mod menu: could not retire stub '" + id + "'", e);
                }
            }
            return retired;
        }

        // ---------------------------------------------------------------
        // State
        // ---------------------------------------------------------------

        /// <summary>
        /// The game's own lists as read by <see cref="LoadFrom"/>. Publish keeps every
        /// entry we did not write rather than replacing them, so the mods a user
        /// brought with them keep their order and their ticks.
        /// </summary>
        private static List<string> _order = new List<string>();
        private static List<string> _active = new List<string>();

        // Keyed by mod id; value is the human-readable reason the mod was excluded
        // (same string we show in the dialog label). Keep this dictionary
        // OrdinalIgnoreCase so differing case cannot hide an exclusion.
        private static readonly Dictionary<string, string> _excluded =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Called when the boot-time validators reject a mod, so the Mods dialog can
        /// surface the exclusion with a human-readable reason instead of silently
        /// omitting the entry. Safe to call before or after Publish.
        /// </summary>
        public static void NoteExcluded(string modId, string reason)
        {
            if (string.IsNullOrWhiteSpace(modId)) return;
            _excluded[modId] = reason ?? "excluded";
        }

        // ---- Test hooks ---------------------------------------------------
        // Internal so the test project can exercise exclusion bookkeeping and the
        // rename formatter without standing up the full reflection path.

        /// <summary>
        /// Clear the exclusion map. Tests call this in setup so they can assert
        /// empty-state invariants regardless of what an earlier test poked in.
        /// </summary>
        internal static void ClearExclusionsForTests() => _excluded.Clear();

        /// <summary>True if <paramref name="id"/> has been noted as excluded.</summary>
        internal static bool IsExcludedForTests(string id) => id != null && _excluded.ContainsKey(id);

        /// <summary>The stored reason string for <paramref name="id"/>, or null.</summary>
        internal static string ExclusionReasonForTests(string id) =>
            id != null && _excluded.TryGetValue(id, out var r) ? r : null;

        /// <summary>Run the rename formatter directly, without going through About.xml.</summary>
        internal static string DisplayNameForTests(string id, string name)
            => DisplayName(id, name);

        /// <summary>
        /// About.xml is how a mod's name, author and version get onto the Mods dialog.
        /// </summary>
        private static string About(string name, string author, string version)
        {
            return "<ModInfo>" +
                   "<Name>"        + Escape(name ?? "")                                         + "</Name>" +
                   "<Author>"      + Escape(string.IsNullOrWhiteSpace(author)  ? "Unknown" : author)  + "</Author>" +
                   "<ModVersion>"  + Escape(string.IsNullOrWhiteSpace(version) ? "" : version)  + "</ModVersion>" +
                   "<GameVersion></GameVersion>" +
                   "</ModInfo>";
        }

        private static string DisplayName(string id, string name)
        {
            // Only mods noted through NoteExcluded get a prefix. For example, reason "sdk-missing:
            // not linked" turns name "Foo" into "[NOT LOADED: sdk-missing] Foo".
            if (id == null || !_excluded.TryGetValue(id, out var reason)) return name;
            // The reason string shapes vary ("sdk-missing: Cosmica", "sdk-missing:
            // not linked", "code-root-outside-mods: ..."); surface only the tag,
            // which is what a player needs to triage and is stable as a tag.
            var tag = reason ?? "";
            int colon = tag.IndexOf(':');
            // Requiring colon > 0 means a reason that starts with ':' is shown whole instead of as
            // an empty tag.
            if (colon > 0) tag = tag.Substring(0, colon);
            return "[NOT LOADED: " + tag + "] " + name;
        }

        private static string Escape(string s)
        {
            // '&' must be replaced first, or the '&' in "&lt;" would be escaped a second time.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        // ---------------------------------------------------------------
        // Semantics
        // ---------------------------------------------------------------

        public static bool ResolveEnabled(string modId, string modDir, bool manifestEnabled)
        {
            // Both early returns keep mod.json in charge whenever the game's lists were never read
            // or could not be restored.
            if (!_available) return manifestEnabled;                 // never read the lists
            if (!_tickStateKnown) return manifestEnabled;            // nothing stands in for it
            var key = DialogKey(modId, modDir);

            // Trust the tick state only for mods WE seeded. A mod we have never
            // published has no entry of ours in the dialog, so mod.json decides.
            if (!_seeded.Contains(key, StringComparer.OrdinalIgnoreCase)) return manifestEnabled;

            var ticked = _active.Contains(key, StringComparer.OrdinalIgnoreCase);
            if (ticked != manifestEnabled)
                AshLog.Info($"Native mod menu: '{modId}' is {(ticked ? "ticked" : "unticked")} in the game's Mods " +
                            $"dialog — honouring that over mod.json (enabled={manifestEnabled}).");
            return ticked;
        }

        // ---------------------------------------------------------------
        // Publishing
        // ---------------------------------------------------------------

        public static void Publish(IEnumerable<(string Id, string Name, string Author, string Version, string Dir, bool Ticked)> mods)
        {
            if (!_available) return;
            try
            {
                // The input is materialised once because it is walked several times below.
                var snapshot = mods.ToList();
                Directory.CreateDirectory(_modsDir);

                foreach (var mod in snapshot)
                {
                    // A mod living directly in the mods folder gets its About.xml written into its
                    // own folder. Any other mod gets a stub folder named from its sanitised id.
                    var stubDir = IsInsideModsDir(mod.Dir) ? mod.Dir : Path.Combine(_modsDir, SafeDirName(mod.Id));
                    Directory.CreateDirectory(stubDir);
                    // Name + Version from the manifest, so the row reads as the mod
                    // itself rather than a folder id plus greyed-out placeholder text.
                    File.WriteAllText(Path.Combine(stubDir, AboutFile), About(DisplayName(mod.Id, mod.Name), mod.Author, mod.Version));
                }

                // Start from the game's lists and change only the entries we own. A
                // user's tick, a user's order, and anyone else's mod all survive.
                var ours = new HashSet<string>(snapshot.Select(m => DialogKey(m.Id, m.Dir)), StringComparer.OrdinalIgnoreCase);
                // Our entries are removed and then appended again, so our mods move to the end of
                // the order each publish while everyone else's keep their place.
                var order = _order.Where(o => !ours.Contains(o)).ToList();
                var active = _active.Where(a => !ours.Contains(a)).ToList();
                foreach (var mod in snapshot)
                {
                    var key = DialogKey(mod.Id, mod.Dir);
                    order.Add(key);
                    // Ticks come from the caller, which can overwrite a user's untick in the
                    // dialog unless the caller passed the value from ResolveEnabled.
                    if (mod.Ticked) active.Add(key);
                }

                // Retire runs after the new lists are built but before they are written, so
                // entries for deleted stubs never reach disk.
                var retired = Retire(ours, snapshot.Count);
                if (retired.Count > 0)
                {
                    order.RemoveAll(o => retired.Contains(o, StringComparer.OrdinalIgnoreCase));
                    active.RemoveAll(a => retired.Contains(a, StringComparer.OrdinalIgnoreCase));
                    _seeded = _seeded.Where(s => !retired.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList();
                    AshLog.Info($"Native mod menu: retired {retired.Count} stub(s) for mods that are no longer " +
                                $"installed: {string.Join(", ", retired)}.");
                }

                WriteList(Path.Combine(_userDir, OrderFile),  "ModOrder",  order);
                WriteList(Path.Combine(_userDir, ActiveFile), "ActiveMods", active);
                // The backup is taken from the lists as written, which is what RestoreLists puts
                // back after the game resets them.
                BackupLists(order, active);

                // Seeds are recorded last, so a failure earlier in the publish never marks a mod
                // as ours.
                WriteSeeded(snapshot.Select(m => DialogKey(m.Id, m.Dir)));
                AshLog.Info($"Native mod menu: published {snapshot.Count} mod(s) to the game's Mods dialog " +
                            $"({snapshot.Count(m => m.Ticked)} ticked).");
            }
            catch (Exception ex) { AshLog.Error("Native mod menu: could not publish mods", ex); }
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        /// <summary>
        /// The folder name the game lists a mod under: its own folder when it lives
        /// directly in the mods directory, otherwise its sanitised id.
        /// </summary>
        private static string DialogKey(string modId, string modDir)
        {
            if (!IsInsideModsDir(modDir)) return SafeDirName(modId);
            // Only the primary separator is trimmed here, which matches IsInsideModsDir.
            return Path.GetFileName(modDir.TrimEnd(Path.DirectorySeparatorChar));
        }

        private static bool IsInsideModsDir(string modDir)
        {
            try
            {
                if (string.IsNullOrEmpty(modDir) || string.IsNullOrEmpty(_modsDir)) return false;
                var parent = Path.GetDirectoryName(Path.GetFullPath(modDir.TrimEnd(Path.DirectorySeparatorChar)));
                return string.Equals(parent?.TrimEnd(Path.DirectorySeparatorChar),
                                     Path.GetFullPath(_modsDir).TrimEnd(Path.DirectorySeparatorChar),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// True for a directory that looks like one of our stubs: it holds About.xml
        /// but no mod.json, no Assemblies folder and no Decs folder.
        /// </summary>
        public static bool IsStubDirectory(string dir)
        {
            try
            {
                return File.Exists(Path.Combine(dir, AboutFile)) &&
                       !File.Exists(Path.Combine(dir, "mod.json")) &&
                       !Directory.Exists(Path.Combine(dir, "Assemblies")) &&
                       !Directory.Exists(Path.Combine(dir, "Decs"));
            }
            catch { return false; }
        }

        /// <summary>
        /// Sanitise a mod id for use as a directory name.
        /// </summary>
        private static string SafeDirName(string id)
        {
            var sb = new StringBuilder();
            foreach (var c in id ?? "")
            {
                // Each invalid filename character becomes '_', and a null or empty id becomes
                // "unknown". Different ids can therefore share one folder name.
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_');
            }
            return sb.Length > 0 ? sb.ToString() : "unknown";
        }

        private static string GlobalizePath(string path)
        {
            try
            {
                // Godot is reached through reflection, so this returns null when GodotSharp is not
                // loaded, and Load then turns the integration off.
                var ps = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "GodotSharp", StringComparison.OrdinalIgnoreCase))
                    ?.GetType("Godot.ProjectSettings");
                return ps?.GetMethod("GlobalizePath", BindingFlags.Static | BindingFlags.Public,
                                     null, new[] { typeof(string) }, null)
                         ?.Invoke(null, new object[] { path }) as string;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------
        // XML helpers.
        //
        // Hand-rolled: each list is <Root><li>NAME</li>...</Root>, and an empty
        // list is written as a self-closing <Root />.
        // ---------------------------------------------------------------

        private static List<string> ReadList(string path, string root)
        {
            var items = new List<string>();
            try
            {
                if (!File.Exists(path)) return items;
                var content = File.ReadAllText(path);
                var i = 0;
                while (true)
                {
                    // The search only scans for <li> pairs and ignores the root name. An
                    // unterminated <li> stops the read and keeps the items found so far.
                    var start = content.IndexOf("<li>", i, StringComparison.Ordinal);
                    if (start < 0) break;
                    var end = content.IndexOf("</li>", start, StringComparison.Ordinal);
                    if (end < 0) break;
                    // The 4 and 5 offsets are the lengths of "<li>" and "</li>".
                    items.Add(Unescape(content.Substring(start + 4, end - start - 4).Trim()));
                    i = end + 5;
                }
            }
            catch (Exception ex)
            {
                AshLog.Error("Native mod menu: could not read " + root, ex);
            }
            return items;
        }

        private static void WriteList(string path, string root, List<string> items)
        {
            var sb = new StringBuilder();
            // An empty list is still written as a self-closing root, so the file exists, and an
            // existing empty ActiveMods.xml does not trigger a restore.
            if (items.Count == 0) sb.Append('<').Append(root).Append(" />");
            else
            {
                sb.Append('<').Append(root).Append('>');
                foreach (var name in items) sb.Append("<li>").Append(Escape(name)).Append("</li>");
                sb.Append("</").Append(root).Append('>');
            }
            File.WriteAllText(path, sb.ToString());
        }

        private static string Unescape(string s) => s
            .Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
    }
}
