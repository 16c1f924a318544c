/*
 * Runs a parsed batch against a Grasshopper document. It plans the batch, then returns early for a
 * dry run, a rejected atomic batch or a plan with no changes. Otherwise it applies every planned
 * operation in one undo record while the document is disabled. If applying throws, that record is
 * undone and objects added outside it are removed. On success the record is pushed, created refs
 * are registered and reported by shortest GUID prefix, and one solve may run, after which runtime
 * messages are compared with a snapshot taken before applying. Each outcome is logged and returned
 * as the report's JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Cordyceps.Core;
using Cordyceps.Core.Batch;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;

namespace Cordyceps.Tools.Batch;

internal static class BatchRunner
{
    /// <summary>
    /// Set once the DocumentRemoved handler is attached, so repeated runs don't subscribe it again;
    /// the handler drops a closed document's refs from the registry.
    /// </summary>
    static bool _documentHook;

    /// <summary>
    /// The order of the early exits matters: a dry run returns before the atomic check, so it
    /// reports errors and resolved names even for a batch that would be rejected.
    /// </summary>
    public static string Run(GH_Document doc, BatchSpec spec)
    {
        EnsureDocumentHook();
        // Started before planning, so planning time is taken off the apply budget: with
        // timeoutSeconds 30 and 2 s of planning, ApplyContext gets 28 s.
        var clock = Stopwatch.StartNew();

        BatchPlan plan;
        try
        {
            plan = new BatchPlanner(doc, spec).Plan();
        }
        catch (Exception error)
        {
            DebugLog.Error($"gh_batch planning failed: {error}");
            return new BatchReport { Errors = { "internal error while checking the batch: " + error.Message + ". Nothing was changed" } }.ToJson();
        }

        var report = plan.Report;

        if (spec.Options.DryRun)
        {
            report.DryRun = true;
            // A dry run creates nothing, so planned creations are cleared and the existing named
            // objects from the plan's canvas are listed instead.
            report.Created.Clear();
            report.Existing.AddRange(plan.Canvas.ExistingNamed);
            Log(spec, report, "dry run");
            return report.ToJson();
        }

        // Resolved names are only returned by dry runs.
        report.Resolved.Clear();

        // Without atomic mode, a batch with errors still goes on to apply whatever the plan holds.
        if (!report.Ok && spec.Options.Atomic)
        {
            Log(spec, report, "rejected");
            return report.ToJson();
        }

        if (!plan.HasChanges)
        {
            // The warning is added only when there are no errors, so it isn't shown next to errors
            // that already explain why nothing changed.
            if (report.Ok) report.Warnings.Add("nothing to change");
            Log(spec, report, "nothing to apply");
            return report.ToJson();
        }

        return Apply(doc, spec, plan, clock);
    }

    static string Apply(GH_Document doc, BatchSpec spec, BatchPlan plan, Stopwatch clock)
    {
        var report = plan.Report;
        // Taken before any edit, so CollectRuntime can tell which existing objects' messages
        // changed because of this batch.
        var before = RuntimeSnapshot(doc);
        bool wasEnabled = doc.Enabled;
        // The undo name is built from the planned counts before anything is applied.
        var record = new GH_UndoRecord(UndoName(report.Counts));
        var ctx = new ApplyContext(doc, record, spec.Options.TimeoutSeconds - clock.Elapsed.TotalSeconds, plan.NewObjects, plan.NewParams);

        try
        {
            // Disabling the document keeps solutions from running between operations; the time is
            // checked only after each operation finishes, so one slow operation can overrun the
            // budget.
            doc.Enabled = false;
            foreach (var op in plan.InOrder())
            {
                op.Apply(ctx);
                ctx.CheckTime();
            }
            // Touched objects are expired without recomputing, so the single later solve
            // recalculates them.
            foreach (var touched in ctx.ToExpire.Values)
            {
                if (touched is IGH_ActiveObject active)
                    active.ExpireSolution(false);
            }
        }
        catch (Exception error)
        {
            // Rollback happens before the document is re-enabled; a solution is started afterwards
            // only if both this document and the global solver were on.
            string rollbackError = Rollback(doc, record, ctx);
            doc.Enabled = wasEnabled;
            if (wasEnabled && GH_Document.EnableSolutions)
                doc.NewSolution(false);

            // Changed is true only when rollback itself failed, because the canvas may then be
            // left partly edited.
            report.Changed = rollbackError != null;
            report.RolledBack = rollbackError == null;
            report.Errors.Add(error is BatchTimeoutException
                ? $"{error.Message} (options.timeoutSeconds = {spec.Options.TimeoutSeconds:0.#}); everything was rolled back. " +
                  "Split the batch into smaller blocks"
                : "applying failed (" + error.Message + "); everything was rolled back");
            if (rollbackError != null)
                report.Errors.Add("rollback did not complete (" + rollbackError + "). Check the canvas; Ctrl+Z may not cover this batch");
            DebugLog.Error($"gh_batch apply failed: {error}");
            Log(spec, report, "rolled back");
            Instances.ActiveCanvas?.Invalidate();
            return report.ToJson();
        }
        finally
        {
            // Re-enables the document on the success path, and on any exception thrown from the
            // catch block before it restored the state.
            if (!doc.Enabled && wasEnabled) doc.Enabled = true;
        }

        // The record is pushed only after every operation succeeded, so one Ctrl+Z reverses the
        // whole batch.
        doc.UndoServer.PushUndoRecord(record);
        report.Changed = true;
        report.ApplyMs = clock.ElapsedMilliseconds;

        // Built after applying, so each prefix is unique among all current objects, including the
        // new ones.
        var index = new GuidPrefixIndex(doc.Objects.Select(o => o.InstanceGuid));
        foreach (var item in plan.Created)
        {
            // Keyed by document ID so later batches can use these refs; EnsureDocumentHook clears
            // them when the document closes.
            BatchRefRegistry.Set(doc.DocumentID, item.Ref, item.Obj.InstanceGuid);
            report.Created.Add(new KeyValuePair<string, string>(item.Ref, index.Shortest(item.Obj.InstanceGuid)));
        }

        Solve(doc, spec, plan, ctx, before, wasEnabled);

        Instances.ActiveCanvas?.Invalidate();
        Log(spec, report, "applied");
        return report.ToJson();
    }

    /// <summary>
    /// Returns null when undo succeeds, or the undo's error message otherwise. Objects that were
    /// added without an undo action are removed either way, but only while they are still on the
    /// canvas.
    /// </summary>
    static string Rollback(GH_Document doc, GH_UndoRecord record, ApplyContext ctx)
    {
        string failure = null;
        try
        {
            record.Undo(doc);
        }
        catch (Exception error)
        {
            failure = error.Message;
            DebugLog.Error($"gh_batch rollback failed: {error}");
        }

        foreach (var obj in ctx.AddedUnrecorded)
        {
            if (doc.Objects.Contains(obj))
                doc.RemoveObject(obj, false);
        }
        return failure;
    }

    /// <summary>
    /// solverWasOn is the document's Enabled state before the batch. If it or the global solver was
    /// off, the batch stays unsolved and the solver is left off.
    /// </summary>
    static void Solve(GH_Document doc, BatchSpec spec, BatchPlan plan, ApplyContext ctx,
        Dictionary<Guid, string> before, bool solverWasOn)
    {
        var report = plan.Report;
        if (!spec.Options.Solve)
        {
            report.Solved = false;
            return;
        }
        if (!solverWasOn || !GH_Document.EnableSolutions)
        {
            report.Solved = false;
            report.Warnings.Add("the solver is off, so the batch was applied but not solved; " +
                "it stays off. Turn it on with gh_document(action='solver', enabled=true) to see results");
            return;
        }

        var clock = Stopwatch.StartNew();
        doc.NewSolution(false);
        report.SolveMs = clock.ElapsedMilliseconds;
        report.Solved = true;

        if (spec.Options.ReturnRuntimeMessages)
            CollectRuntime(plan, ctx, before);
    }

    /// <summary>
    /// Maps each active object's GUID to its message signature; inactive objects are left out, so
    /// CollectRuntime never reports them as changed.
    /// </summary>
    static Dictionary<Guid, string> RuntimeSnapshot(GH_Document doc)
    {
        var map = new Dictionary<Guid, string>();
        foreach (var obj in doc.Objects)
        {
            if (obj is IGH_ActiveObject active)
                map[obj.InstanceGuid] = Signature(active);
        }
        return map;
    }

    /// <summary>
    /// A change in level, or in the text or count of errors, warnings or remarks, gives a different
    /// string. For example, one warning "x" gives "Warning||x|".
    /// </summary>
    static string Signature(IGH_ActiveObject a)
    {
        return a.RuntimeMessageLevel.ToString()
            + "|" + string.Join("\n", a.RuntimeMessages(GH_RuntimeMessageLevel.Error))
            + "|" + string.Join("\n", a.RuntimeMessages(GH_RuntimeMessageLevel.Warning))
            + "|" + string.Join("\n", a.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
    }

    /// <summary>
    /// Created objects report all their messages. Existing objects are reported only when their
    /// signature changed, found by a breadth-first walk from the touched objects along output
    /// wires. Notes are stably sorted by level, so within a level created objects come first.
    /// </summary>
    static void CollectRuntime(BatchPlan plan, ApplyContext ctx, Dictionary<Guid, string> before)
    {
        var notes = new List<(int Order, RuntimeNote Note)>();
        var createdRefs = plan.Created.ToDictionary(i => i.Obj.InstanceGuid, i => i.Ref);

        foreach (var item in plan.Created)
            Add(notes, item.Obj, item.Ref, null);

        // The new wires can change solved values downstream, so follow the
        // outputs of every touched component and report those whose messages changed.
        var seen = new HashSet<Guid>();
        var frontier = new Queue<IGH_DocumentObject>(ctx.ToExpire.Values);
        // The seen set stops cycles and shared downstream objects from being revisited, and the
        // 5000 cap bounds the walk on large canvases.
        while (frontier.Count > 0 && seen.Count < 5000)
        {
            var obj = frontier.Dequeue();
            if (!seen.Add(obj.InstanceGuid)) continue;

            // Created objects were already added above, and objects missing from the snapshot were
            // not there before the batch, so neither is reported here.
            if (!createdRefs.ContainsKey(obj.InstanceGuid)
                && obj is IGH_ActiveObject active && before.TryGetValue(obj.InstanceGuid, out var was)
                && was != Signature(active))
            {
                Add(notes, obj, null, plan.Canvas.ExistingLabel(obj));
            }

            // Each recipient is mapped to its owning object so the walk moves from object to
            // object rather than from parameter to parameter.
            foreach (var output in BatchItem.LiveOutputs(obj))
            {
                foreach (var recipient in output.Recipients)
                    frontier.Enqueue(ApplyContext.Owner(recipient));
            }
        }

        foreach (var note in notes.OrderBy(n => n.Order))
            plan.Report.Runtime.Add(note.Note);
    }

    /// <summary>
    /// Created objects are labelled by ref and existing ones by canvas label; an object that isn't
    /// active adds nothing.
    /// </summary>
    static void Add(List<(int, RuntimeNote)> notes, IGH_DocumentObject obj, string reference, string label)
    {
        if (obj is not IGH_ActiveObject active) return;

        (GH_RuntimeMessageLevel Level, int Order)[] levels =
        {
            (GH_RuntimeMessageLevel.Error, 0),
            (GH_RuntimeMessageLevel.Warning, 1),
            (GH_RuntimeMessageLevel.Remark, 2),
        };
        foreach (var (level, order) in levels)
        {
            foreach (string message in active.RuntimeMessages(level))
            {
                notes.Add((order, new RuntimeNote
                {
                    Ref = reference,
                    Obj = label,
                    Level = level.ToString(),
                    Message = message,
                }));
            }
        }
    }

    /// <summary>
    /// Inserts count as wires. For example, 3 components, 4 wires, 1 insert and 2 deletions give
    /// "Hyperceps batch (3 new, 5 wires, 2 deleted)"; all zero counts give just "Hyperceps batch".
    /// </summary>
    static string UndoName(BatchCounts c)
    {
        var parts = new List<string>();
        if (c.Components > 0) parts.Add($"{c.Components} new");
        if (c.Wires + c.Inserts > 0) parts.Add($"{c.Wires + c.Inserts} wires");
        if (c.Set > 0) parts.Add($"{c.Set} set");
        if (c.Deleted > 0) parts.Add($"{c.Deleted} deleted");
        return "Hyperceps batch" + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
    }

    /// <summary>
    /// Created refs are capped at 30 and errors at 50 to bound the log size; timings appear only
    /// once they have been set.
    /// </summary>
    static void Log(BatchSpec spec, BatchReport report, string outcome)
    {
        var c = report.Counts;
        string created = string.Join(", ", report.Created.Take(30).Select(kv => kv.Key + "=" + kv.Value));
        DebugLog.Info(
            $"gh_batch {outcome}: {spec.OperationCount} entries; components {c.Components}, set {c.Set}, inserts {c.Inserts}, " +
            $"wires {c.Wires}, disconnected {c.Disconnected}, deleted {c.Deleted}, groups {c.Groups}; " +
            $"errors {report.Errors.Count}, warnings {report.Warnings.Count}" +
            (report.ApplyMs != null ? $"; apply {report.ApplyMs} ms" : "") +
            (report.SolveMs != null ? $", solve {report.SolveMs} ms" : "") +
            (created.Length > 0 ? "; created " + created : ""));
        foreach (string error in report.Errors.Take(50))
            DebugLog.Warn("gh_batch error: " + error);
    }

    static void EnsureDocumentHook()
    {
        if (_documentHook) return;
        Instances.DocumentServer.DocumentRemoved += (_, removed) =>
        {
            if (removed != null) BatchRefRegistry.Clear(removed.DocumentID);
        };
        _documentHook = true;
    }
}
