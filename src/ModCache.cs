/*
 * Builds a fingerprint of the game DLL, the base Dec XML files, and each enabled mod's Dec XML and
 * Assemblies DLLs from their names, sizes and write times, hashed to 16 hex digits. It stores that
 * fingerprint with a comma-separated id list in a two-line file under the mods root. Lookup
 * returns the stored ids only when the file's first line equals a fingerprint computed the same
 * way, and Save overwrites the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenriMex.ModLoader;

internal static class ModCache
{
    private const string CacheFileName = ".ashloader_cache";

    public static string Fingerprint(string gameDll, string baseDecsDir, List<ModInfo> enabledMods)
    {
        var sb = new StringBuilder();
        try
        {
            Stamp(sb, gameDll);
            if (Directory.Exists(baseDecsDir))
            {
                sb.Append("baseDir:").Append(Directory.GetLastWriteTimeUtc(baseDecsDir).Ticks).Append('\n');
                // The folder's time misses a file edited in place, so each base Dec file is stamped too.
                foreach (var x in Directory.GetFiles(baseDecsDir, "*.xml", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    Stamp(sb, x);
            }
            // Mods are sorted by id so that the order of the enabled list doesn't change the hash.
            // Each mod's LoadOrder is still part of its line, so reordering mods does change it.
            foreach (var m in enabledMods.OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append("mod:").Append(m.Id).Append('@').Append(m.LoadOrder).Append('\n');
                if (m.DecsDir != null && Directory.Exists(m.DecsDir))
                    foreach (var x in Directory.GetFiles(m.DecsDir, "*.xml", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        Stamp(sb, x);
                var asmDir = Path.Combine(m.Dir, "Assemblies");
                if (Directory.Exists(asmDir))
                    foreach (var x in Directory.GetFiles(asmDir, "*.dll", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        Stamp(sb, x);
            }
        }
        catch (Exception ex)
        {
            AshLog.Error("Fingerprint failed; forcing re-validation", ex);
            // A fresh random value never equals a stored first line, so a later Lookup with it
            // returns null instead of reusing old ids.
            return "ERR-" + Guid.NewGuid().ToString("N");
        }
        return Fnv1a64(sb.ToString());
    }

    private static void Stamp(StringBuilder sb, string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // A missing file contributes length -1 and time 0, so a deleted file still changes the
            // fingerprint. Only the file name is written, not its folder.
            sb.Append(fi.Name).Append('|').Append(fi.Exists ? fi.Length : -1)
              .Append('|').Append(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0).Append('\n');
        }
        catch { sb.Append(path).Append("|err\n"); }
    }

    public static List<string>? Lookup(string modsRoot, string fingerprint)
    {
        try
        {
            var path = Path.Combine(modsRoot, CacheFileName);
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            // Only the stored line is trimmed, so the fingerprint passed in must already have no
            // surrounding whitespace.
            if (lines.Length < 1 || lines[0].Trim() != fingerprint) return null;
            // A matching file with no second line gives an empty list, not null, so the caller
            // gets a hit with no ids.
            var ids = lines.Length >= 2 ? lines[1] : "";
            return ids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }
        catch (Exception ex)
        {
            AshLog.Error("Cache lookup failed", ex);
            return null;
        }
    }

    public static void Save(string modsRoot, string fingerprint, IEnumerable<string> goodIds)
    {
        try
        {
            // A missing mods root is not created; the save is silently skipped.
            if (!Directory.Exists(modsRoot)) return;
            File.WriteAllText(Path.Combine(modsRoot, CacheFileName),
                              fingerprint + Environment.NewLine + string.Join(",", goodIds));
        }
        catch (Exception ex) { AshLog.Error("Cache save failed", ex); }
    }

    private static string Fnv1a64(string s)
    {
        ulong h = 14695981039346656037UL;
        // This is FNV-1a over UTF-16 chars: each whole char is XORed in before the multiply, not
        // each byte.
        foreach (var c in s) { h ^= c; h *= 1099511628211UL; }
        return h.ToString("x16");
    }
}
