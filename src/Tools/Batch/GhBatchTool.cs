/*
 * Exposes the batch as an MCP tool that takes each section as a JSON string. It parses the
 * sections into a spec and rejects structural errors, empty batches and batches over the operation
 * limit. It then polls the shared solver state every 100 ms and runs the batch on the UI thread
 * once Grasshopper isn't solving. A modal dialog returns a busy result at once, and waiting longer
 * than the timeout gives up. Every failure comes back as report JSON that carries only errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Cordyceps.Core;
using Cordyceps.Core.Batch;
using Grasshopper.Kernel;
using ModelContextProtocol.Server;

namespace Cordyceps.Tools.Batch;

[McpServerToolType]
public class GhBatchTool
{
    const int WaitStepMs = 100;
    readonly GrasshopperContext _context;

    public GhBatchTool(GrasshopperContext context)
    {
        _context = context;
    }

    [McpServerTool]
    [McpInputSchema("Cordyceps.Tools.Batch.GhBatchSchema.json")]
    [Description("Apply many Grasshopper canvas edits in ONE call. Use it whenever a request " +
        "needs two or more changes; build large work one block per batch and check each block before the next. " +
        "Create components (exact " +
        "name, 'Category/Name' or GUID; or panel/slider/valueList/toggle/param shortcuts), set values, insert components into existing wires, add and remove wires, delete, and group. " +
        "Order: delete, disconnect, create, set, insert, wires, groups, then one solve. Everything is checked " +
        "first and all errors come back at once; then the batch is applied as one undo step with the solver paused, " +
        "and solved once. Entries name each other by ref; refs keep working in later batches. Name existing objects " +
        "by nickname or GUID prefix. A port is 'obj.port' (index, name or nickname). Graft/flatten/simplify/reverse " +
        "are port settings (inputModifiers/outputModifiers), not components; a list of values is one panel with one " +
        "value per line, not a Text Split. Leave out x/y for automatic left-to-right layout. " +
        "Never rename native components; give capitalised " +
        "nicknames to block-edge parameters and input panels/sliders. After structural changes check outputs with " +
        "gh_inspect(action='tree'). A batch with errors changes nothing, so send the real batch; use " +
        "options.dryRun only to try a few guessed names first.")]
    public string GhBatch(
        [Description("Objects to create")] string components = null,
        [Description("Values and settings to change")] string set = null,
        [Description("New components to put into existing wires")] string insert = null,
        [Description("Connections to add, [output, input]")] string wires = null,
        [Description("Connections to remove, [output, input]")] string disconnect = null,
        [Description("Objects to delete")] string delete = null,
        [Description("Groups to create or extend")] string groups = null,
        [Description("atomic, dryRun, solve, returnRuntimeMessages, maxOperations, timeoutSeconds")] string options = null)
    {
        // The parser collects structural errors into this list rather than throwing, so all of
        // them come back together.
        var structural = new List<string>();
        var spec = BatchSpecParser.Parse(new BatchRawInput
        {
            Components = components, Set = set, Insert = insert, Wires = wires,
            Disconnect = disconnect, Delete = delete, Groups = groups, Options = options,
        }, structural);
        if (structural.Count > 0) return Failure(structural);

        if (spec.IsEmpty)
            return Failure("the batch is empty: give at least one of components, set, insert, wires, disconnect, delete or groups");
        // For example, 250 entries with maxOperations 200 is refused before anything runs.
        if (spec.OperationCount > spec.Options.MaxOperations)
            return Failure($"the batch has {spec.OperationCount} entries; the limit is {spec.Options.MaxOperations} " +
                $"(options.maxOperations, at most {BatchOptions.MaxOperationsCeiling}). Split it into blocks");

        // Waiting here uses the full timeout, and BatchRunner.Run starts its own clock, so time
        // spent waiting is not taken off the apply budget.
        var timeout = TimeSpan.FromSeconds(spec.Options.TimeoutSeconds);
        var waited = Stopwatch.StartNew();

        while (true)
        {
            var gh = SolverState.Shared.Derive();
            if (gh.ModalInferred) return StatusEnvelope.BusyResult(gh);

            if (!gh.Solving)
            {
                // A null result from the UI thread means a solve began after the check, so the
                // loop waits and tries again.
                string result = _context.ExecuteOnUiThread(() =>
                {
                    if (!ToolHelpers.TryGetActiveDocument(_context, out var active, out var activeError))
                        return Failure(activeError);

                    // A solve may have started since the check above; wait and try again.
                    if (active.SolutionState == GH_ProcessStep.Process)
                        return null;

                    return BatchRunner.Run(active, spec);
                });
                if (result != null) return result;
            }

            // Checked after each attempt, so at least one attempt runs even with a zero timeout.
            if (waited.Elapsed > timeout)
                return Failure($"Grasshopper was still solving after {timeout.TotalSeconds:0.#} s, so nothing was changed. " +
                    "Try again when the solve finishes");

            Thread.Sleep(WaitStepMs);
        }
    }

    static string Failure(string error) => Failure(new List<string> { error });

    static string Failure(List<string> errors)
    {
        var report = new BatchReport();
        report.Errors.AddRange(errors);
        return report.ToJson();
    }
}
