/*
 * Parses a manifest JSON string and adds its relationship lists and game-build bounds to a
 * ModNode. Apply parses once, then ReadList and ReadStrings append to the node's existing lists,
 * and Str reads only string-valued properties, giving null for anything else. A null node, blank
 * or malformed JSON, or a non-object root returns false before anything is written.
 */
using System;
using System.Text.Json;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Reads the relationship block of a mod's manifest.json and copies it onto the
    /// <see cref="ModNode"/> that <see cref="ModDependencies"/> validates.
    /// </summary>
    public static class ModDependencyManifest
    {
        // Plain DOM walking, no implicit POCO binding: a binding failure would only look like the
        // default.

        public static bool Apply(ModNode? node, string json)
        {
            if (node == null || string.IsNullOrWhiteSpace(json)) return false;

            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Clone is needed because the JsonDocument is disposed when the using block ends,
                // and root is read after that.
                root = doc.RootElement.Clone();
            }
            catch (JsonException) { return false; } // malformed: leave the node untouched

            if (root.ValueKind != JsonValueKind.Object) return false;

            // These calls add entries and never clear the lists, so applying the same manifest
            // twice to one node doubles every entry.
            ReadList(root, "dependencies", node.Requires);
            ReadList(root, "incompatibleWith", node.IncompatibleWith);
            ReadStrings(root, "loadAfter", node.LoadAfter);
            ReadStrings(root, "loadBefore", node.LoadBefore);

            if (root.TryGetProperty("gameVersion", out var gv))
            {
                // A bare string sets only the minimum: "1.2" means build 1.2 or later, and any
                // GameVersionMax already on the node is kept.
                if (gv.ValueKind == JsonValueKind.String) node.GameVersionMin = gv.GetString();
                else if (gv.ValueKind == JsonValueKind.Object)
                {
                    // In object form a missing or non-string key sets that bound to null, so
                    // {"min":"1.2"} clears the maximum.
                    node.GameVersionMin = Str(gv, "min");
                    node.GameVersionMax = Str(gv, "max");
                }
            }
            return true;
        }

        private static void ReadList(JsonElement root, string key, System.Collections.Generic.List<ModDependency> into)
        {
            if (!root.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (var el in arr.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    // A bare string id gives a required dependency with no version range.
                    if (!string.IsNullOrWhiteSpace(s)) into.Add(new ModDependency { Id = s!.Trim() });
                }
                else if (el.ValueKind == JsonValueKind.Object)
                {
                    var id = Str(el, "id");
                    if (string.IsNullOrWhiteSpace(id)) continue; // no id, nothing to resolve against
                    // Optional is true only for a literal JSON true; "true" as a string or 1
                    // leaves it required.
                    into.Add(new ModDependency
                    {
                        Id = id!.Trim(),
                        Min = Str(el, "min"),
                        Max = Str(el, "max"),
                        Reason = Str(el, "reason"),
                        Optional = el.TryGetProperty("optional", out var o) && o.ValueKind == JsonValueKind.True,
                    });
                }
            }
        }

        private static void ReadStrings(JsonElement root, string key, System.Collections.Generic.List<string> into)
        {
            if (!root.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (var el in arr.EnumerateArray())
            {
                // Non-string items, such as numbers or objects, are skipped without error.
                if (el.ValueKind != JsonValueKind.String) continue;
                var s = el.GetString();
                if (!string.IsNullOrWhiteSpace(s)) into.Add(s!.Trim());
            }
        }

        private static string? Str(JsonElement obj, string key) =>
            obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
