using System.Collections;
using System.Reflection;

namespace RenriMex.ModLoader;

/// <summary>
/// Restores the game's own mutable static dec caches to their pre-mod-load state.
///
/// The game keeps parsed defs in static collections whose element type derives from
/// <c>Dec.Dec</c>. If the game runs <c>Dec.Parser.Finish()</c> a second time, those
/// collections would otherwise hold two generations of defs. This class snapshots them
/// before the first parse and can put the snapshot back. It writes no game file.
/// </summary>
internal static class DecCacheGuard
{
    private sealed class Cache
    {
        public string Owner = null!;
        public object Collection = null!;        // the live collection instance
        public Type ElementType = null!;
        public MethodInfo Clear = null!;
        public MethodInfo Add = null!;
        public PropertyInfo CountProp = null!;
        public object?[] Baseline = null!;       // items as they were before mods parsed
        public bool ParseFilled;
        public int Count
        {
            get
            {
                // Count is -1 when the property cannot be read, so the comparisons against
                // Baseline.Length treat an unreadable cache as not above baseline.
                try { return (int)CountProp.GetValue(Collection)!; }
                catch { return -1; }
            }
        }
    }

    private static readonly List<Cache> _caches = new List<Cache>();
    private static bool _snapshotTaken;

    /// <summary>
    /// Discover and snapshot every mutable <c>List&lt;T&gt;</c> or <c>HashSet&lt;T&gt;</c> static
    /// in the game and in assemblies referencing the dec assembly whose element type derives
    /// from <c>Dec.Dec</c>. Static arrays of defs are only reported.
    /// </summary>
    public static void Snapshot(Assembly decAsm)
    {
        // The flag is set before any work, so a failed or partial snapshot is never retried and
        // the caches found so far are all that get restored.
        if (_snapshotTaken) return;                  // mods never load twice in-process
        _snapshotTaken = true;
        try
        {
            Type? decBase = decAsm?.GetType("Dec.Dec");
            if (decBase is null)
            {
                AshLog.Warn("DecCacheGuard: Dec.Dec not found — game dec caches UNPROTECTED.");
                return;
            }
            Assembly? gameAsm = GameTypes.GameAssembly;
            if (gameAsm is null)
            {
                AshLog.Warn("DecCacheGuard: game assembly not found — game dec caches UNPROTECTED.");
                return;
            }

            var asms = new List<Assembly> { gameAsm };
            // Only assemblies that reference the dec assembly by name can declare dec-typed
            // statics, so the others are skipped without scanning their types.
            asms.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != gameAsm &&
                            a.GetReferencedAssemblies().Any(r => r.Name == decAsm!.GetName().Name)));

            var staticArrays = new List<string>();
            foreach (Type t in asms.SelectMany(SafeGetTypes))
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static |
                                                    BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (IsDecArray(f.FieldType, decBase))
                    {
                        // Static arrays cannot be Clear()+Add() restored; they are only reported.
                        staticArrays.Add(t.FullName + "." + f.Name + " (" + f.FieldType.Name + ")");
                        continue;
                    }
                    if (!IsMutableDecCollection(f.FieldType, decBase)) continue;

