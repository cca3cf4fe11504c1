using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// Resolves which mods may load and in what order, per each manifest's declared
    /// relationships (see <see cref="ModDependencyManifest"/>).
    ///
    /// <para>It only EXCLUDES: a broken relationship drops the mod with a recorded reason. Nothing is
    /// updated automatically — a missing or mismatched dependency keeps the mod off until its
    /// manifest is fixed.</para>
    /// </summary>
    public static class ModDependencies
    {
        /// <summary>
        /// Returns the dependency-validated subset in LOAD ORDER, recording every excluded mod in
        /// <see cref="DependencyResolution.Excluded"/> along with <i>why</i> ("which mod and which
        /// dependency"). An unresolvable case becomes an exclusion with a reason, never a silent skip.
        /// </summary>
        public static DependencyResolution Resolve(
            IEnumerable<ModNode>? mods,
            string? gameVersion = null)
        {
            // Null input yields an empty resolution: nothing ordered and nothing excluded.
            var result = new DependencyResolution();
            if (mods == null) return result;

            // ---- 1. Deterministic base order + reconcile duplicate ids -------------------------
            // Re-apply the (LoadOrder, then Id) rule rather than trusting the caller's order.
            var ordered = mods
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.Id))
                .OrderBy(m => m.LoadOrder)
                .ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Ids compare case-insensitively everywhere, so "Foo" and "foo" are the same mod and
            // the second is treated as a duplicate.
            var byId = new Dictionary<string, ModNode>(StringComparer.OrdinalIgnoreCase);
            var considered = new List<ModNode>();

            foreach (var m in ordered)
            {
                if (byId.ContainsKey(m.Id))
                {
                    // Two mods cannot share an id. The one already in our order wins; the latecomer
                    // is excluded rather than silently clobbering it.
                    Exclude(result, m.Id, "duplicate-id",
                        $"another discovered mod already claims id '{m.Id}'; keeping the first by load order");
                    continue;
                }
                byId[m.Id] = m;
                // A disabled mod still claims its id in byId, so a later enabled mod with the same
                // id is excluded as a duplicate rather than taking its place.
                if (m.Enabled) considered.Add(m);     // disabled mods can neither satisfy nor enter
            }

            // ---- 2. Game-build gate (caller may omit: we have no game version to compare yet) ---
            if (!string.IsNullOrEmpty(gameVersion))
            {
                // Iterates a snapshot so removing from considered inside the loop does not
                // invalidate the enumerator.
                foreach (var m in considered.ToList())
                {
                    // A mod with no game range always passes; a mod with a range fails when its
                    // bounds compare outside gameVersion.
                    if (!InRange(gameVersion, m.GameVersionMin, m.GameVersionMax))
                    {
                        Exclude(result, m.Id, "game-version",
                            $"declares game build {Range(m.GameVersionMin, m.GameVersionMax)} but this build is {gameVersion}");
                        considered.Remove(m);
                    }
                }
            }

            // ---- 3. Pairwise incompatibility — evaluated BEFORE requirements so a mod that is
            //       incompatible is never also reported as "missing a dependency" -------------------
            foreach (var m in considered.ToList())
            {
                // The outer loop walks a snapshot, so a mod dropped as the later partner of an
                // earlier pair is still visited and must be skipped here.
                if (!considered.Contains(m)) continue; // already excluded
                foreach (var inc in Safe(m.IncompatibleWith))
                {
                    if (string.IsNullOrWhiteSpace(inc?.Id)) continue;
                    // ReferenceEquals guards against a mod naming its own id as incompatible,
                    // which would otherwise exclude it against itself.
                    var other = considered.FirstOrDefault(x =>
                        Same(x.Id, inc.Id) && !ReferenceEquals(x, m));
                    // An absent incompatible mod is NOT a problem: there is nothing to conflict with.
                    // Only an INSTALLED, in-range conflicting mod excludes.
                    if (other != null && InRange(other.Version, inc.Min, inc.Max))
                    {
                        // Exclude ONE of the pair, deterministically: the later element of
                        // (LoadOrder, Id).
                        var drop = Later(m, other);
                        // Only the declaring side's range is checked; a conflict declared by A
                        // against B at B's version drops whichever of the two is later, even if
                        // that is A.
                        Exclude(result, drop.Id, "incompatible",
                            $"cannot load beside '{Other(drop, m, other).Id}'" +
                            (string.IsNullOrWhiteSpace(inc.Reason) ? "" : " — " + inc.Reason));
                        considered.Remove(drop);
                        // Once the current mod is dropped its remaining incompatibilities no
                        // longer matter; if the other was dropped, later entries may still match
                        // someone else.
                        if (ReferenceEquals(drop, m)) break; // this mod is gone
                    }
                }
            }

            // ---- 4. Required dependencies, with cascading exclusion -----------------------------
            // Iterated to a fixpoint: excluding a mod can orphan whoever depended on IT.
            bool changed;
            // Each pass may remove mods that earlier-checked mods depended on, so passes repeat
            // until one removes nothing. At most one mod per pass per iteration is removed per
            // mod, so the loop ends after at most N extra passes.
            do
            {
                do
                {
                    changed = false;
                    foreach (var m in considered.ToList())
                    {
                        foreach (var dep in Safe(m.Requires))
                        {
                            // Optional dependencies are skipped here and handled after the fixpoint,
                            // when the surviving set is final.
                            if (string.IsNullOrWhiteSpace(dep?.Id) || dep.Optional) continue;
                            var provider = considered.FirstOrDefault(x => Same(x.Id, dep.Id));
                            if (provider == null)
                            {
                                // A dependency already excluded for any rule (duplicate, game-version,
                                // incompatible, earlier cascade) is reported as a cascade rather than
                                // as missing.
                                var cascaded = result.IsExcluded(dep.Id);
                                Exclude(result, m.Id, cascaded ? "cascade" : "missing-dependency",
                                    $"requires '{dep.Id}'{RangeSuffix(dep)}" +
                                    (cascaded ? ", which was itself excluded" : ", which is not installed or is disabled") +
                                    (string.IsNullOrWhiteSpace(dep.Reason) ? "" : " — " + dep.Reason));
                                considered.Remove(m);
                                changed = true;
                                // Stops at the first broken dependency so a mod gets a single
                                // requirement-related exclusion per pass.
                                break;
                            }
                            // A provider with no version fails any constrained range, since InRange
                            // rejects a blank version when min or max is set.
                            if (!InRange(provider.Version, dep.Min, dep.Max))
                            {
                                Exclude(result, m.Id, "version-out-of-range",
                                    $"requires '{dep.Id}' {Range(dep.Min, dep.Max)} but version {provider.Version ?? "(none)"} is installed");
                                considered.Remove(m);
                                changed = true;
                                break;
                            }
                        }
                    }
                } while (changed);

                // ---- 4b. Optional dependencies: gated only WHEN PRESENT ----------------------------
                // An optional dep that is absent is fine; one present at the wrong version excludes the mod.
                foreach (var m in considered.ToList())
                {
                    // Removing a mod here repeats both passes, so mods that required it are
                    // re-checked.
                    foreach (var dep in Safe(m.Requires))
                    {
                        if (dep == null || !dep.Optional || string.IsNullOrWhiteSpace(dep.Id)) continue;
                        var provider = considered.FirstOrDefault(x => Same(x.Id, dep.Id));
                        if (provider != null && !InRange(provider.Version, dep.Min, dep.Max))
                        {
                            Exclude(result, m.Id, "version-out-of-range",
                                $"optionally requires '{dep.Id}' {Range(dep.Min, dep.Max)} but incompatible version " +
                                $"{provider.Version ?? "(none)"} is installed");
                            considered.Remove(m);
                            changed = true;
                            break;
                        }
                    }
                }
            } while (changed);

            // ---- 5. Order the survivors ----------------------------------------------------------
            // Dependencies and loadAfter/loadBefore constrain the order; ties keep (LoadOrder, Id).
            // Mods caught in a cycle are excluded and reported.
            result.Ordered = Sort(considered, result);
            return result;
        }

        // ------------------------------------------------------------------ ordering (Kahn)

        /// <summary>
        /// Topological sort of <paramref name="live"/> with a deterministic (LoadOrder, Id) tie-break.
        /// A CYCLE's participants are excluded as "cycle", each naming every participant.
        /// </summary>
        private static List<ModNode> Sort(List<ModNode> live, DependencyResolution result)
        {
            // Ids in live are unique by this point because duplicates were excluded in step 1, so
            // ToDictionary cannot throw on a repeated key.
            var byId = live.ToDictionary(m => m.Id, m => m, StringComparer.OrdinalIgnoreCase);

            // afterEdges[m] = the set of mods that must be placed BEFORE m. Dependencies and loadAfter
            // feed this directly; loadBefore is the same edge written from the other side.
            var afterEdges = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in live) afterEdges[m.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void Add(string? first, string? then)
            {
                if (first == null || then == null) return;
                if (Same(first, then)) return;                  // self-edge is not an edge
                // Edges to mods that are absent or were excluded are dropped: loadAfter/loadBefore
                // only order mods that are actually loading, and a missing required dep was
                // already excluded.
                if (!byId.ContainsKey(first) || !byId.ContainsKey(then)) return; // vanished: ordering only
                afterEdges[then].Add(first);
            }

            foreach (var m in live)
            {
                // Optional dependencies also create an edge, so a present optional dep still loads
                // first.
                foreach (var d in Safe(m.Requires)) Add(d?.Id, m.Id);          // dependency runs first
                foreach (var a in Safe(m.LoadAfter)) Add(a, m.Id);
                foreach (var b in Safe(m.LoadBefore)) Add(m.Id, b);            // forward edge
            }

            // Kahn: repeatedly emit the first mod in (LoadOrder, Id) order whose prerequisites are out.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ordered = new List<ModNode>();
            // Starting from the (LoadOrder, Id) order and always taking the first ready mod makes
            // the output depend only on the constraints and that order, not on input order.
            var remaining = live.OrderBy(m => m.LoadOrder)
                                .ThenBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                                .ToList();

            while (remaining.Count > 0)
            {
                // A mod is ready when none of its prerequisites is still in remaining. This scan
                // is quadratic or worse in mod count, acceptable for small mod lists.
                var next = remaining.FirstOrDefault(m =>
                    afterEdges[m.Id].All(dep => !remaining.Any(r => Same(r.Id, dep))));
                // No ready mod means every remaining mod waits on another remaining one; mods
                // merely downstream of a cycle are also left here and reported as cycle
                // participants.
                if (next == null) break; // everything left is mutually blocked: a cycle

                ordered.Add(next);
                remaining.Remove(next);
            }

            if (remaining.Count > 0)
            {
                // Report every participant, in a stable order.
                var names = string.Join(", ", remaining.Select(m => m.Id).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
                foreach (var m in remaining)
                    Exclude(result, m.Id, "cycle", $"load-order cycle between: {names}");
            }

            // Mods excluded as a cycle are absent from the returned order.
            return ordered;
        }

        // ------------------------------------------------------------------ version ranges

        /// <summary>True when <paramref name="version"/> satisfies the inclusive [min,max] range. A
        /// missing version never satisfies a non-empty range; an absent range is satisfied by anything.</summary>
        public static bool InRange(string? version, string? min, string? max)
        {
            var hasMin = !string.IsNullOrWhiteSpace(min);
            var hasMax = !string.IsNullOrWhiteSpace(max);
            // With no bounds any version, including a missing one, passes.
            if (!hasMin && !hasMax) return true;          // unconstrained
            if (string.IsNullOrWhiteSpace(version)) return false;
            if (hasMin && Compare(version, min) < 0) return false;
            if (hasMax && Compare(version, max) > 0) return false;
            return true;
        }

        /// <summary>
        /// Dotted numeric comparison ("2.10.0" &gt; "2.9.9") with a case-insensitive per-segment
        /// fallback ("1.0a" vs "1.0b"). Deliberately not a full semver parser: versions here are
        /// simple dotted strings. Missing segments count as "0". Deterministic and total — it never throws.
        /// </summary>
        public static int Compare(string? a, string? b)
        {
            // Case-insensitive equality short-circuits first, so "1.0A" equals "1.0a" without
            // segment parsing.
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return 0;
            var pa = (a ?? "").Split('.');
            var pb = (b ?? "").Split('.');
            var n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                // Missing trailing segments become "0", so "1.2" equals "1.2.0" but "1.2" is less
                // than "1.2.1".
                var sa = i < pa.Length ? pa[i].Trim() : "0";
                var sb = i < pb.Length ? pb[i].Trim() : "0";
                // Numeric compare only when both segments parse; "10" vs "9" compares as 10 > 9,
                // while "1a" vs "10" falls back to ordinal text, where "10" < "1a".
                bool ha = long.TryParse(sa, out long na), hb = long.TryParse(sb, out long nb);
                int c = ha && hb ? na.CompareTo(nb) : String.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
                // Clamped to -1/0/1 so callers can rely on the sign alone.
                if (c != 0) return c > 0 ? 1 : -1;
            }
            return 0;
        }

        // ------------------------------------------------------------------ small helpers

        private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static IEnumerable<T> Safe<T>(IEnumerable<T>? xs) => xs ?? Enumerable.Empty<T>();

        /// <summary>The mod that loads later in the base order — i.e. the one to exclude when two
        /// mods are incompatible. Later loses, so the earlier load-order claim is honoured.</summary>
        private static ModNode Later(ModNode a, ModNode b)
        {
            // Larger LoadOrder loses; on a tie the id later in case-insensitive ordinal order
            // loses, matching the tie-break of the base order.
            if (a.LoadOrder != b.LoadOrder) return a.LoadOrder > b.LoadOrder ? a : b;
            return string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) > 0 ? a : b;
        }

        private static ModNode Other(ModNode pick, ModNode a, ModNode b) =>
            ReferenceEquals(pick, a) ? b : a;

        private static string Range(string? min, string? max)
        {
            var hasMin = !string.IsNullOrWhiteSpace(min);
            var hasMax = !string.IsNullOrWhiteSpace(max);
            if (hasMin && hasMax) return $"{min} … {max}";
            if (hasMin) return $"≥ {min}";
            if (hasMax) return $"≤ {max}";
            return "(any version)";
        }

        private static string RangeSuffix(ModDependency d)
        {
            var r = Range(d.Min, d.Max);
            // Unconstrained dependencies add no range text to the message.
            return r == "(any version)" ? "" : $" {r}";
        }

        private static void Exclude(DependencyResolution result, string modId, string rule, string detail)
        {
            // One exclusion per (mod, rule): cascading fixpoint passes must not stack duplicates.
            if (result.Excluded.Any(e => Same(e.ModId, modId) && e.Rule == rule)) return;
            result.Excluded.Add(new ModExclusion { ModId = modId, Rule = rule, Detail = detail });
        }
    }
}
