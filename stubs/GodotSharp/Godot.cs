// Stand-in for Godot's GodotSharp, which needs the native engine: the project settings paths and
// resource packs, and the scene tree the loader's trust badge is built on. No rendering: the host
// prints the tree instead. Not the engine itself.
using System.Reflection;

namespace Godot;

public static class ProjectSettings
{
    private const string AppName = "Ascent of Ashes";
    private static readonly List<string> Mounted = new();

    /// <summary>The resource packs mounted so far.</summary>
    public static IReadOnlyList<string> MountedPacks => Mounted.ToList();

    /// <summary>res:// is the game's install folder (above its assemblies); user:// is its user-data folder.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal))
            return Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\'))!, path[6..]);
        if (path.StartsWith("user://", StringComparison.Ordinal))
        {
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(data, "godot", "app_userdata", AppName, path[7..]);
        }
        return path;
    }

    /// <summary>Mounts a pack file (magic "GDPC"); false for a missing or unreadable one.</summary>
    public static bool LoadResourcePack(string pack, bool replaceFiles = true, int offset = 0)
    {
        try
        {
            using FileStream fs = File.OpenRead(pack);
            fs.Seek(offset, SeekOrigin.Begin);
            var magic = new byte[4];
            if (fs.Read(magic, 0, 4) != 4 || System.Text.Encoding.ASCII.GetString(magic) != "GDPC") return false;
            // Only the pack's path is recorded and replaceFiles is ignored, so none of the pack's
            // files become readable. Godot mounts the pack's contents.
            Mounted.Add(Path.GetFullPath(pack));
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}

public class GodotObject { }

public sealed class StringName
{
    private readonly string _name;
    public StringName(string name) { _name = name; }
    public static implicit operator StringName(string name) => new(name);
    public static implicit operator string(StringName name) => name._name;
    public override string ToString() => _name;
}

public readonly struct Variant
{
    private readonly object? _value;
    private Variant(object? value) { _value = value; }
    public static Variant CreateFrom(GodotObject value) => new(value);
    public object? Obj => _value;
}

public static class Engine
{
    private static SceneTree? _mainLoop;
    public static SceneTree? GetMainLoop() => _mainLoop;
    internal static void SetMainLoop(SceneTree tree) => _mainLoop = tree;
}

public class SceneTree : GodotObject
{
    private readonly Queue<(Node Target, string Method, Variant[] Args)> _deferred = new();

    public Window Root { get; } = new();

    public SceneTree() { Root.Tree = this; Engine.SetMainLoop(this); }

    internal void Defer(Node target, string method, Variant[] args) => _deferred.Enqueue((target, method, args));

    /// <summary>Ends a frame: runs the calls deferred during it. (The engine does this itself.)</summary>
    public void FlushDeferred()
    {
        while (_deferred.TryDequeue(out var call))
        {
            string pascal = string.Concat(call.Method.Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
            MethodInfo? m = call.Target.GetType().GetMethods().FirstOrDefault(x => x.Name == pascal && x.GetParameters().Length == call.Args.Length);
            if (m is null) { Console.WriteLine($"ERROR: deferred call '{call.Method}' not found on {call.Target.GetType().Name}"); continue; }
            m.Invoke(call.Target, call.Args.Select(a => a.Obj).ToArray());
        }
    }
}

public class Node : GodotObject
{
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

    private readonly List<Node> _children = new();
    internal SceneTree? Tree;

    public StringName Name { get; set; } = new("Node");
    public ProcessModeEnum ProcessMode { get; set; }

    public void AddChild(Node node) { _children.Add(node); node.Enter(Tree); }

    private void Enter(SceneTree? tree)
    {
        Tree = tree;
        foreach (Node child in _children) child.Enter(tree);
    }
    public IReadOnlyList<Node> GetChildren() => _children.ToList();

    public void CallDeferred(StringName method, params Variant[] args)
    {
        // This stub throws for a node outside a tree. In Godot, CallDeferred works on any object
        // through its message queue.
        if (Tree is null) throw new InvalidOperationException("CallDeferred on a node outside the scene tree");
        Tree.Defer(this, method, args);
    }
}

public class Window : Node
{
    public string Title { get; set; } = "";
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

public class Control : Node
{
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    public string TooltipText { get; set; } = "";
    public MouseFilterEnum MouseFilter { get; set; }
}

public class PanelContainer : Control { }

public class Label : Control
{
    public string Text { get; set; } = "";
}
