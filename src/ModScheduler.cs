using System;
using System.Collections.Generic;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Tick-driven work scheduler: instead of every feature hand-rolling its own
    /// tick counter and modulo gate, a mod hands RenriMex a delegate and an
    /// interval and gets fault isolation and job staggering for free.
    ///
    /// A single <see cref="Bus.GameTick"/> subscription serves every scheduled
    /// job. A job that throws is caught through <see cref="ModFault"/>.
    /// </summary>
    public static class ModScheduler
    {
        private const string SystemId = "renrimex.scheduler";

        private static readonly object Gate = new object();
        private static readonly List<Job> Jobs = new List<Job>();
        private static readonly List<OneShot> Pending = new List<OneShot>();
        private static long _tick;
        private static bool _wired;

        private sealed class Job
        {
            public string ModId;
            public int Interval;
            public int Offset;
            public Action Work;
        }

        private sealed class OneShot
        {
            public string ModId;
            public Action Work;
        }

        /// <summary>
        /// Wire <see cref="Bus.GameTick"/>.
        /// </summary>
        public static void Initialize()
        {
            // Unsubscribe first so repeated calls never subscribe twice.
            Bus.GameTick.Unsubscribe(OnTick);
            // The subscription goes through Bus.GameTick under SystemId, so all scheduled work
            // appears as one subscriber.
            Bus.GameTick.Subscribe(SystemId, OnTick);
            if (!_wired)
            {
                _wired = true;
                AshLog.Info("ModScheduler wired to Bus.GameTick.");
            }
        }

        /// <summary>
        /// Run <paramref name="work"/> every <paramref name="intervalTicks"/> game
        /// ticks. A deterministic per-job offset STAGGERS jobs that share an
        /// interval so they don't all fire on the same tick. Returns a handle for
        /// <see cref="Unschedule"/>; null if the args are bad.
        /// </summary>
        public static object ScheduleEvery(string modId, int intervalTicks, Action work)
        {
            if (work == null || intervalTicks < 1) return null;
            var job = new Job { ModId = modId ?? "(unknown)", Interval = intervalTicks, Work = work };
            lock (Gate)
            {
                // The salt is the current job count, so two jobs from one mod with the same
                // interval usually hash to different offsets; after an Unschedule a count, and so
                // an offset, can repeat.
                int salt = Jobs.Count;
                // The offset lies in [0, interval); e.g. interval 60 with hash 125 gives offset 5,
                // so the job fires when tick + 5 is a multiple of 60: ticks 55, 115, 175.
                job.Offset = (int)(StableHash(job.ModId + "#" + salt) % (uint)intervalTicks);
                Jobs.Add(job);
            }
            AshLog.Mod(modId, $"scheduled work every {intervalTicks} ticks (offset {job.Offset}).");
            return job;
        }

        /// <summary>
        /// Run <paramref name="work"/> exactly ONCE on the next game tick — the
        /// deferral idiom for work that must not run synchronously on the thread
        /// that raised a Bus event. Fault-isolated.
        /// </summary>
        public static void ScheduleOnce(string modId, Action work)
        {
            if (work == null) return;
            // One-shots queued during a tick, including from inside a one-shot, go into a fresh
            // list and run on the following tick, not the current one.
            lock (Gate) { Pending.Add(new OneShot { ModId = modId ?? "(unknown)", Work = work }); }
        }

        /// <summary>Cancel a job previously returned by <see cref="ScheduleEvery"/>.</summary>
        public static void Unschedule(object handle)
        {
            if (handle is Job job)
            {
                // Removing a job during a tick does not stop it if that tick's due batch was
                // already copied.
                lock (Gate) { Jobs.Remove(job); }
            }
        }

        /// <summary>Number of live jobs (diagnostics).</summary>
        public static int JobCount { get { lock (Gate) return Jobs.Count; } }

        /// <summary>Drop all jobs and reset the tick counter.</summary>
        public static void Reset()
        {
            // Zeroing the tick counter shifts every surviving job's phase, since firing depends on
            // tick + offset.
            lock (Gate) { Jobs.Clear(); Pending.Clear(); _tick = 0; }
        }

        // -------- bus handler ----------
        private static void OnTick(GameTickData _)
        {
            Job[] due;
            OneShot[] once = null;
            lock (Gate)
            {
                // The counter is incremented before use, so the first tick handled is tick 1.
                long t = ++_tick;
                if (Pending.Count > 0) { once = Pending.ToArray(); Pending.Clear(); }
                List<Job> batch = null;
                for (int i = 0; i < Jobs.Count; i++)
                {
                    Job j = Jobs[i];
                    if ((t + j.Offset) % j.Interval == 0)
                        (batch ?? (batch = new List<Job>())).Add(j);
                }
                // Due work is copied out under the lock and run after it is released, so jobs may
                // schedule or unschedule without deadlocking or mutating the list mid-scan.
                due = batch != null ? batch.ToArray() : Array.Empty<Job>();
            }

            // Deferred one-shots run FIRST, in schedule order, fault-isolated —
            // before this tick's periodic work.
            if (once != null)
                for (int i = 0; i < once.Length; i++)
                    ModFault.SafeInvoke(once[i].ModId, once[i].Work, "once:" + once[i].ModId);

            // Fault-isolate each job.
            for (int i = 0; i < due.Length; i++)
                ModFault.SafeInvoke(due[i].ModId, due[i].Work, "tick:" + due[i].ModId);
        }

        private static uint StableHash(string s)
        {
            // 32-bit FNV-1a over UTF-16 code units; unlike string.GetHashCode it is the same every
            // run, so offsets stay stable across sessions.
            unchecked { uint h = 2166136261; for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; } return h; }
        }
    }
}
