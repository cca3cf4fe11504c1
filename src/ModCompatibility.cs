/*
 * Reads a mod assembly's metadata without loading it. It lists the full names of types the mod
 * references from the game assembly (matched by simple name, ignoring case) that the loaded game
 * assembly doesn't define. Unreadable files give an empty list plus a warning, so the caller sees
 * no missing types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace RenriMex.ModLoader;

internal static class ModCompatibility
{
    public static IReadOnlyList<string> MissingGameTypes(string assemblyPath, Assembly? gameAsm)
    {
        var missing = new List<string>();
        // With no game assembly there is nothing to compare against, so nothing is reported.
        if (gameAsm == null) return missing;

        var gameName = gameAsm.GetName().Name!;
        try
        {
            using var fs = File.OpenRead(assemblyPath);
            using var pe = new PEReader(fs);
            if (!pe.HasMetadata) return missing;
            MetadataReader md = pe.GetMetadataReader();

            foreach (var handle in md.TypeReferences)
            {
                TypeReference tr;
                try { tr = md.GetTypeReference(handle); } catch { continue; }
                if (!ScopedToAssembly(md, tr, gameName)) continue;
                string? full = FullName(md, tr);
                if (string.IsNullOrEmpty(full)) continue;
                // Duplicates are checked with the list's case-sensitive Contains. GetType
                // returning null without throwing is what marks a type as missing.
                if (gameAsm.GetType(full, throwOnError: false) == null && !missing.Contains(full))
                    missing.Add(full);
            }
        }
        catch (Exception ex)
        {
            AshLog.Warn($"Compatibility probe could not read {Path.GetFileName(assemblyPath)} " +
                        $"({ex.GetType().Name}) — allowing the load rather than quarantining on our own failure.");
            return new List<string>();
        }
        return missing;
    }

    private static bool ScopedToAssembly(MetadataReader md, TypeReference tr, string assemblyName)
    {
        EntityHandle h = tr.ResolutionScope;
        int guard = 0;
        // Nested type references point at their outer type, so the loop walks outward to the
        // outermost scope. After 16 hops it stops on a TypeReference, which the next check
        // rejects.
        while (h.Kind == HandleKind.TypeReference && guard++ < 16)
        {
            try { h = md.GetTypeReference((TypeReferenceHandle)h).ResolutionScope; }
            catch { return false; }
        }
        // Module-scoped or other resolution scopes are never counted as the game assembly.
        if (h.Kind != HandleKind.AssemblyReference) return false;
        try
        {
            var ar = md.GetAssemblyReference((AssemblyReferenceHandle)h);
            return string.Equals(md.GetString(ar.Name), assemblyName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static string? FullName(MetadataReader md, TypeReference tr)
    {
        try
        {
            string name = md.GetString(tr.Name);
            string? ns = tr.Namespace.IsNil ? null : md.GetString(tr.Namespace);
            if (tr.ResolutionScope.Kind == HandleKind.TypeReference)
            {
                var outer = md.GetTypeReference((TypeReferenceHandle)tr.ResolutionScope);
                string? outerFull = FullName(md, outer);
                // Nested names are joined with '+' onto the outer full name, such as
                // Ns.Outer+Inner, the form Assembly.GetType looks up. The namespace comes only
                // from the outermost type.
                return string.IsNullOrEmpty(outerFull) ? null : outerFull + "+" + name;
            }
            return string.IsNullOrEmpty(ns) ? name : ns + "." + name;
        }
        catch { return null; }
    }
}
