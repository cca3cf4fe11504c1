using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RenriMex.ModLoader
{
    public enum SettingKind { Toggle, Slider, Choice }

    /// <summary>
    /// One user-visible knob.  Holds the value ITSELF rather than publishing it
    /// through a setter: the owning mod reads <see cref="Value"/>/<see cref="Bool"/>/
    /// <see cref="Number"/>/<see cref="Index"/> whenever it needs it.  Edits are
    /// committed through <see cref="ModSettings.Apply"/>.
    /// </summary>
    public sealed class ModSetting
    {
        public string ModId   { get; internal set; }
        public string Key     { get; internal set; }
        public string Label   { get; internal set; }
        public string Tooltip { get; internal set; }
        public SettingKind Kind { get; internal set; }

        /// <summary>bool / double / int, per <see cref="Kind"/>.</summary>
        public object Default { get; internal set; }

        // Slider bounds + "stored as a whole number".
        public double Min  { get; internal set; }
        public double Max  { get; internal set; }
        public bool   Integral { get; internal set; }

        /// <summary>Choice options.  <see cref="Index"/> is a POSITION in this array.</summary>
        public string[] Options { get; internal set; }

        // -------- the live value ----------
        private object _value;
        /// <summary>The CURRENT value.  Defaults to <see cref="Default"/>.</summary>
        public object Value { get { return _value ?? Default; } internal set { _value = value; } }

        /// <summary>Typed reads that tolerate a mismatched <see cref="Kind"/>
        /// rather than throwing.</summary>
        public bool   Bool    { get { return Value is bool b ? b : (Default is bool d && d); } }
        /// <summary>
        /// A Value stored as an int or any non-double falls through to the Default, then to 0.0.
        /// </summary>
        public double Number  { get { return Value is double v ? v : (Default is double d ? d : 0.0); } }
        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public int    Int     { get { return (int)Math.Round(Number); } }
        public int    Index   { get { return Value is int i ? i : (Default is int d ? d : 0); } }

        /// <summary>The chosen <see cref="Options"/> entry.  "" when out of range.</summary>
        public string Selected { get { int i = Index; return Options != null && i >= 0 && i < Options.Length ? Options[i] : ""; } }

        /// <summary>Fired once an edit has actually been committed and persisted to
        /// disk.</summary>
        public Action OnChanged { get; internal set; }
    }

    /// <summary>
    /// The settings registry.  All access is guarded by one lock, so mods may
    /// register from any thread; values are persisted to a key=value file.
    /// </summary>
    public static class ModSettings
    {
        private static readonly List<ModSetting> _all = new List<ModSetting>();
        private static readonly object Gate = new object();
        private static string _path;
        private static bool _loaded;
        private static Dictionary<string, string> _stored
            = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Point the store at a file BEFORE any mod registers, so a freshly
        /// registered setting is seeded from disk instead of reverting.  Re-pointing
        /// reloads and RE-APPLIES every registered value.</summary>
        public static void UseFile(string path)
        {
            lock (Gate)
            {
                _path = path;
                _loaded = false;
                LoadLocked();
                // _loaded is reset first so LoadLocked reads the new file; entries from the old
                // file stay in _stored unless the new file overwrites them.
                foreach (var s in _all) ApplyStoredLocked(s);
            }
        }

        /// <summary>Register a setting, seeding it from the store if it already holds
        /// a value.  Idempotent on ModId+Key: a re-register REPLACES.</summary>
        public static ModSetting Register(ModSetting s)
        {
            if (s == null || string.IsNullOrEmpty(s.Key) || string.IsNullOrEmpty(s.ModId)) return s;
            lock (Gate)
            {
                // Replacement matches ModId and Key ordinally and case-sensitively, unlike the
                // case-insensitive keys in ModSaveData.
                _all.RemoveAll(x => x.ModId == s.ModId && x.Key == s.Key);
                _all.Add(s);
                // LoadLocked runs at most once per path, so this is a cheap no-op after the first
                // registration.
                LoadLocked();
                ApplyStoredLocked(s);
            }
            return s;
        }

        /// <summary>Every registered setting, every mod.  Snapshot — safe to
        /// enumerate while another thread registers.</summary>
        public static ModSetting[] Settings { get { lock (Gate) return _all.ToArray(); } }

        /// <summary>A friendly display name for a mod.  Unnamed mods fall back to
        /// their id.  Later registrations win.</summary>
        public static void RegisterModName(string modId, string name)
        {
            if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(name)) return;
            lock (Gate) { _names[modId] = name; }
        }

        /// <summary>The registered display name for a mod id, else the id itself.</summary>
        public static string DisplayName(string modId)
        {
            if (string.IsNullOrEmpty(modId)) return "";
            lock (Gate) { return _names.TryGetValue(modId, out string n) ? n : modId; }
        }

        /// <summary>Mods that have at least one setting, in registration order.</summary>
        public static string[] ModsWithSettings
        {
            get { lock (Gate) return _all.Select(s => s.ModId).Distinct(StringComparer.Ordinal).ToArray(); }
        }

        /// <summary>The settings belonging to one mod, in registration order.</summary>
        public static ModSetting[] For(string modId)
        {
            lock (Gate) return _all.Where(s => string.Equals(s.ModId, modId, StringComparison.Ordinal)).ToArray();
        }

        /// <summary>
        /// Confirm a batch of pending edits: write them into the store, persist the
        /// whole file, and THEN notify the changed settings.  Persisting before
        /// notifying means an <see cref="ModSetting.OnChanged"/> handler that reloads
        /// from its own file still sees the new value.
        /// </summary>
        public static void Apply(IDictionary<ModSetting, object> edits)
        {
            if (edits == null || edits.Count == 0) return;
            var changed = new List<ModSetting>();
            lock (Gate)
            {
                foreach (var kv in edits)
                {
                    ModSetting s = kv.Key;
                    // Equals compares boxed values, so an edit to the current value is skipped: no
                    // store write, no save, no OnChanged.
                    if (s == null || Equals(s.Value, kv.Value)) continue;
                    // Values committed here are not clamped or range-checked; only values seeded
                    // from disk are.
                    s.Value = kv.Value;
                    _stored[StoreKey(s)] = Serialize(s);
                    changed.Add(s);
                }
                if (changed.Count == 0) return;
                // The file is written once per batch rather than once per setting, and not at all
                // when nothing changed.
                SaveLocked();
            }
            // Notifications run outside the lock so an OnChanged handler may call back into
            // ModSettings.
            foreach (ModSetting s in changed)
            {
                AshLog.Info($"[settings] {s.ModId}/{s.Key} = {Serialize(s)}");
                if (s.OnChanged != null) ModFault.SafeInvoke(s.ModId, s.OnChanged, "setting-changed:" + s.Key);
            }
        }

        /// <summary>Revert one mod's settings to their registered defaults.</summary>
        public static void ResetToDefaults(string modId)
        {
            var edits = new Dictionary<ModSetting, object>();
            // Going through Apply means only settings that differ from their default get notified
            // and persisted.
            foreach (ModSetting s in For(modId)) edits[s] = s.Default;
            Apply(edits);
        }

        /// <summary>
        /// "/" joins the parts, so a mod id containing "/" can produce the same key as a different
        /// id and key pair.
        /// </summary>
        private static string StoreKey(ModSetting s) { return s.ModId + "/" + s.Key; }

        private static string Serialize(ModSetting s)
        {
            switch (s.Kind)
            {
                case SettingKind.Toggle: return s.Bool ? "true" : "false";
                // "R" with the invariant culture writes a round-trippable value with a "."
                // separator, matching the invariant parse in ApplyStoredLocked.
                case SettingKind.Slider: return s.Number.ToString("R", CultureInfo.InvariantCulture);
                case SettingKind.Choice: return s.Index.ToString(CultureInfo.InvariantCulture);
                default:                 return "";
            }
        }

        /// <summary>Seed one setting from the store, type-checked by ITS kind
        /// (sliders are clamped to their range, choices to their option count).
        /// A stored line that does not parse is skipped — it simply stays on its
        /// registered default.</summary>
        private static void ApplyStoredLocked(ModSetting s)
        {
            if (!_stored.TryGetValue(StoreKey(s), out string raw) || raw == null) return;
            try
            {
                switch (s.Kind)
                {
                    case SettingKind.Toggle:
                        if (bool.TryParse(raw, out bool b)) s.Value = b;
                        break;
                    case SettingKind.Slider:
                        if (double.TryParse(raw, NumberStyles.Float,
                                            CultureInfo.InvariantCulture, out double d))
                            s.Value = Math.Clamp(s.Integral ? Math.Round(d) : d, s.Min, s.Max);
                        break;
                    case SettingKind.Choice:
                        if (int.TryParse(raw, NumberStyles.Integer,
                                         CultureInfo.InvariantCulture, out int i)
                            && s.Options != null && i >= 0 && i < s.Options.Length)
                            s.Value = i;
                        break;
                }
            }
            catch { }
        }

        // -------- persistence ----------
        private static void LoadLocked()
        {
            if (_loaded || string.IsNullOrEmpty(_path)) return;
            // The flag is set before reading, so a missing or unreadable file is not retried until
            // UseFile points at a path again.
            _loaded = true;
            try
            {
                if (!File.Exists(_path)) return;
                foreach (string line in File.ReadAllLines(_path))
                {
                    string t = line?.Trim();
                    if (string.IsNullOrEmpty(t) || t.StartsWith("#", StringComparison.Ordinal)) continue;
                    int eq = t.IndexOf('=');
                    // A line starting with "=" has an empty key and is skipped; only the first "="
                    // splits, so a value may itself contain "=".
                    if (eq <= 0) continue;
                    // A later duplicate key in the file overwrites an earlier one.
                    _stored[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                }
                AshLog.Info($"[settings] loaded {_stored.Count} value(s) from {_path}");
            }
            catch (Exception e) { AshLog.Warn("[settings] could not read " + _path + ": " + e.Message); }
        }

        private static void SaveLocked()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# RenriMex mod settings. Managed by the game's ESC ▸ Mod Settings screen;");
                sb.AppendLine("# safe to edit by hand — an unreadable line is ignored, not fatal.");
                // Ordinal ordering gives the same line order on every save, whatever the insertion
                // order.
                foreach (var kv in _stored.OrderBy(k => k.Key, StringComparer.Ordinal))
                    sb.Append(kv.Key).Append('=').AppendLine(kv.Value);
                // Write-then-swap: a crash mid-write must never leave a half file that
                // then throws away every stored value.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                // File.Replace needs the destination to exist, so a first save moves the temp file
                // into place instead.
                if (File.Exists(_path)) File.Replace(tmp, _path, null);
                else                    File.Move(tmp, _path);
            }
            catch (Exception e) { AshLog.Warn("[settings] could not write " + _path + ": " + e.Message); }
        }
    }
}
