/*
 * Mutable holder of the values a RegisterSaveData load callback receives.
 */
namespace RenriMex.ModLoader;

public sealed class ModSaveLoad
{
    public string Data;
    public int    Version;
    public bool   Existed;
}
