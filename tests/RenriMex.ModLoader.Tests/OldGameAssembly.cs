/*
 * Builds a minimal library assembly in memory with System.Reflection.Metadata and writes it to
 * path. Its only content is a reference to the assembly Ascent of Ashes and a type reference to
 * Ascent.Things.Thing inside it, with no methods or IL.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace RenriMex.ModLoader.Tests;

/// <summary>Writes a mod DLL built against an older game: it references Ascent.Things.Thing in "Ascent of Ashes".</summary>
internal static class OldGameAssembly
{
    public static void Write(string path)
    {
        var md = new MetadataBuilder();
        // A new GUID on each call gives every written module its own module version id.
        md.AddModule(0, md.GetOrAddString("OldMod.dll"), md.GetOrAddGuid(Guid.NewGuid()), default, default);
        md.AddAssembly(md.GetOrAddString("OldMod"), new Version(1, 0, 0, 0), default, default, 0, AssemblyHashAlgorithm.None);
        AssemblyReferenceHandle game = md.AddAssemblyReference(md.GetOrAddString("Ascent of Ashes"), new Version(0, 0, 0, 0),
                                                               default, default, 0, default);
        md.AddTypeReference(game, md.GetOrAddString("Ascent.Things"), md.GetOrAddString("Thing"));
        // Metadata needs the <Module> type as the first type definition; list handles of row 1
        // with no field or method rows make both its lists empty.
        md.AddTypeDefinition(default, default, md.GetOrAddString("<Module>"), default,
                             MetadataTokens.FieldDefinitionHandle(1), MetadataTokens.MethodDefinitionHandle(1));
        var pe = new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(md), new BlobBuilder());
        var blob = new BlobBuilder();
        pe.Serialize(blob);
        File.WriteAllBytes(path, blob.ToArray());
    }
}
