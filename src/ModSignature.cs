namespace RenriMex.ModLoader;

/// <summary>
/// The signing gate. A mod is signed when its folder holds <c>signature.json</c>: RenriMex's review
/// signature over the signed manifest and the SHA-256 of each protected file. The review key is
/// not part of this source, so no signature can be verified by this build: every mod is unsigned,
/// and it loads only when the session opts in to unsigned mods.
/// </summary>
internal static class ModSignature
{
    private const string SignatureFile = "signature.json";
    private const string AllowFlagName = "ashloader.allowunsigned.txt";

    /// <summary>The identity and text of a verified signed manifest.</summary>
    internal sealed class SignedDeclaration
    {
        public string? Id;
        public string? Name;
        public string Json = "";
    }

    /// <summary>Verifies a mod folder's signature; false, with a reason, when it can't be verified.</summary>
    public static bool Verify(string modDir, out string reason, out SignedDeclaration? signed)
    {
        signed = null;
        reason = File.Exists(Path.Combine(modDir, SignatureFile))
            ? "signature.json could not be verified: this build carries no RenriMex review key"
            : "unsigned: no signature.json";
        return false;
    }

    /// <summary>True when the session opted in to unsigned mods.</summary>
    public static bool AllowUnsigned => AllowSource is not null;

    /// <summary>Which opt-in allowed unsigned mods, or null when none did.</summary>
    public static string? AllowSource
    {
        get
        {
            if (Environment.GetEnvironmentVariable("ASHLOADER_ALLOW_UNSIGNED") == "1")
                return "ASHLOADER_ALLOW_UNSIGNED=1";
            try
            {
                string? dir = Path.GetDirectoryName(typeof(ModSignature).Assembly.Location);
                string path = Path.Combine(dir ?? ".", AllowFlagName);
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path).Trim();
                return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                    ? "player opt-in " + AllowFlagName
                    : null;
            }
            catch (Exception ex)
            {
                AshLog.Warn("[trust] " + AllowFlagName + " unreadable — unsigned mods stay refused: " + ex.Message);
                return null;
            }
        }
    }
}
