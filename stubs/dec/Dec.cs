// Stand-in for the "dec" library, which can't be had here: the members the loader and the game
// stand-in reach, doing their work on real XML. Not the library itself.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Dec;

/// <summary>Base class of every def.</summary>
public abstract class Dec
{
    public string DecName { get; internal set; } = "";

    /// <summary>Called on each def after a parse; the game fills its own caches here.</summary>
    public virtual void PostLoad() { }
}

public static class Config
{
    public static List<string> UsingNamespaces { get; set; } = new();
    public static Action<string> ErrorHandler { get; set; } = msg => throw new InvalidOperationException(msg);
    public static Action<string> WarningHandler { get; set; } = msg => Console.WriteLine("[dec] warning: " + msg);
}

public static class Database
{
    private static readonly List<Dec> All = new();

    public static int Count => All.Count;
    public static IReadOnlyList<Dec> List => All.ToList();

    public static void Clear() => All.Clear();

    public static Dec? Get(Type type, string decName) =>
        All.FirstOrDefault(d => type.IsInstanceOfType(d) && d.DecName == decName);

    public static T? Get<T>(string decName) where T : Dec => (T?)Get(typeof(T), decName);

    internal static void Add(Dec dec) => All.Add(dec);
}

/// <summary>Collects directories of *.xml defs and loads them on Finish.</summary>
public class Parser
{
#if DEC_MODULAR
    private readonly ParserModular _modular = new();
    private readonly ParserModular.Module _core;

    public Parser() { _core = _modular.CreateModule("core"); }

    public void AddDirectory(string directory) => _core.AddDirectory(directory);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish() => _modular.Finish();
#else
    private readonly List<string> _directories = new();

    public void AddDirectory(string directory) => _directories.Add(directory);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish() => DecLoader.Load(_directories);
#endif
}

#if DEC_MODULAR
/// <summary>A parser over named modules, each with its own directories, loaded in module order.</summary>
public class ParserModular
{
    public sealed class Module
    {
        internal readonly List<string> Directories = new();
        public string Name { get; }
        internal Module(string name) { Name = name; }
        public void AddDirectory(string directory) => Directories.Add(directory);
    }

    private readonly List<Module> _modules = new();

    public Module CreateModule(string name)
    {
        var module = new Module(name);
        _modules.Add(module);
        return module;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish() => DecLoader.Load(_modules.SelectMany(m => m.Directories));
}
#endif

/// <summary>The parse shared by both parsers.</summary>
internal static class DecLoader
{
    public static void Load(IEnumerable<string> directories)
    {
        var loaded = new List<Dec>();
        foreach (string dir in directories)
        {
            if (!Directory.Exists(dir)) { Config.ErrorHandler("directory not found: " + dir); continue; }
            foreach (string file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                LoadFile(file, loaded);
        }
        foreach (Dec dec in loaded) Database.Add(dec);
        foreach (Dec dec in loaded) dec.PostLoad();
    }

    private static void LoadFile(string file, List<Dec> loaded)
    {
        XDocument doc;
        try { doc = XDocument.Load(file); }
        catch (Exception ex) { Config.ErrorHandler($"{file}: not readable XML ({ex.Message})"); return; }
        if (doc.Root?.Name.LocalName != "Decs") { Config.ErrorHandler($"{file}: root element must be <Decs>"); return; }

        foreach (XElement element in doc.Root.Elements())
        {
            string where = $"{file}:{element.Name.LocalName}";
            string className = (string?)element.Attribute("class") ?? element.Name.LocalName;
            Type? type = ResolveType(className);
            if (type is null) { Config.ErrorHandler($"{where}: unknown dec class '{className}'"); continue; }
            string? decName = (string?)element.Attribute("decName");
            if (string.IsNullOrWhiteSpace(decName)) { Config.ErrorHandler($"{where}: missing decName"); continue; }
            if (Database.Get(type, decName) != null || loaded.Any(d => d.GetType() == type && d.DecName == decName))
            { Config.ErrorHandler($"{where}: duplicate decName '{decName}'"); continue; }

            var dec = (Dec)Activator.CreateInstance(type, nonPublic: true)!;
            dec.DecName = decName;
            if (element.Elements().All(child => SetField(dec, child, where))) loaded.Add(dec);
        }
    }

    private static bool SetField(Dec dec, XElement child, string where)
    {
        string name = child.Name.LocalName;
        FieldInfo? field = dec.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (field is null) { Config.ErrorHandler($"{where} '{dec.DecName}': unknown field '{name}'"); return false; }
        try
        {
            Type t = field.FieldType;
            object value = t.IsEnum ? Enum.Parse(t, child.Value.Trim())
                : t == typeof(string) ? child.Value
                : Convert.ChangeType(child.Value.Trim(), t, System.Globalization.CultureInfo.InvariantCulture);
            field.SetValue(dec, value);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException)
        {
            Config.ErrorHandler($"{where} '{dec.DecName}': bad value '{child.Value}' for field '{name}'");
            return false;
        }
    }

    private static Type? ResolveType(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;   // a blank class="" is an unknown dec class
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? t = asm.GetType(name, false)
                      ?? Config.UsingNamespaces.Select(ns => asm.GetType(ns + "." + name, false)).FirstOrDefault(x => x != null);
            if (t != null && typeof(Dec).IsAssignableFrom(t) && !t.IsAbstract) return t;
        }
        return null;
    }
}

/// <summary>Simple XML reading and writing of a value under a root tag.</summary>
public static class Recorder
{
    public static string WriteSimple<T>(T value, string rootTag, object? options = null)
    {
        var root = new XElement(rootTag);
        if (value is System.Collections.IEnumerable items and not string)
            foreach (object? item in items) root.Add(new XElement("li", item?.ToString()));
        else if (value != null)
            foreach (FieldInfo f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
                root.Add(new XElement(f.Name, f.GetValue(value)?.ToString()));
        return root.ToString(SaveOptions.DisableFormatting);
    }

    public static T? ReadSimple<T>(string input, string rootTag, string identifier, object? options = null)
    {
        XElement root;
        try { root = XElement.Parse(input); }
        catch (Exception ex) { Config.ErrorHandler($"{identifier}: not readable XML ({ex.Message})"); return default; }
        if (root.Name.LocalName != rootTag) { Config.ErrorHandler($"{identifier}: expected <{rootTag}>, found <{root.Name.LocalName}>"); return default; }

        if (typeof(T) == typeof(List<string>))
            return (T)(object)root.Elements("li").Select(li => li.Value).ToList();
        T result = Activator.CreateInstance<T>();
        foreach (XElement child in root.Elements())
        {
            FieldInfo? f = typeof(T).GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
            if (f?.FieldType == typeof(string)) f.SetValue(result, child.Value);
            else Config.ErrorHandler($"{identifier}: unknown field '{child.Name.LocalName}'");
        }
        return result;
    }
}
