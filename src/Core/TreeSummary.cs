/*
 * Summarises a list of branches as a JSON object: totals, the depth and per-branch item ranges,
 * the paths folded into runs, and notes on shape. Describe computes the counts and returns early
 * for an empty list. It then calls Runs, which tests each adjacent pair with Continues, and Notes,
 * handing it the depths and counts it already has. Runs depends on the order the branches arrive
 * in, because only neighbours in that order can join a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core
{
    /// <summary>
    /// Describes a datatree without listing its items: how many branches and items, the depth, and the
    /// paths as runs (a path-range sweep reads as one line). Nulls and empty branches are named so a
    /// zero count can't hide them, and a grafted "one item per branch" tree is named as that.
    /// </summary>
    public static class TreeSummary
    {
        public const int DefaultMaxRuns = 20;

        /// <summary>The most run lines a call may ask for, so a scattered tree (one branch per item)
        /// doesn't come back as a wall of a thousand of them. morePathGroups says how many were left out.</summary>
        public const int MaxRunsCeiling = 500;

        public static JObject Describe(IReadOnlyList<TreeBranch> branches, int maxRuns = DefaultMaxRuns)
        {
            // Clamps the requested run count into 1..MaxRunsCeiling, so 0 or a negative count
            // still shows one run and 1000 shows 500.
            maxRuns = Math.Max(1, Math.Min(maxRuns, MaxRunsCeiling));
            int items = branches.Sum(b => b.Count);
            int nulls = branches.Sum(b => b.Nulls);
            int emptyBranches = branches.Count(b => b.Count == 0);

            var result = new JObject
            {
                ["branches"] = branches.Count,
                ["items"] = items,
            };
            // The nulls and emptyBranches keys appear only when nonzero, so their absence means
            // there are none.
            if (nulls > 0) result["nulls"] = nulls;
            if (emptyBranches > 0) result["emptyBranches"] = emptyBranches;

            // Min and Max below throw on an empty sequence, so an empty tree returns just branches
            // 0 and items 0.
            if (branches.Count == 0) return result;

            int minDepth = branches.Min(b => b.Path.Length);
            int maxDepth = branches.Max(b => b.Path.Length);
            // A uniform value is written as a bare number, and only mixed values get a min/max
            // object: paths of lengths 2 and 3 give min 2, max 3.
            result["depth"] = minDepth == maxDepth
                ? minDepth
                : (JToken)new JObject { ["min"] = minDepth, ["max"] = maxDepth };

            int minItems = branches.Min(b => b.Count);
            int maxItems = branches.Max(b => b.Count);
            result["perBranch"] = minItems == maxItems
                ? minItems
                : (JToken)new JObject { ["min"] = minItems, ["max"] = maxItems };

            var runs = Runs(branches);
            var paths = new JArray();
            foreach (var r in runs.Take(maxRuns)) paths.Add(r);
            result["paths"] = paths;
            // morePathGroups counts the runs cut off: 35 runs with maxRuns 20 show 20 and report
            // 15.
            if (runs.Count > maxRuns) result["morePathGroups"] = runs.Count - maxRuns;

            var notes = Notes(branches, minDepth, maxDepth, nulls, emptyBranches);
            if (notes.Count > 0) result["notes"] = new JArray(notes);

            return result;
        }

        /// <summary>Each maximal run of branches whose paths differ in the last index by one and agree
        /// everywhere else: "{0;0}..{0;9}: 3 each" reads as one line instead of ten identical-shape
        /// ones, which is the whole point of the tool for a range sweep.</summary>
        public static List<string> Runs(IReadOnlyList<TreeBranch> branches)
        {
            var runs = new List<string>();
            int i = 0;
            while (i < branches.Count)
            {
                int j = i;
                // Extends the run while each next branch continues the previous one; j ends on the
                // run's last branch and i jumps past it, so every branch lands in exactly one
                // line.
                while (j + 1 < branches.Count && Continues(branches[j], branches[j + 1]))
                    j++;
                var first = branches[i];
                runs.Add(j == i
                    ? first.PathText + ": " + first.Count
                    : first.PathText + ".." + branches[j].PathText + ": " + first.Count + " each");
                i = j + 1;
            }
            return runs;
        }

        private static bool Continues(TreeBranch a, TreeBranch b)
        {
            // A run needs equal item counts and equal, nonzero path lengths, so a change in count
            // starts a new line even when the paths still step by one.
            if (a.Count != b.Count || a.Path.Length != b.Path.Length || a.Path.Length == 0)
                return false;
            int last = a.Path.Length - 1;
            for (int k = 0; k < last; k++)
                if (a.Path[k] != b.Path[k]) return false;
            // Only the last index may differ, and by exactly +1: 0;4 after 0;3 continues, while
            // 0;5 after 0;3 or 1;0 after 0;9 does not.
            return b.Path[last] == a.Path[last] + 1;
        }

        /// <summary>What the tree's shape says: uneven depths, one item per branch (the grafted
        /// shape), shared leading indices Simplify would remove, empties and nulls. Each note doubles
        /// as a next step, because that's how the line is used.</summary>
        private static List<string> Notes(IReadOnlyList<TreeBranch> branches, int minDepth, int maxDepth, int nulls, int empty)
        {
            var notes = new List<string>();

            if (minDepth != maxDepth)
                notes.Add("paths have different depths (" + minDepth + " to " + maxDepth +
                    "); branches from different sources won't line up. Simplify may help");

            // A single branch is never reported as grafted, even when it holds one item.
            if (branches.Count > 1 && branches.All(b => b.Count == 1))
                notes.Add("one item per branch (grafted shape)");

            if (empty > 0) notes.Add(empty + " empty branch" + (empty == 1 ? "" : "es"));
            if (nulls > 0) notes.Add(nulls + " null item" + (nulls == 1 ? "" : "s"));

            if (minDepth == maxDepth && minDepth > 1 && branches.Count > 0)
            {
                int shared = 0;
                // Counts leading indices equal to the first branch's, stopping before the last
                // index; paths 0;0;0 and 0;0;1 give shared = 2.
                while (shared < minDepth - 1 && branches.All(b => b.Path[shared] == branches[0].Path[shared]))
                    shared++;
                // The note needs a depth above 2, so a two-index path whose first index is shared
                // produces none.
                if (shared > 0 && minDepth > 2)
                    notes.Add("the first " + shared + " path index" + (shared == 1 ? " is" : "es are") +
                        " the same in every branch; Simplify would remove " + (shared == 1 ? "it" : "them"));
            }

            return notes;
        }
    }
}
