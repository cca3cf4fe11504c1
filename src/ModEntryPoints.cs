namespace RenriMex.ModLoader;

/// <summary>A mod entry point with no arguments; the loader calls Init once after loading the assembly.</summary>
public interface IRenriMexMod
{
    void Init();
}

/// <summary>A mod entry point that receives its <see cref="ModContext"/>.</summary>
public interface IRenriMexModContext
{
    void Init(ModContext context);
}