                    try
                    {
                        object? coll = f.GetValue(null);
                        // A static that is still null here is never added, so a collection created
                        // later is not snapshotted or restored.
                        if (coll is null) continue;          // not yet created — nothing to protect

                        Type ct = coll.GetType();
                        MethodInfo? clear = ct.GetMethod("Clear", Type.EmptyTypes);
                        // The first single-parameter Add is taken; for List and HashSet that is
                        // Add(T), which accepts the baseline items.
                        MethodInfo? add = ct.GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
                        PropertyInfo? cp = ct.GetProperty("Count");
                        if (clear is null || add is null || cp is null) continue;

                        _caches.Add(new Cache
                        {
                            Owner = t.FullName + "." + f.Name,
                            Collection = coll,
                            ElementType = f.FieldType.GetGenericArguments()[0],
                            Clear = clear,
                            Add = add,
                            CountProp = cp,
                            Baseline = ((IEnumerable)coll).Cast<object>().ToArray(),
                        });
                    }
                    catch (Exception ex)
                    {
                        AshLog.Warn($"DecCacheGuard: could not snapshot {t.FullName}.{f.Name} — {ex.Message}");
                    }
                }
            }

            if (_caches.Count == 0)
                AshLog.Info("DecCacheGuard: no game-side dec caches found (nothing to protect).");
            else
                AshLog.Info($"DecCacheGuard: protecting {_caches.Count} game-side dec cache(s): " +
                            string.Join(", ", _caches.Select(c => $"{c.Owner}[baseline={c.Baseline.Length}]")));

            if (staticArrays.Count > 0)
                AshLog.Info("DecCacheGuard: static dec ARRAYS (snapshot-once; not restorable, safe only while nothing re-parses after first access): " +
                            string.Join(", ", staticArrays));
        }
        catch (Exception ex)
        {
            AshLog.Error("DecCacheGuard.Snapshot failed — game dec caches UNPROTECTED", ex);
        }
    }

    /// <summary>
    /// Clear each cache and re-add its snapshotted items. A cache that held more than its
    /// baseline is remembered as one a parse fills.
    /// </summary>
    public static void RestoreBaseline()
    {
        foreach (Cache c in _caches)
        {
            try
            {
                // The fill is observed here, before clearing, because after Clear the count no
                // longer shows what the previous parse added.
                if (c.Count > c.Baseline.Length)
                    c.ParseFilled = true;
                // Clear then re-add in baseline order; if an Add throws partway, the cache is left
                // partly restored and the error is only logged.
                c.Clear.Invoke(c.Collection, null);
                foreach (object? item in c.Baseline)
                    c.Add.Invoke(c.Collection, new[] { item });
            }
            catch (Exception ex) { AshLog.Error("DecCacheGuard: failed to restore " + c.Owner, ex); }
        }
    }

    /// <summary>
    /// Verify the parse re-populated each cache. If a cache that a parse was previously
    /// observed to fill is not above its baseline now, fail loudly instead of letting the
    /// game die later with no explanation.
    /// </summary>
    public static void VerifyPopulated(Assembly decAsm)
    {
        foreach (Cache c in _caches)
        {
            try
            {
                if (c.Count > c.Baseline.Length)
                {
                    c.ParseFilled = true;                 // re-populated — good
                    continue;
                }
                // A cache never seen above its baseline may legitimately stay at baseline, for
                // example one only the game fills outside the parse.
                if (!c.ParseFilled)
                    continue;                             // no parse ever filled it — nothing to verify
                string msg = $"DecCacheGuard: {c.Owner} is EMPTY after the dec load, but a parse was previously observed to fill it. " +
                             "A parse path cleared it and did not re-parse. Refusing to continue: the game would run until something " +
                             "picked from this list and then die with no explanation. THIS IS AN RENRIMEX LOADER BUG — report it.";
                AshLog.Error(msg);
                throw new InvalidOperationException(msg);
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { AshLog.Warn("DecCacheGuard: could not verify " + c.Owner + " — " + ex.Message); }
        }
    }

    private static bool IsMutableDecCollection(Type t, Type decBase)
    {
        if (!t.IsGenericType) return false;
        Type def = t.GetGenericTypeDefinition();
        // Only exact List<T> and HashSet<T> qualify, because restoring relies on their Clear,
        // single-argument Add and Count members.
        if (def != typeof(List<>) && def != typeof(HashSet<>)) return false;
        return decBase.IsAssignableFrom(t.GetGenericArguments()[0]);
    }

    /// <summary>Static array of defs.</summary>
    private static bool IsDecArray(Type t, Type decBase) =>
        t.IsArray && t.GetElementType() is { } e && decBase.IsAssignableFrom(e);

    private static IEnumerable<Type> SafeGetTypes(Assembly a)
    {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t is not null)!; }
    }
}
