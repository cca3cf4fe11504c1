using System.Diagnostics;

namespace RenriMex.ModLoader;

/// <summary>
/// Per-mod exception isolation with an auto-disable circuit breaker.
///
/// Every user-mod callback goes through here. A callback that throws is caught,
/// attributed to its mod, and logged in a bounded burst so a broken mod cannot
/// hammer the log from a hot path. Once a mod's fault count reaches the threshold
/// it is disabled: it no longer receives bus events and is never invoked again.
///
/// The loader's own core is never disabled. A core fault is reported exactly like a
/// mod fault but the disable is refused, on the rationale that if loader code is the
/// thing throwing, silently lobotomising the loader is worse than keeping it noisy.
/// </summary>
public static class ModFault
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Counts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Disabled = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Fault count at which a mod is auto-disabled. Tunable from the host.</summary>
    public static int DisableThreshold = 5;

    /// <summary>How many individual fault lines are logged per (mod, context) pair before only a periodic summary is logged. Tunable from the host.</summary>
    public static int LogBurst = 5;

    /// <summary>Seconds between "REPEATING -- N faults suppressed in the last Xs" summary lines for one (mod, context) pair, computed via <c>Stopwatch.GetTimestamp</c>. Tunable from the host.</summary>
    public static double SummaryIntervalSeconds = 10.0;

    private static volatile bool _anyDisabled;
    public const string CoreId = "renrimex.loader";

    private static bool IsCore(string modId) => string.Equals(modId, CoreId, StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyCollection<string> DisabledMods
    {
        get
        {
            // Returns a snapshot copy, so callers can enumerate it without holding Gate while
            // disables keep happening.
            lock (Gate) return Disabled.ToList();
        }
    }

    /// <summary>
    /// True if <paramref name="modId"/> is currently disabled and its callbacks should be skipped.
    /// The core is never reported disabled.
    /// </summary>
    public static bool IsDisabled(string modId)
    {
        if (string.IsNullOrEmpty(modId)) return false;
        if (IsCore(modId)) return false;
        // Once any mod is disabled this flag stays true until Reset, so every later check takes
        // the lock even for mods that were never disabled.
        if (!_anyDisabled) return false; // fast path: the hot loader-core path with nothing disabled
        lock (Gate) return Disabled.Contains(modId);
    }

    public static int FaultCount(string modId)
    {
        if (string.IsNullOrEmpty(modId)) return 0;
        lock (Gate) return Counts.TryGetValue(modId, out int n) ? n : 0;
    }

    // Per-(mod, context) log-burst state. Split out from the count: the count drives
    // the disable decision, this only drives the log. Logged is the number of full
    // fault lines written so far; Suppressed counts faults seen since the last summary
    // line, and TotalSuppressed is the lifetime number of fault lines withheld for this pair.
    private sealed class LogState { public int Logged; public long Suppressed; public long TotalSuppressed; public long NextSummaryTicks; }
    private static readonly Dictionary<(string, string), LogState> LogStates = new();

    private static long IntervalTicks()
    {
        double secs = SummaryIntervalSeconds;
        // A negative interval is treated as zero, which makes every suppressed fault after the
        // burst write its own summary line.
        if (secs < 0) secs = 0;
        return (long)(secs * Stopwatch.Frequency);
    }

    /// <summary>Count one fault for a mod and log it (bounded). Auto-disables at the threshold.</summary>
    public static void ReportFault(string modId, Exception ex, string context)
    {
        try
        {
            // A null or empty id is folded into one shared "(unknown)" bucket, so faults from
            // unattributed callers count toward a single disable threshold together.
            modId = string.IsNullOrEmpty(modId) ? "(unknown)" : modId;
            int n;
            bool autoDisabled = false;
            bool logFull = false;             // this call writes a full per-fault line
            bool logSummary = false;          // this call writes a "X suppressed" rate line
            long summarySuppressed = 0;
            long summaryTotal = 0;
            lock (Gate)
            {
                Counts.TryGetValue(modId, out n);
                n++;
                Counts[modId] = n;

                // The Contains check makes the disable fire once: later faults keep counting but
                // leave autoDisabled false, so the AUTO-DISABLED line is written only on the
                // crossing call.
                if (n >= DisableThreshold && !IsCore(modId) && !Disabled.Contains(modId))
                {
                    Disabled.Add(modId);
                    // Set while holding Gate and after the add, so a reader that sees false on the
                    // fast path can only be missing a disable that is still being recorded.
                    _anyDisabled = true;
                    autoDisabled = true;
                }

                /* The core is NEVER disabled (a core fault means loader code is the
                   thing throwing, and silently lobotomising the loader is worse than
                   keeping it noisy) but it still goes through the same burst log as
                   every mod, so a hot loader path cannot flood the log either. */
                var key = (modId, context ?? "");
                // The pair key compares its strings ordinally with case, unlike Counts and
                // Disabled, so "Foo" and "foo" share a fault count but keep separate burst state.
                if (!LogStates.TryGetValue(key, out var state)) LogStates[key] = state = new LogState();
                // With LogBurst at 5, faults 1 to 5 for a pair are logged in full and from fault 6
                // on each one is only counted until the summary window opens.
                if (state.Logged < LogBurst)
                {
                    state.Logged++;
                    logFull = true;
                    /* Start the suppression-observation clock the moment the final
                       burst line is written: the next window is measured from now,
                       so a summary only ever reports suppression that is already in
                       the past, never the fault that is about to fire on the next line. */
                    if (state.Logged >= LogBurst)
                        state.NextSummaryTicks = Stopwatch.GetTimestamp() + IntervalTicks();
                }
                else
                {
                    state.Suppressed++;
                    state.TotalSuppressed++;
                    long now = Stopwatch.GetTimestamp();
                    // A summary fires on the first fault after the window closes, not on a timer,
                    // so a pair that stops faulting never reports what it withheld last.
                    if (now >= state.NextSummaryTicks)
                    {
                        logSummary = true;
                        summarySuppressed = state.Suppressed;
                        summaryTotal = state.TotalSuppressed;
                        state.Suppressed = 0;
                        // The window restarts from this fault, so with a 10s interval and faults
                        // every second about ten faults are reported per summary line.
                        state.NextSummaryTicks = now + IntervalTicks();
                    }
                }
            }

            // Formatting and logging happen outside the lock so a slow log sink cannot hold up
            // other threads reporting faults or checking disable state.
            string where = string.IsNullOrEmpty(context) ? "" : " [" + context + "]";
            if (logFull)
                AshLog.ModWarn(modId, $"fault{where} (#{n}/{DisableThreshold}) :: {Summarize(ex)}");
            else if (logSummary)
                AshLog.ModWarn(modId, $"fault{where} REPEATING — {summarySuppressed:N0} further faults suppressed in the last {SummaryIntervalSeconds:0.#}s " +
                    $"({summaryTotal:N0} suppressed in total, {n:N0} faults overall). Latest :: {Summarize(ex)}");

            if (autoDisabled)
                AshLog.ModWarn(modId, $"AUTO-DISABLED after {n} faults — it will no longer receive bus events or be invoked.");
            else if (IsCore(modId) && n >= DisableThreshold && (logFull || logSummary))
                AshLog.Warn($"[broker] LOADER-CORE fault #{n}{where} — the default floor is never disabled, " +
                    "but something in loader code is throwing repeatedly. Investigate.");
        }
        catch { /* recording a fault must never itself throw */ }
    }

    /// <summary>
    /// Disable a mod immediately without waiting for the fault threshold. No-op on the
    /// loader core, already-disabled mods, and empty ids.
    /// </summary>
    public static void Disable(string modId, string reason)
    {
        if (string.IsNullOrEmpty(modId)) return;
        if (IsCore(modId))
        {
            // Logs on every refused call, with no burst limit, unlike fault reports.
            AshLog.Warn("[broker] refused to disable the loader core (" + reason + ") — the capability default floor must always answer.");
            return;
        }
        try
        {
            bool added;
            // HashSet.Add returning false means the mod was already disabled, so a repeat call
            // neither logs again nor changes state.
            lock (Gate) { added = Disabled.Add(modId); if (added) _anyDisabled = true; }
            if (added) AshLog.ModWarn(modId, "DISABLED (" + reason + ") — it will not receive bus events or be invoked.");
        }
        catch { /* disabling must never itself throw */ }
    }

    /// <summary>
    /// Invoke a user-mod action with the mod's faults isolated. No-op if the mod is already
    /// disabled. Returns true if the action ran to completion (no fault).
    /// </summary>
    public static bool SafeInvoke(string modId, Action action, string context)
    {
        if (action is null) return false;
        if (IsDisabled(modId)) return false;
        // Timing is only captured when profiling is on; the finally records the elapsed ticks even
        // for calls that faulted.
        long t0 = ModPerf.Enabled ? Stopwatch.GetTimestamp() : 0;
        try { action(); return true; }
        catch (Exception ex) { ReportFault(modId, ex, context); return false; }
        finally { if (ModPerf.Enabled) ModPerf.Record(modId, context, Stopwatch.GetTimestamp() - t0); }
    }

    /// <summary>Invoke a user-mod handler with one argument, faults isolated. False if skipped or faulted.</summary>
    public static bool SafeInvoke<T>(string modId, Action<T> handler, T arg, string context)
    {
        if (handler is null) return false;
        if (IsDisabled(modId)) return false;
        long t0 = ModPerf.Enabled ? Stopwatch.GetTimestamp() : 0;
        try { handler(arg); return true; }
        catch (Exception ex) { ReportFault(modId, ex, context); return false; }
        finally { if (ModPerf.Enabled) ModPerf.Record(modId, context, Stopwatch.GetTimestamp() - t0); }
    }

    /// <summary>
    /// How many fault lines have been suppressed by the burst-only log rule for one
    /// (mod, context) pair, lifetime of the loader. 0 if that pair has faulted but stayed
    /// inside the burst, or has never faulted.
    /// </summary>
    public static long SuppressedFaultCount(string modId, string context)
    {
        if (string.IsNullOrEmpty(modId)) return 0;
        lock (Gate) return LogStates.TryGetValue((modId, context ?? ""), out var st) ? st.TotalSuppressed : 0;
    }

    /// <summary>
    /// The same lifetime-suppressed-line total, summed across every context a mod has faulted in.
    /// </summary>
    public static long TotalSuppressedFaults(string modId)
    {
        if (string.IsNullOrEmpty(modId)) return 0;
        lock (Gate)
        {
            long total = 0;
            // A full scan under the lock, because the pair key cannot be looked up by mod alone;
            // cost grows with the number of distinct contexts.
            foreach (var kv in LogStates)
                if (string.Equals(kv.Key.Item1, modId, StringComparison.OrdinalIgnoreCase))
                    total += kv.Value.TotalSuppressed;
            return total;
        }
    }

    /// <summary>
    /// Invoke with a result, isolating faults. Returns false on fault or if skipped; out-param is default then.
    /// </summary>
    public static bool SafeInvoke<TArg, TResult>(string modId, Func<TArg, TResult> fn, TArg arg, string context, out TResult result)
    {
        // Assigned before the early returns so the out parameter is always set, including when the
        // mod is skipped or the function is null.
        result = default!;
        if (fn is null) return false;
        if (IsDisabled(modId)) return false;
        long t0 = ModPerf.Enabled ? Stopwatch.GetTimestamp() : 0;
        try { result = fn(arg); return true; }
        catch (Exception ex) { ReportFault(modId, ex, context); return false; }
        finally { if (ModPerf.Enabled) ModPerf.Record(modId, context, Stopwatch.GetTimestamp() - t0); }
    }

    /// <summary>Clear all fault counts and disabled state. Test/dev hook.</summary>
    public static void Reset()
    {
        // Clears log burst state along with counts, so after a reset every pair gets a fresh burst
        // of full lines.
        lock (Gate)
        {
            Counts.Clear();
            Disabled.Clear();
            LogStates.Clear();
            _anyDisabled = false;
        }
    }

    private static string Summarize(Exception ex)
    {
        if (ex is null) return "(no exception)";
        string s = ex.GetType().Name + ": " + ex.Message;
        // Cut at 240 characters so one huge exception message cannot bloat a warning line repeated
        // on a hot path.
        return s.Length <= 240 ? s : s[..240] + "…";
    }
}
