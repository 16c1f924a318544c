/*
 * Read-only canvas inspection tool. The busy check runs first, then the active document is found
 * on the UI thread and the request goes to one of two actions. Outline reads the whole document
 * into an OutlineModel once and renders one of three views: the overview, chosen groups, or the
 * objects around one object. Tree resolves one output port and summarises the shape of its last
 * solved data without the items. Every reply is JSON text, and every failure has the form
 * `{success:false, error}`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Cordyceps.Core;
using Cordyceps.Core.Outline;
using Cordyceps.Tools.Batch;
using Grasshopper.Kernel;
using ModelContextProtocol.Server;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Tools.Unified;

[McpServerToolType]
public class GhInspectTool
{
    /// <summary>
    /// Every call's work is marshalled to the UI thread through this context.
    /// </summary>
    readonly GrasshopperContext _context;

    public GhInspectTool(GrasshopperContext context)
    {
        _context = context;
    }

    [McpServerTool]
    [McpInputSchema("Cordyceps.Tools.Unified.GhInspectSchema.json")]
    [Description("Read the Grasshopper canvas without changing it. action='outline' (default): a compact outline " +
        "of the whole canvas (controls, one line per group upstream first, what is outside the groups, problems); " +
        "with group='NAME' (or a JSON list of names) how those groups are wired inside; with id='NAME' the objects " +
        "within depth wires of one object. action='tree' with id='obj.port' (an output) or a parameter: the shape " +
        "of its solved data tree (branches, items, paths as runs, nulls, empty branches) without the items. " +
        "Start with the outline; check outputs with tree after structural changes.")]
    public string GhInspect(
        [Description("'outline' (default) or 'tree'")] string action = null,
        [Description("outline: a group name or id prefix, or a JSON list of them")] string group = null,
        [Description("outline: the object to show the picture around; tree: an output 'obj.port' or a parameter")] string id = null,
        [Description("outline with id: wires to follow each way (default 2, at most 10)")] string depth = null,
        [Description("tree: the most path lines to show (default 20)")] string maxRuns = null)
    {
        // This check runs before marshalling. A solving canvas, or one a dialog holds, gets a busy
        // reply instead of blocking the call.
        var gh = SolverState.Shared.Derive();
        if (gh.ModalInferred || gh.Solving) return StatusEnvelope.BusyResult(gh);

        return _context.ExecuteOnUiThread(() =>
        {
            if (!ToolHelpers.TryGetActiveDocument(_context, out var doc, out var error)) return Failure(error);
            // The action is trimmed and lowercased, so "Tree " works. Null and blank both mean
            // outline.
            switch ((action ?? "outline").Trim().ToLowerInvariant())
            {
                case "outline": case "": return Outline(doc, group, id, depth);
                case "tree": return Tree(doc, id, maxRuns);
                default: return Failure($"unknown action '{action}'; use 'outline' or 'tree'");
            }
        });
    }

    static string Outline(GH_Document doc, string group, string id, string depthText)
    {
        bool hasGroup = !string.IsNullOrWhiteSpace(group), hasId = !string.IsNullOrWhiteSpace(id);
        // Group and id pick different views, so giving both is refused rather than letting one
        // silently win.
        if (hasGroup && hasId) return Failure("give group or id, not both");
        // Depth is parsed before the view is chosen. A bad depth therefore fails the overview and
        // group views too, even though they do not use it.
        if (!TryNumber("depth", depthText, CanvasOutline.DefaultDepth, out int depth, out string error)) return Failure(error);
        OutlineModel m = OutlineReader.Read(doc);
        if (!hasGroup && !hasId) return CanvasOutline.Overview(m).ToString();

        if (hasGroup)
        {
            var names = new List<string>();
            // A leading "[" marks a JSON list such as `["Inputs","Frame"]`. Any other text is one
            // name, kept whole even if it contains commas.
            if (group.TrimStart().StartsWith("["))
            {
                try { names.AddRange(JArray.Parse(group).Select(t => (string)t)); }
                catch (Exception) { return Failure("group: a name or a JSON list of names, e.g. [\"Inputs\", \"Frame\"]"); }
            }
            else names.Add(group);
            var errors = new List<string>();
            var found = CanvasOutline.FindGroups(m, names, errors);
            // If any listed name fails to match, the whole call fails with every error joined. No
            // partial view is returned.
            return errors.Count > 0 ? Failure(string.Join("; ", errors)) : CanvasOutline.Groups(m, found).ToString();
        }

        // The id is turned into a GUID, then looked up in the outline by its "D" form. A group's
        // id shows that group's inner wiring.
        if (!ObjectNames.TryResolve(doc, id, out Guid guid, out error)) return Failure(error);
        string key = guid.ToString("D");
        if (m.NodeById.TryGetValue(key, out var node)) return CanvasOutline.Around(m, node, depth).ToString();
        if (m.GroupById.TryGetValue(key, out var g)) return CanvasOutline.Groups(m, new[] { g }).ToString();
        return Failure($"'{id}' is not a component or parameter on the outline");
    }

    static string Tree(GH_Document doc, string id, string maxRunsText)
    {
        if (string.IsNullOrWhiteSpace(id)) return Failure("action 'tree' needs id: an output as 'obj.port', or a parameter");
        if (!TryNumber("maxRuns", maxRunsText, TreeSummary.DefaultMaxRuns, out int maxRuns, out string error)) return Failure(error);

        var canvas = new BatchCanvas(doc);
        var errors = new List<string>();
        // Both resolvers add their reasons to `errors`. A null port from either step returns all
        // the reasons together.
        var (item, port) = canvas.ResolveObjectOrPort(id.Trim(), "id", errors);
        // Passing `false` resolves the output side, so an input port name fails here.
        IGH_Param output = item == null ? null : canvas.ResolvePort(item, port, false, "id", errors);
        if (output == null) return Failure(string.Join("; ", errors));

        // Volatile data is what the last solve left, so the tree reflects the most recent
        // solution.
        var data = output.VolatileData;
        var branches = data.Paths.Select(p =>
        {
            // A missing branch counts as empty.
            var items = data.get_Branch(p)?.Cast<object>().ToList() ?? new List<object>();
            // For example, path {0;1} holding [a, null, b] becomes TreeBranch([0,1], 3, 1).
            return new TreeBranch(p.Indices, items.Count, items.Count(x => x == null));
        }).ToList();

        var result = TreeSummary.Describe(branches, maxRuns);
        // A component's output is labelled as "port of object", while a free parameter uses its
        // own label.
        result.AddFirst(new JProperty("output", item.Obj is IGH_Component ? output.NickName + " of " + item.Label : item.Label));
        // AddFirst is called twice, so `success` ends up first and `output` second, ahead of the
        // summary's fields.
        result.AddFirst(new JProperty("success", true));
        return result.ToString();
    }

    static bool TryNumber(string name, string text, int fallback, out int value, out string error)
    {
        value = fallback;
        error = null;
        // Blank text keeps the fallback. Otherwise the value must be a whole number in invariant
        // culture, so "2.5" is refused and "-1" is accepted.
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return true;
        error = $"{name}: must be a whole number, got '{text}'";
        return false;
    }

    static string Failure(string error) => new JObject { ["success"] = false, ["error"] = error }.ToString();
}
