using System.Text;

namespace RenriMex.ModLoader;

/// <summary>
/// The loader's log: every line goes to standard output (the game's console) and, after
/// <see cref="Init"/>, to <c>ashloader.log</c> beside the loader assembly, started afresh each boot.
/// Never throws; safe from any thread.
/// </summary>
public static class AshLog
{
    private const string FileName = "ashloader.log";
    private static readonly object Gate = new();
    private static string? _path;

    /// <summary>Starts ashloader.log afresh. A file that can't be written leaves standard output only.</summary>
    public static void Init()
    {
        lock (Gate)
        {
            try
            {
                string? dir = Path.GetDirectoryName(typeof(AshLog).Assembly.Location);
                _path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, FileName);
                if (_path != null) File.WriteAllText(_path, "");
            }
            catch { _path = null; }
        }
    }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);

    public static void Error(string msg, Exception? ex = null) =>
        Write("ERROR", ex is null ? msg : msg + " :: " + ex);

    public static void Mod(string modId, string msg) => Write("INFO", "[mod:" + modId + "] " + msg);
    public static void ModWarn(string modId, string msg) => Write("WARN", "[mod:" + modId + "] " + msg);

    private static void Write(string level, string msg)
    {
        string line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {msg}";
        lock (Gate)
        {
            try { Console.WriteLine(line); } catch { }
            if (_path is null) return;
            try { File.AppendAllText(_path, line + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }
    }
}
