using RenriMex.ModLoader;

namespace BrokenMod;

/// <summary>A mod whose entry point throws while it is constructed.</summary>
public sealed class BrokenEntry : IRenriMexMod
{
    public BrokenEntry() => throw new InvalidOperationException("broken on purpose");
    public void Init() => Console.WriteLine("[broken] init");
}
