using System.Security.Cryptography;
using System.Text.Json;
using AshHarmony;

namespace RenriMex.ModLoader;

/// <summary>
/// Metadata for one discovered mod. If <see cref="ManifestError"/> is set the mod is
/// NOT loaded (malformed manifest).
/// </summary>
internal sealed class ModInfo
{
    /// <summary>
    /// Lookups of this id in ModFault ignore case, so two mods whose ids differ only by case share
    /// fault counts and disabled state.
    /// </summary>
    public string Id;
    public string Name;
    public string Author;
    public string Version;
    public string Dir;
    public string DecsDir;
    public int LoadOrder = 100;   // default 100
    public bool Enabled = true;
    public bool Unsigned;
    public string SigReason;      // why it's unsigned, for warning output
    public bool IdentitySealed;
    public ModNode? Node;        // manifest-validation tree node
    /// <summary>
    /// Any non-null value stops the mod from loading, whatever Enabled holds.
    /// </summary>
    public string? ManifestError;
}
