/*
 * Sweeps one control through a list of values and reports how the canvas responds to each. The
 * busy check runs first, then all work happens on the UI thread. Everything is validated before
 * anything changes: the active document, that the solver is on, the control, the watch list and
 * the step plan. Errors from these checks are collected together and returned in one reply. Each
 * step then sets the control, expires it, solves and records the time, the problem counts and the
 * watched outputs. One `seen` set is shared across all steps, so a problem is reported as new only
 * on the first step that shows it. A `finally` block puts the control back and solves once more.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Cordyceps.Core;
using Cordyceps.Core.Sweep;
using Cordyceps.Tools.Batch;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Tools.Unified;

[McpServerToolType]
public class GhSweepTool
{
    readonly GrasshopperContext _context;

    public GhSweepTool(GrasshopperContext context)
    {
        _context = context;
    }

    [McpServerTool]
    [McpInputSchema("Cordyceps.Tools.Unified.GhSweepSchema.json")]
    [Description("Slider sweep: take one control (number slider, value list or toggle) through a list of values, " +
        "solving once per value, and get one row per value: the watched outputs (item count, branches, a preview), " +
        "the canvas's error and warning counts, the problems that step was the first to show, and the solve time. " +
        "Values are checked before anything is solved; the control goes back to where it was afterwards. " +
        "At most 20 values and 10 watches per call; the sweep stops when 45 s are spent.")]
    public string GhSweep(
        [Description("The slider, value list or toggle to sweep: nickname, ref or GUID prefix")] string control = null,
        [Description("JSON list of values to try, e.g. [0, 0.5, 1] or [\"Box\", \"Sphere\"]; leave out for the control's " +
            "whole set (a value list's items, a toggle's false and true, a whole-number slider's range)")] string values = null,
        [Description("JSON list of outputs to read after each step: 'obj.port' or a parameter")] string watch = null)
    {
        // Solver state is read off the UI thread. A canvas that is solving, or that a dialog seems
        // to hold, gets a busy reply at once instead of waiting behind it.
        var gh = SolverState.Shared.Derive();
        if (gh.ModalInferred || gh.Solving) return StatusEnvelope.BusyResult(gh);

        return _context.ExecuteOnUiThread(() =>
        {
            var errors = new List<string>();
            var notes = new List<string>();
            if (!ToolHelpers.TryGetActiveDocument(_context, out var doc, out var activeError))
                return Reply(null, null, notes, new List<string> { activeError });
            // With the solver off, `NewSolution` would leave every watched output stale. Refusing
            // here stops every row from reading the same old data.
            if (!GH_Document.EnableSolutions || !doc.Enabled)
                return Reply(null, null, notes, new List<string> { "the solver is off, so a sweep would read nothing; " +
                    "turn it on with gh_document(action='solver', enabled=true)" });

            IGH_DocumentObject obj = null;
            // Control problems are collected rather than returned straight away, so the watch list
            // and the plan are still checked. One reply can then name every mistake.
            if (string.IsNullOrWhiteSpace(control)) errors.Add("control: name the slider, value list or toggle to sweep");
            else if (ObjectNames.TryResolve(doc, control, out Guid id, out string notFound)) obj = doc.FindObject(id, true);
            else errors.Add("control: " + notFound);
            SweepControl knob = obj == null ? null : Read(obj);
            if (obj != null && knob == null)
                errors.Add($"control: '{control.Trim()}' is a {obj.Name}, not a number slider, value list or toggle");

            var watched = Watches(doc, watch, errors);
            // A plan is built only for a control that was read. Without one there are no steps,
            // and only the watch errors are gathered.
            var steps = knob == null ? new List<SweepStep>() : SweepPlan.Plan(knob, values, errors, notes);
            // Returning here leaves the canvas untouched: no value has been set and nothing has
            // been solved yet.
            if (errors.Count > 0) return Reply(knob, null, notes, errors);

            // A non-null `knob` means `Read` matched a slider, value list or toggle, so `obj` is
            // one of those three kinds.
            var active = (IGH_ActiveObject)obj;
            // The plug-in's own objects are left out of the problem counts, so the server
            // component's own messages never appear in a row.
            var infra = ToolHelpers.GetCordycepsInfrastructureIds(doc);
            // This set lives across all steps. A message already seen is still counted but is not
            // listed again under NewProblems.
            var seen = new HashSet<string>();
            var rows = new JArray();
            // The restorer is built before the first `Set`, so it holds the control's state from
            // before the sweep.
            Action restore = Restorer(obj);
            var budget = Stopwatch.StartNew();
            try
            {
                foreach (var step in steps)
                {
                    // The budget is checked only between steps. The first step always runs, and a
                    // step that starts under budget runs to its end even if it overshoots.
                    if (budget.Elapsed.TotalSeconds >= SweepPlan.TimeBudgetSeconds)
                    {
                        notes.Add($"stopped after {rows.Count} of {steps.Count} steps: the {SweepPlan.TimeBudgetSeconds:0} s budget was spent");
                        break;
                    }
                    Set(obj, step);
                    var row = new SweepStepResult { Label = step.Label };
                    var clock = Stopwatch.StartNew();
                    // Expiring the control marks everything downstream of it stale. `NewSolution`
                    // then recomputes that part before the outputs are read.
                    active.ExpireSolution(false);
                    doc.NewSolution(false);
                    // The time covers only the expire and the solve. Reading the problems and the
                    // watches afterwards is not included.
                    row.SolveMs = clock.ElapsedMilliseconds;
                    Problems(doc, infra, row, seen);
                    foreach (var (name, p) in watched) row.Watch.Add(Watch(name, p));
                    rows.Add(SweepPlan.Line(row));
                }
            }
            finally
            {
                // This runs even if a step throws. The control goes back to its old value and the
                // canvas is solved again, so the outputs match it.
                restore();
                active.ExpireSolution(false);
                doc.NewSolution(false);
            }
            return Reply(knob, rows, notes, errors);
        });
    }

    /// <summary>The control's live state, or null for an object that is not a slider, value list or toggle.</summary>
    static SweepControl Read(IGH_DocumentObject obj)
    {
        // The nickname is used when there is one, otherwise the type name. The same rule names
        // objects in NewProblems.
        string name = string.IsNullOrEmpty(obj.NickName) ? obj.Name : obj.NickName;
        return obj switch
        {
            GH_NumberSlider s => new SweepControl { Kind = SweepControlKind.Slider, Name = name, Minimum = s.Slider.Minimum,
                Maximum = s.Slider.Maximum, Decimals = s.Slider.DecimalPlaces, Current = SweepPlan.Number(s.CurrentValue) },
            GH_ValueList l => new SweepControl { Kind = SweepControlKind.ValueList, Name = name,
                Items = l.ListItems.Select(i => i.Name).ToList(), Current = l.FirstSelectedItem?.Name ?? "nothing selected" },
            GH_BooleanToggle t => new SweepControl { Kind = SweepControlKind.Toggle, Name = name, Current = t.Value ? "true" : "false" },
            _ => null,
        };
    }

    static void Set(IGH_DocumentObject obj, SweepStep step)
    {
        // Each kind reads its own field of the step: Number for a slider, Index for a value list,
        // Flag for a toggle. So the plan must fill the field that matches the control.
        if (obj is GH_NumberSlider s) s.SetSliderValue(step.Number);
        else if (obj is GH_ValueList l) l.SelectItem(step.Index);
        else ((GH_BooleanToggle)obj).Value = step.Flag;
    }

    /// <summary>Puts the control back the way it is now: a value list keeps its exact selection.</summary>
    static Action Restorer(IGH_DocumentObject obj)
    {
        // The slider value is captured now and set again later by the closure.
        if (obj is GH_NumberSlider s) { decimal v = s.CurrentValue; return () => s.SetSliderValue(v); }
        if (obj is GH_ValueList l)
        {
            // Every item's Selected flag is stored and written back one by one. This keeps a
            // multi-selection exactly as it was, which selecting a single index would not do.
            var selected = l.ListItems.Select(i => i.Selected).ToList();
            return () => { for (int i = 0; i < selected.Count; i++) l.ListItems[i].Selected = selected[i]; };
        }
        var t = (GH_BooleanToggle)obj;
        bool was = t.Value;
        return () => t.Value = was;
    }

    /// <summary>The watch list resolved to output ports, as a wire's source end is; a bare name is a list of one.</summary>
    static List<(string Name, IGH_Param Param)> Watches(GH_Document doc, string watch, List<string> errors)
    {
        var found = new List<(string, IGH_Param)>();
        if (string.IsNullOrWhiteSpace(watch)) return found;
        JToken parsed;
        // Text that is not valid JSON is treated as one name. For example, `Area.A` fails to parse
        // and becomes one string token, while `["Area.A","Pts"]` becomes two. A bare `3` parses as
        // an integer and is used as the name "3".
        try { parsed = JToken.Parse(watch.Trim()); }
        catch (JsonException) { parsed = new JValue(watch.Trim()); }
        var tokens = parsed is JArray list ? list.ToList() : new List<JToken> { parsed };
        // Too many entries fail the whole list before any entry is resolved.
        if (tokens.Count > SweepPlan.MaxWatch)
        {
            errors.Add($"watch: at most {SweepPlan.MaxWatch} outputs per call (got {tokens.Count})");
            return found;
        }
        var canvas = new BatchCanvas(doc);
        for (int i = 0; i < tokens.Count; i++)
        {
            // A single entry is reported as `watch`, and an entry in a longer list as `watch[i]`,
            // matching how the user wrote it.
            string path = tokens.Count == 1 ? "watch" : $"watch[{i}]";
            // An entry that is an object or a nested array has no scalar value. It becomes an
            // empty name and is reported as an error.
            string name = (tokens[i] as JValue)?.Value is object v ? Convert.ToString(v, CultureInfo.InvariantCulture).Trim() : "";
            if (name.Length == 0) { errors.Add(path + ": an output like 'obj.port' or a parameter's name"); continue; }
            var (item, port) = canvas.ResolveObjectOrPort(name, path, errors);
            // Entries are resolved on the output side only, so an input port name is rejected
            // here.
            var p = item == null ? null : canvas.ResolvePort(item, port, false, path, errors);
            if (p != null) found.Add((name, p));
        }
        return found;
    }

    /// <summary>Counts the canvas's errors and warnings; a message is new the first step it shows up.</summary>
    static void Problems(GH_Document doc, HashSet<Guid> infra, SweepStepResult row, HashSet<string> seen)
    {
        // Only active objects carry runtime messages. Every message is counted on every step,
        // whether or not it is new.
        foreach (var obj in ToolHelpers.GetActiveObjects(doc, infra).OfType<IGH_ActiveObject>())
        {
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning })
            {
                foreach (string message in obj.RuntimeMessages(level))
                {
                    if (level == GH_RuntimeMessageLevel.Error) row.Errors++; else row.Warnings++;
                    // The key joins instance, level and text. The same text on another object
                    // counts as new, but a message that goes away and comes back on a later step
                    // does not.
                    if (seen.Add($"{obj.InstanceGuid}|{level}|{message}"))
                        row.NewProblems.Add($"{(string.IsNullOrEmpty(obj.NickName) ? obj.Name : obj.NickName)} {level.ToString().ToLowerInvariant()}: {message}");
                }
            }
        }
    }

    static SweepWatchResult Watch(string name, IGH_Param p)
    {
        var data = p.VolatileData;
        // The output's owner is found so its own errors and warnings can explain why it is empty.
        var owner = ApplyContext.Owner(p) as IGH_ActiveObject;
        return new SweepWatchResult
        {
            Name = name,
            Items = data.DataCount,
            Branches = data.PathCount,
            Preview = data.DataCount > 3 ? null : SweepPlan.Preview(data.AllData(false).Select(g => g?.ScriptVariable()).ToList()),
            // Empty beside an error or warning on its own object (an input that failed to collect data,
            // a solve that threw): the step never reached it, so its count is unknown rather than zero.
            Solved = data.DataCount > 0 || owner == null
                || owner.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count + owner.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count == 0,
        };
    }

    static string Reply(SweepControl control, JArray rows, List<string> notes, List<string> errors)
    {
        // Success means no errors. `rows` stays absent when validation failed, because no step was
        // run.
        var reply = new JObject { ["success"] = errors.Count == 0 };
        if (errors.Count > 0) reply["error"] = string.Join("; ", errors);
        if (control != null) reply["control"] = control.Describe();
        if (rows != null) reply["rows"] = rows;
        // Notes and errors are always present, even when empty, and the reply is written as one
        // compact line.
        reply["notes"] = new JArray(notes);
        reply["errors"] = new JArray(errors);
        return reply.ToString(Formatting.None);
    }
}
