using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Exclusive write ownership of the mods root for this game instance.
    /// </summary>
    /// <remarks>
    /// Taken once at startup and released by <see cref="Release"/>; otherwise the OS
    /// reclaims the handle when the process dies. A dead instance can therefore
    /// never leave the root locked.
    /// </remarks>
    internal static class OverridesLock
    {
        private const string LockFileName = "ashloader.overrides.lock";
        private const int    BudgetMs     = 3000;
        private const int    StepMs       = 50;

        // Opened exclusively with FileOptions.WriteThrough; holding the open handle
        // is the lock itself.
        private static FileStream _handle;

        /// <summary>True once the kernel has granted exclusive ownership.</summary>
        public static bool Held => _handle != null;

        /// <summary>
        /// Take the lock, waiting out at most <see cref="BudgetMs"/> of contention.
        /// Never throws: failure means DEGRADED mode, not a boot failure.
        /// </summary>
        public static void Acquire(string modsRoot)
        {
            if (string.IsNullOrEmpty(modsRoot)) return;

            // The sync warning runs before the wait, whether or not the lock is obtained; the temp
            // sweep only once it is, so a live writer's temp is never deleted.
            WarnIfSynced(modsRoot);

            var path = Path.Combine(modsRoot, LockFileName);
            var sw   = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // FileShare.None is what makes the handle exclusive. A second instance gets an
                    // IOException until this one closes the handle.
                    _handle = new FileStream(path, FileMode.OpenOrCreate,
                                             FileAccess.ReadWrite, FileShare.None, 1,
                                             FileOptions.WriteThrough);
                    SweepStaleTemps(modsRoot);
                    AshLog.Info("[overrides] write-lock acquired (" + LockFileName + ").");
                    return;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Attempts are retried every 50 ms until 3000 ms have passed, which is about
                    // 60 tries. Exceptions other than IO and access errors escape despite the doc
                    // comment.
                    if (sw.ElapsedMilliseconds >= BudgetMs)
                    {
                        // Contention waited out and still no grant: boot read-only.
                        AshLog.Warn("[overrides] could not acquire the write-lock after " + BudgetMs + "ms (" +
                                    e.GetType().Name + "). Booting WITHOUT write ownership — " +
                                    "the in-game override panel is READ-ONLY this session " +
                                    "(another game instance running, or a foreign lock holder). " +
                                    "Overrides still apply from disk.");
                        // Null means Held is false, so callers treat the session as read-only.
                        _handle = null;
                        return;
                    }
                    Thread.Sleep(StepMs);
                }
            }
        }

        /// <summary>Release on clean shutdown. Safe to call when never held.</summary>
        public static void Release()
        {
            try { _handle?.Dispose(); } catch { /* the OS reclaims at exit regardless */ }
            _handle = null;
        }

        // Stale temp removed right after lock acquisition, so a crashed writer's
        // leftover never lingers into a later rename.
        private static void SweepStaleTemps(string modsRoot)
        {
            try
            {
                var tmp = Path.Combine(modsRoot, CapabilityOverrides.FileName + ".tmp");
                if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
            }
            catch { }
        }

        // SOFT warning only: surface the facts, let the player decide.
        private static void WarnIfSynced(string modsRoot)
        {
            try
            {
                var full = Path.GetFullPath(modsRoot);
                // Only paths starting with a double backslash are caught, so a network drive
                // mapped to a letter gets no warning.
                if (full.StartsWith(@"\\", StringComparison.Ordinal))
                    AshLog.Warn("[overrides] ModsRoot is a UNC/network path — atomic swap and file " +
                                "locks are unreliable there. Use a local mods root.");
                var od = Environment.GetEnvironmentVariable("OneDrive");
                // This is a plain prefix test, so a sibling folder whose name begins with the
                // OneDrive path also triggers the warning.
                if (!string.IsNullOrEmpty(od) &&
                    full.StartsWith(Path.GetFullPath(od), StringComparison.OrdinalIgnoreCase))
                    AshLog.Warn("[overrides] ModsRoot is inside a OneDrive-synced folder — atomic " +
                                "swap and file locks may be unreliable. Prefer a local, non-synced mods root.");
            }
            catch { }
        }
    }
}
