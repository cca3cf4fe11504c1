namespace RenriMex.ModLoader;

/// <summary>
/// A menu command contributed by a dev mod.
/// </summary>
public sealed class DevCommand
{
    public string ModId { get; internal set; } = null!;
    public string Category { get; internal set; } = null!;
    public string Label { get; internal set; } = null!;
    public Action Action { get; internal set; } = null!;

    /// <summary>
    /// Visible even when the session was NOT opted in to dev tools. Defaults false, so a
    /// command that forgot the flag stays hidden on a non-dev session.
    /// </summary>
    public bool PlayerSafe { get; internal set; }
}

/// <summary>
/// The dev console: the mod-facing command surface. Mods register commands here; the menu
/// shows all of them in a dev session and only the player-safe ones otherwise. A command
/// runs through <c>ModFault.SafeInvoke</c>.
/// </summary>
public static class DevConsole
{
    /// <summary>
    /// True once <see cref="MarkConsolePresent"/> has been called — distinguishes "game has
    /// no dev tools" from "session just isn't a dev session".
    /// </summary>
    public static bool ConsolePresent { get; private set; }

    // -1 = not yet determined, 0 = off, 1 = on.
    private static int _enabledCache = -1;
    public static bool Enabled
    {
        get
        {
            // The result is computed once; later changes to the variables or marker file do not
            // take effect until the process restarts.
            if (_enabledCache >= 0) return _enabledCache == 1;
            bool en = false;
            try { en = Environment.GetEnvironmentVariable("RENRIMEX_DEV") == "1"; } catch { }
            if (!en) { try { en = Environment.GetEnvironmentVariable("ASHLOADER_ALLOW_UNSIGNED") == "1"; } catch { } }
            // Any of these three turns the session into a dev session, checked in order, with the
            // first match winning.
            if (!en) { try { en = File.Exists(Path.Combine(Path.GetTempPath(), "renrimex.dev")); } catch { } }
            _enabledCache = en ? 1 : 0; return en;
        }
    }
    public static void MarkConsolePresent()
    {
        ConsolePresent = true;
        AshLog.Info($"[dev] console mod present (dev session = {Enabled}).");
    }

    public static void Register(string modId, string category, string label, Action action)
        => Register(modId, category, label, action, false);

    public static void Register(string modId, string category, string label, Action action, bool playerSafe)
    {
        // A null action or empty label is dropped without logging; duplicates are not checked and
        // are kept.
        if (action is null || string.IsNullOrEmpty(label)) return;
        lock (Gate) _commands.Add(new DevCommand
        {
            ModId = modId, Category = string.IsNullOrEmpty(category) ? modId : category,
            Label = label, Action = action, PlayerSafe = playerSafe,
        });
        AshLog.Info($"[dev] {(playerSafe ? "player" : "dev")} command registered: {category} / {label} ({modId})");
    }

    public static DevCommand[] Commands { get { lock (Gate) return _commands.ToArray(); } }

    /// <summary>
    /// What the menu should actually show THIS session. A dev session shows everything;
    /// any other session shows only the commands marked <see cref="DevCommand.PlayerSafe"/>.
    /// </summary>
    public static DevCommand[] VisibleCommands
    {
        get
        {
            // Both branches return a copy taken under the lock, so callers can enumerate it while
            // mods keep registering.
            if (Enabled) return Commands;
            lock (Gate) return _commands.Where(c => c.PlayerSafe).ToArray();
        }
    }

    public static void Invoke(DevCommand? cmd)
    {
        if (cmd?.Action is null) return;
        // The command runs through ModFault under its mod's id, labelled by the command label.
        ModFault.SafeInvoke(cmd.ModId, cmd.Action, "dev-command:" + cmd.Label);
    }

    private static readonly List<DevCommand> _commands = new List<DevCommand>();
    private static readonly object Gate = new object();
}
