using System.Collections;
using System.Reflection;
using System.Xml.Linq;

namespace RenriMex.ModLoader;

/// <summary>
/// Cross-build compatibility check for a mod's <c>Decs/</c> folder. A folder whose dec XML
/// names a class the current game build does not have would abort the game's shared
/// content parse, so such a folder is reported before it is injected.
/// </summary>
internal static class DecCompatibility
{
    /// <summary>
    /// Every type name referenced by the XML under <paramref name="decsDir"/> (top-level
    /// element names and <c>class</c> attributes) that resolves to no loaded type, directly
    /// or under one of the game's using-namespaces. Empty when the probe itself fails, so the
    /// loader never quarantines on its own error.
    /// </summary>
    public static IReadOnlyList<string> MissingDecTypes(string decsDir, Assembly decAsm)
    {
        var missing = new List<string>();
        try
        {
            if (string.IsNullOrEmpty(decsDir) || !Directory.Exists(decsDir)) return missing;
            List<string> namespaces = UsingNamespaces(decAsm);
            // With no using-namespaces, short names cannot be resolved, and every mod would be
            // flagged, so the check is skipped.
            if (namespaces.Count == 0) return missing;

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (string xml in Directory.GetFiles(decsDir, "*.xml", SearchOption.AllDirectories))
            {
                XDocument doc;
                // A file that fails to parse is skipped here; an unreadable file does not
                // quarantine the mod.
                try { doc = XDocument.Load(xml); } catch { continue; }
                if (doc.Root is null) continue;
                foreach (string name in ReferencedTypeNames(doc))
                    if (!Resolves(name, namespaces, assemblies) && !missing.Contains(name))
                        missing.Add(name);
            }
        }
        catch (Exception ex)
        {
            AshLog.Warn($"Dec compatibility probe failed for {decsDir} ({ex.GetType().Name}) — allowing " +
                        "injection rather than quarantining on our own failure.");
            return new List<string>();
        }
        return missing;
    }

    private static IEnumerable<string> ReferencedTypeNames(XDocument doc)
    {
        // Top-level children of the root name dec classes directly, for example a first element
        // Foo means the type Foo or one of its namespace forms.
        foreach (XElement e in doc.Root!.Elements())
            yield return e.Name.LocalName;
        foreach (XAttribute a in doc.Descendants().Attributes("class"))
            if (!string.IsNullOrWhiteSpace(a.Value))
                yield return a.Value.Trim();
    }

    private static bool Resolves(string name, List<string> namespaces, Assembly[] assemblies)
    {
        // Names with a backtick are generic and are accepted unchecked, so they never cause
        // quarantine.
        if (name.IndexOf('`') >= 0) return true;     // generic names are not checked
        foreach (Assembly asm in assemblies)
        {
            try
            {
                // Each name is tried as written and then under each using-namespace, in every
                // loaded assembly; any match counts as resolved.
                if (asm.GetType(name, false) is not null) return true;
                foreach (string ns in namespaces)
                    if (asm.GetType(ns + "." + name, false) is not null) return true;
            }
            catch { }
        }
        return false;
    }

    private static List<string> UsingNamespaces(Assembly decAsm)
    {
        var result = new List<string>();
        try
        {
            Type? config = decAsm?.GetType("Dec.Config");
            object? value = config?.GetProperty("UsingNamespaces", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            if (value is IEnumerable items)
                foreach (object item in items)
                    if (item is string s && s.Length > 0)
                        result.Add(s);
        }
        catch { }
        return result;
    }
}
