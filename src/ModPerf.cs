using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Per-mod performance accounting. Work run on a mod's behalf is timed against
    /// that mod, so a slow mod shows up by name instead of as a mystery frame-rate drop.
    /// Record() is the single choke point.
    /// </summary>
    public static class ModPerf
    {
        public static bool Enabled = true;

        /// <summary>
        /// Warn once per mod per context when a single invocation takes at least this long.
        /// </summary>
        public static double SlowInvocationWarnMs = 4.0;

        /// <summary>
        /// Snapshot returns copies, so readers never see counters change under them.
        /// </summary>
        public sealed class Stat
        {
            public string ModId;
            public string Context;
            public long   Calls;
            public long   TotalTicks;
            public long   MaxTicks;

            /// <summary>
            /// Converts Stopwatch ticks to milliseconds: 30,000 ticks at a frequency of 10,000,000
            /// is 3.0 ms.
            /// </summary>
            public double TotalMs => TotalTicks * 1000.0 / Stopwatch.Frequency;
            public double MaxMs   => MaxTicks   * 1000.0 / Stopwatch.Frequency;
            public double AvgMs   => Calls > 0 ? TotalMs / Calls : 0;
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<(string mod, string ctx), Stat> Stats = new Dictionary<(string, string), Stat>();
        private static readonly HashSet<(string mod, string ctx)> Warned = new HashSet<(string, string)>();

        /// <summary>
        /// Record one timed invocation. A null <paramref name="modId"/> is recorded
        /// under "(unknown)".
        /// </summary>
        public static void Record(string? modId, string context, long elapsedTicks)
        {
            try
            {
                // Negative durations are clamped so totals and maxima never go down.
                if (elapsedTicks < 0) elapsedTicks = 0;
                double ms = elapsedTicks * 1000.0 / Stopwatch.Frequency;

                // A null context is keyed as the empty string, so null and "" share one row.
                var key = (modId ?? "(unknown)", context ?? "");

                // One-time work (construction and Init) is still accounted, but never
                // triggers the slow-invocation warning.
                bool establishment = context != null &&
                                     (context.StartsWith("init:", StringComparison.Ordinal) ||
                                      context.StartsWith("construct:", StringComparison.Ordinal));
                bool warn = false;

                lock (Gate)
                {
                    if (!Stats.TryGetValue(key, out var s))
                        Stats[key] = s = new Stat { ModId = modId ?? "(unknown)", Context = context ?? "" };
                    s.Calls++;
                    s.TotalTicks += elapsedTicks;
                    if (elapsedTicks > s.MaxTicks) s.MaxTicks = elapsedTicks;

                    // Warned.Add returns true only the first time, giving one warning per key
                    // until Reset; a zero or negative threshold disables warnings.
                    if (!establishment
                        && SlowInvocationWarnMs > 0 && ms >= SlowInvocationWarnMs
                        && Warned.Add(key))
                        warn = true;
                }

                // Logged outside the lock so the logger never runs while Gate is held.
                if (warn)
                    AshLog.ModWarn(modId, $"slow invocation {ms:F1}ms [{context}] — over {SlowInvocationWarnMs}ms budget " +
                                          $"(further warnings for this suppressed; call ModPerf.LogReport for totals)");
            }
            catch { /* accounting must never throw into the game */ }
        }

        public static IReadOnlyList<Stat> Snapshot()
        {
            lock (Gate) return Stats.Values.Select(s => new Stat
            {
                ModId = s.ModId, Context = s.Context, Calls = s.Calls, TotalTicks = s.TotalTicks, MaxTicks = s.MaxTicks
            }).OrderByDescending(s => s.TotalTicks).ToList();
        }

        public static void LogReport(int top = 10)
        {
            var rows = Snapshot();
            if (rows.Count == 0) { AshLog.Info("ModPerf: no data."); return; }
            AshLog.Info("ModPerf — top by total time:");
            foreach (var s in rows.Take(top))
                AshLog.Info($"  [mod:{s.ModId}] {s.Context}: calls={s.Calls} total={s.TotalMs:F1}ms avg={s.AvgMs:F3}ms max={s.MaxMs:F2}ms");
        }

        public static void Reset()
        {
            // Clearing Warned too lets a still-slow mod warn again after a reset.
            lock (Gate) { Stats.Clear(); Warned.Clear(); }
        }
    }
}
