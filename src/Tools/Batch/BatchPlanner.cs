/*
 * Turns a batch spec into a BatchPlan: deletes, disconnects, new components, changes to existing
 * objects, inserts, wires and groups, with errors, warnings, counts and hints collected in the
 * plan's report. Plan runs the stages in a fixed order, and each stage reads the wire state that
 * earlier stages left in the _removed and _added sets rather than in the document. So a wire
 * dropped by a delete no longer counts for a later disconnect, insert or wire. New components are
 * built and configured directly, since they are not yet on the canvas. Changes to objects already
 * in the document are only recorded as ops. Layout, value warnings and hints run last, once every
 * wire is known.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Cordyceps.Core;
using Cordyceps.Core.Batch;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace Cordyceps.Tools.Batch;

/// <summary>
/// Validates and plans a batch spec against the Grasshopper document, without touching it.
/// </summary>
/// <remarks>
/// Planning works against a simulation of the document that already includes the spec's own
/// deletes, disconnects, new components, port changes, wires and inserts, so an error anywhere in
/// the spec means nothing is applied: the plan is built completely or not at all.
/// </remarks>
internal sealed class BatchPlanner
{
    private readonly BatchSpec _spec;
    private readonly BatchCanvas _canvas;
    private readonly TypeCatalog _catalog;
    /// <summary>
    /// Both lists are the report's own lists, assigned in the constructor, so each Add here writes
    /// straight into _plan.Report.
    /// </summary>
    private readonly List<string> _errors;
    private readonly List<string> _warnings;

    /// <summary>
    /// The single result object: every stage appends its ops, new objects and counts to it, and
    /// Plan returns it.
    /// </summary>
    private readonly BatchPlan _plan = new BatchPlan();

    // Wires as the spec leaves them, by endpoint identity. Built from the live parameters but kept
    // here only, so nothing a later spec step depends on has been written to the document.
    private readonly HashSet<ValueTuple<Guid, Guid>> _removed = new HashSet<ValueTuple<Guid, Guid>>();
    /// <summary>
    /// Wires the spec creates (inserts and wires), keyed like _removed as (source InstanceGuid,
    /// target InstanceGuid); WireExists treats them as present even though no live parameter shows
    /// them yet.
    /// </summary>
    private readonly HashSet<ValueTuple<Guid, Guid>> _added = new HashSet<ValueTuple<Guid, Guid>>();

    // Constant values are written against the planned parameter, and a later wire on it makes
    // Grasshopper ignore them; the report warns once everything is planned.
    private readonly List<ValueTuple<IGH_Param, string>> _valueTargets =
        new List<ValueTuple<IGH_Param, string>>();

    // New components that could instead be a port setting on the input they feed; the report
    // hints at that setting.
    private readonly List<ValueTuple<BatchItem, string>> _treeComponents =
        new List<ValueTuple<BatchItem, string>>();

    // Items placed by automatic layout (no explicit x/y), mapped to their node id.
    private readonly Dictionary<BatchItem, int> _layoutIds = new Dictionary<BatchItem, int>();
    /// <summary>
    /// Layout node per id from _layoutIds; inserts and wires later fill in its InsertSource,
    /// InsertTarget and Upstream boxes before PlanLayout places it.
    /// </summary>
    private readonly Dictionary<int, AutoLayout.Node> _layout = new Dictionary<int, AutoLayout.Node>();
    /// <summary>
    /// Edges between layout node ids, recorded only for wires whose source and target are both laid
    /// out automatically.
    /// </summary>
    private readonly List<ValueTuple<int, int>> _edges = new List<ValueTuple<int, int>>();

    public BatchPlanner(GH_Document doc, BatchSpec spec)
    {
        _spec = spec;
        // All name, port and object lookups go through this canvas view, which also learns new
        // refs and nicknames as the stages run.
        _canvas = new BatchCanvas(doc);
        _catalog = BatchCatalog.Get();
        _plan.Canvas = _canvas;
        // The error and warning lists are aliased here rather than copied, so nothing has to be
        // merged into the report at the end.
        _errors = _plan.Report.Errors;
        _warnings = _plan.Report.Warnings;
    }

    /// <summary>
    /// Every stage appends to the same fields and plan, so a second call would repeat every stage
    /// on top of the first.
    /// </summary>
    public BatchPlan Plan()
    {
        // Order matters: deletes first, so their wires are gone before disconnects check for them.
        // Components come before sets, so sets can target new refs. Inserts come before wires, so
        // a wire line sees the rewiring an insert made. Layout follows both, because they supply
        // its edges and boxes. Value warnings and hints need the final wire state.
        PlanDeletes();
        PlanDisconnects();
        PlanComponents();
        PlanSets();
        PlanInserts();
        PlanWires();
        PlanGroups();
        PlanLayout();
        WarnWiredValues();
        HintTreeComponents();
        HintTextSplits();
        return _plan;
    }

    // --- Simulation ---

    private static ValueTuple<Guid, Guid> Key(IGH_Param src, IGH_Param tgt)
    {
        // A wire is identified by its two endpoint InstanceGuids, source first, so (A, B) and (B,
        // A) are different wires.
        return new ValueTuple<Guid, Guid>(src.InstanceGuid, tgt.InstanceGuid);
    }

    private bool WireExists(IGH_Param src, IGH_Param tgt)
    {
        // && binds tighter than ||, so a wire exists if it is live and not planned for removal, or
        // if the spec adds it. For example, after an insert on A→B, WireExists(A, B) is false and
        // WireExists(A, newIn) is true.
        return tgt.Sources.Contains(src) && !_removed.Contains(Key(src, tgt))
            || _added.Contains(Key(src, tgt));
    }

    private bool IsNewParam(IGH_Param p)
    {
        // NewParams holds every port of a new component and every port added to an existing one,
        // so either kind can be configured directly rather than through a recorded op.
        return _plan.NewParams.Contains(p);
    }

    /// <summary>
    /// How a port is named in messages: the item's label, followed by "input 'A'" or
    /// "output 'A'" when the item is a component.
    /// </summary>
    private string Port(BatchItem item, IGH_Param p, bool isInput)
    {
        // Standalone parameters, panels and sliders are named by their label alone, since they
        // have a single port on each side.
        if (item.Obj is IGH_Component)
        {
            return item.Label + " " + (isInput ? "input" : "output") + " '" + p.NickName + "'";
        }
        return item.Label;
    }

    /// <summary>What is currently wired into a target, for error messages.</summary>
    private string SourcesOf(IGH_Param tgt)
    {
        // Only live sources the spec has not removed are listed; wires the spec adds are not, so
        // the message describes the document as the earlier stages leave it.
        List<IGH_Param> sources = tgt.Sources.Where(s => !_removed.Contains(Key(s, tgt))).ToList();
        if (sources.Count == 0)
        {
            return "nothing is wired into it";
        }
        // At most five sources are named, to keep the message short on heavily wired inputs.
        string list = string.Join(", ", sources.Take(5).Select(s =>
        {
            // Each source is named by the object that owns it, with the output nickname added when
            // that owner is a component.
            IGH_DocumentObject owner = ApplyContext.Owner(s);
            return owner is IGH_Component
                ? _canvas.ExistingLabel(owner) + " output '" + s.NickName + "'"
                : _canvas.ExistingLabel(owner);
        }));
        return "it is fed by " + list;
    }

    // --- delete ---

    private void PlanDeletes()
    {
        // Refs of components the spec creates, compared ordinally (case-sensitive); entries
        // without a ref are left out.
        HashSet<string> newRefs = new HashSet<string>(
            _spec.Components.Select(c => c.Ref).Where(r => r != null), StringComparer.Ordinal);

        List<BatchItem> deleted = new List<BatchItem>();
        // Each entry is checked before anything is marked, so the delete list holds only objects
        // that resolved and may be deleted.
        foreach (DeleteEntry entry in _spec.Delete)
        {
            // A ref the spec creates doesn't exist yet: delete runs first, so there is nothing to
            // delete, but the message should still say so rather than "nothing matches".
            if (newRefs.Contains(entry.Name) && _canvas.SessionRefObject(entry.Name) == null)
            {
                _errors.Add(entry.Path + ": '" + entry.Name + "' is created in this batch; delete runs first, so it can't be deleted here");
                continue;
            }
            // Resolve adds its own error when the name doesn't match, so a null here needs no
            // message.
            BatchItem item = _canvas.Resolve(entry.Name, entry.Path, _errors, false);
            if (item == null)
            {
                continue;
            }
            // Endpoint objects are refused outright, with the refusal text LichenThallus provides.
            if (LichenThallus.IsEndpoint(item.Obj))
            {
                _errors.Add(entry.Path + ": " + LichenThallus.EndpointRefusal(item.Label));
                continue;
            }
            // A second delete of the same object is a warning, not an error, and the object is
            // still counted once.
            if (deleted.Contains(item))
            {
                _warnings.Add(entry.Path + ": " + item.Label + " is already being deleted");
                continue;
            }
            deleted.Add(item);
        }
        // Marking happens only after every entry is checked. Each deleted object's wires in both
        // directions go into _removed, so later stages see them gone without the document
        // changing.
        foreach (BatchItem item in deleted)
        {
            item.Deleted = true;
            _plan.Delete.Objects.Add(item.Obj);
            foreach (IGH_Param output in item.Outputs)
            {
                foreach (IGH_Param target in output.Recipients)
                {
                    _removed.Add(Key(output, target));
                }
            }
            foreach (IGH_Param input in item.Inputs)
            {
                foreach (IGH_Param source in input.Sources)
                {
                    _removed.Add(Key(source, input));
                }
            }
        }
        // Counts distinct objects, so duplicate entries do not inflate it.
        _plan.Report.Counts.Deleted = deleted.Count;
    }

    // --- disconnect ---

    private void PlanDisconnects()
    {
        // Three forms: a wildcard source clears every wire into one input; a wildcard target
        // clears every wire out of one output; two named ends remove that one wire.
        foreach (WireEntry wire in _spec.Disconnect)
        {
            // Errors are compared per entry, so a bad entry records none of its own removals,
            // while earlier good entries stay planned.
            int errorsBefore = _errors.Count;
            List<ValueTuple<IGH_Param, IGH_Param>> removed = new List<ValueTuple<IGH_Param, IGH_Param>>();

            // Wildcard source: every source of the input that is neither already removed nor owned
            // by an infrastructure object is removed.
            if (wire.From.IsWildcard)
            {
                BatchItem target = _canvas.Resolve(wire.To.Obj, wire.Path + "[1]", _errors, false);
                IGH_Param input = target == null ? null : _canvas.ResolvePort(target, wire.To.Port, true, wire.Path + "[1]", _errors);
                if (input != null)
                {
                    removed.AddRange(input.Sources.Where(s => !_removed.Contains(Key(s, input)) && !IsInfra(s))
                        .Select(s => new ValueTuple<IGH_Param, IGH_Param>(s, input)));
                    // An input with nothing left to remove is a warning, since the wanted end
                    // state already holds.
                    if (removed.Count == 0)
                    {
                        _warnings.Add(wire.Path + ": nothing is wired into " + Port(target, input, true));
                    }
                }
            }
            else if (wire.To.IsWildcard)
            {
                BatchItem source = _canvas.Resolve(wire.From.Obj, wire.Path + "[0]", _errors, false);
                IGH_Param output = source == null ? null : _canvas.ResolvePort(source, wire.From.Port, false, wire.Path + "[0]", _errors);
                if (output != null)
                {
                    // Wildcard target: same filtering as above, over the output's recipients.
                    removed.AddRange(output.Recipients.Where(r => !_removed.Contains(Key(output, r)) && !IsInfra(r))
                        .Select(r => new ValueTuple<IGH_Param, IGH_Param>(output, r)));
                    if (removed.Count == 0)
                    {
                        _warnings.Add(wire.Path + ": nothing is wired out of " + Port(source, output, false));
                    }
                }
            }
            else
            {
                // Both ends are resolved before any check, so a spec that names two wrong objects
                // gets both errors in one pass.
                BatchItem source = _canvas.Resolve(wire.From.Obj, wire.Path + "[0]", _errors, false);
                BatchItem target = _canvas.Resolve(wire.To.Obj, wire.Path + "[1]", _errors, false);
                IGH_Param output = source == null ? null : _canvas.ResolvePort(source, wire.From.Port, false, wire.Path + "[0]", _errors);
                IGH_Param input = target == null ? null : _canvas.ResolvePort(target, wire.To.Port, true, wire.Path + "[1]", _errors);
                if (output != null && input != null)
                {
                    // No wire has been added yet at this stage, so only live wires not already
                    // removed by a delete or an earlier disconnect count. Disconnecting the same
                    // wire twice therefore fails the second time.
                    if (!WireExists(output, input))
                    {
                        _errors.Add(wire.Path + ": there is no wire from " + Port(source, output, false)
                            + " to " + Port(target, input, true) + "; " + SourcesOf(input));
                    }
                    else
                    {
                        removed.Add(new ValueTuple<IGH_Param, IGH_Param>(output, input));
                    }
                }
            }
            if (_errors.Count > errorsBefore)
            {
                continue;
            }
            // Committed to _removed here, so later disconnects, inserts and wires in this batch
            // see the wire as gone.
            foreach (ValueTuple<IGH_Param, IGH_Param> pair in removed)
            {
                IGH_Param output = pair.Item1;
                IGH_Param input = pair.Item2;
                _removed.Add(Key(output, input));
                _plan.Disconnects.Add(new DisconnectOp { Path = wire.Path, Source = output, Target = input });
            }
            _plan.Report.Counts.Disconnected += removed.Count;
        }
    }

    /// <summary>
    /// True when the parameter's owning object is in the canvas's InfraIds set; wildcard
    /// disconnects leave such wires in place.
    /// </summary>
    private bool IsInfra(IGH_Param p)
    {
        IGH_DocumentObject owner = ApplyContext.Owner(p);
        return _canvas.InfraIds.Contains(owner.InstanceGuid);
    }

    // --- components ---

    private void PlanComponents()
    {
        // Tracks refs within this spec so a repeated ref is reported once, on its second use.
        HashSet<string> refs = new HashSet<string>(StringComparer.Ordinal);
        foreach (ComponentEntry entry in _spec.Components)
        {
            // An entry without a ref is skipped entirely: no object is created for it here.
            if (entry.Ref == null)
            {
                continue;
            }
            // Every error this entry adds from here on, including those from Create and Configure,
            // marks the item Failed.
            int errorsBefore = _errors.Count;
            if (!refs.Add(entry.Ref))
            {
                _errors.Add(entry.Path + ".ref: '" + entry.Ref + "' is used twice in this batch");
                continue;
            }
            // A ref already held by an object from an earlier batch may be reused only if that
            // object is being deleted in this batch.
            IGH_DocumentObject taken = _canvas.SessionRefObject(entry.Ref);
            if (taken != null && !_plan.Delete.Objects.Contains(taken))
            {
                _errors.Add(entry.Path + ".ref: '" + entry.Ref + "' already names " + _canvas.ExistingLabel(taken)
                    + " from an earlier batch; pick a new ref, or use '" + entry.Ref + "' to refer to that object");
            }
            // Passing null as the item to exclude means any object holding this nickname conflicts
            // with the ref.
            List<BatchItem> holders = _canvas.NicknameHolders(entry.Ref, null);
            if (holders.Count > 0)
            {
                _errors.Add(entry.Path + ".ref: '" + entry.Ref + "' is also the nickname of " + holders[0].Label
                    + "; pick another ref (refs are lowercase by convention)");
            }

            // Creation runs even after a ref error, so a wrong type name is reported in the same
            // pass.
            IGH_DocumentObject obj = Create(entry);
            BatchItem item = new BatchItem
            {
                Obj = obj,
                IsNew = true,
                Ref = entry.Ref,
                Entry = entry,
                Label = obj == null ? "'" + entry.Ref + "'" : "'" + entry.Ref + "' (" + obj.Name + ")"
            };
            if (obj != null)
            {
                // Attributes must exist before Configure, which sets the pivot and reads bounds
                // for layout.
                obj.CreateAttributes();
                Configure(item, entry);
                _plan.NewObjects.Add(obj);
                // Every port of the new object is new, so values and modifiers on them are stored
                // directly instead of as recorded changes.
                foreach (IGH_Param p in BatchItem.LiveInputs(obj).Concat(BatchItem.LiveOutputs(obj)))
                {
                    _plan.NewParams.Add(p);
                }
                // A non-null setting means the component could be replaced by that port setting;
                // HintTreeComponents reports it later.
                string portSetting = BatchCatalog.PortSettingFor(obj);
                if (portSetting != null)
                {
                    _treeComponents.Add(new ValueTuple<BatchItem, string>(item, portSetting));
                }
            }
            // Failed covers both a missing object and any error while configuring, so a
            // half-configured object does not count.
            item.Failed = obj == null || _errors.Count > errorsBefore;
            // The item is added to the canvas and the plan even when it failed.
            _canvas.AddNew(item);
            _plan.NewItems.Add(item);

            // Only successful items are counted and listed in Resolved, with the catalogue path of
            // what was made.
            if (!item.Failed)
            {
                _plan.Report.Counts.Components++;
                _plan.Report.Resolved.Add(new KeyValuePair<string, string>(entry.Ref, BatchCatalog.PathOf(obj)));
            }
        }
    }

    /// <summary>
    /// Creates one component: panels, sliders, value lists and toggles by their concrete types,
    /// everything else from its resolved catalogue entry by GUID.
    /// </summary>
    private IGH_DocumentObject Create(ComponentEntry entry)
    {
        // The four special kinds are built by their concrete types and need no type name.
        switch (entry.Kind)
        {
            case CreateKind.Panel:
                return new GH_Panel();
            case CreateKind.Slider:
                return BatchCatalog.NewSlider();
            case CreateKind.ValueList:
                return new GH_ValueList();
            case CreateKind.Toggle:
                return new GH_BooleanToggle();
        }

        string typeText = entry.TypeText;
        // A null TypeText returns null without an error here; PlanComponents then marks the item
        // Failed.
        if (typeText == null)
        {
            return null;
        }
        // The field name in error paths follows which spec key was used, e.g.
        // "components[2].param" rather than ".type".
        string field = entry.Kind == CreateKind.Param ? "param" : "type";
        string path = entry.Path + "." + field;
        // The last argument asks for a parameter rather than a component when the entry was
        // written with "param".
        TypeResolution resolution = TypeNameRule.Resolve(typeText, _catalog, entry.Kind == CreateKind.Param);
        switch (resolution.Kind)
        {
            case TypeResolutionKind.Resolved:
                // A deprecated match is still used when it is the only one, with a warning naming
                // it.
                if (resolution.UsedDeprecated)
                {
                    _warnings.Add(path + ": '" + entry.TypeText + "' resolved to a deprecated type, "
                        + resolution.Match.Describe() + ", because it was the only match");
                }
                // Emit can still fail for a resolved GUID, which becomes an error, not a silent
                // null.
                IGH_DocumentObject obj = BatchCatalog.Emit(resolution.Match.Guid);
                if (obj == null)
                {
                    _errors.Add(path + ": Grasshopper could not create " + resolution.Match.Describe());
                }
                return obj;

            case TypeResolutionKind.Ambiguous:
            {
                // The part after the last '/', trimmed, e.g. 'Maths/ Addition' gives 'Addition';
                // it is reused in the suggested forms.
                string bare = entry.TypeText.Split('/').Last().Trim();
                // When the candidates mix parameters and components and the entry asked for a
                // component, the message offers both a Category/Name form built from the first
                // component candidate and the "param" key.
                bool bothKinds = resolution.Candidates.Any(x => x.IsParam)
                    && resolution.Candidates.Any(x => !x.IsParam)
                    && entry.Kind == CreateKind.Type;
                string forms = bothKinds
                    ? " Write 'Category/Name' (e.g. '" + resolution.Candidates.First(x => !x.IsParam).Category + "/" + bare
                      + "') or use \"param\": \"" + bare + "\""
                    : " Write 'Category/Name', 'Category/Subcategory/Name' or a GUID";
                _errors.Add(path + ": '" + entry.TypeText + "' is ambiguous: "
                    + string.Join("; ", resolution.Candidates.Take(6).Select(x => x.Describe())) + "." + forms);
                return null;
            }

            case TypeResolutionKind.CategoryMissing:
            {
                // The plugin registry may know which plugin supplies the missing category, and
                // then the message names it and its documentation.
                PluginInfo plugin = PluginRegistry.Instance.GetPluginForCategory(resolution.Category);
                _errors.Add(plugin == null
                    ? path + ": no installed plugin provides the category '" + resolution.Category + "'"
                    : path + ": no installed plugin provides '" + resolution.Category + "'. "
                      + "It belongs to " + plugin.Name + " (" + plugin.Author + "): " + plugin.DocumentationUrl);
                return null;
            }

            case TypeResolutionKind.GuidNotInstalled:
                _errors.Add(path + ": no installed component has GUID " + entry.TypeText
                    + "; its plugin may not be installed");
                return null;

            // No match: a "param" entry that matches only components gets a pointed error telling
            // it to use "type".
            default:
                if (entry.Kind == CreateKind.Param && resolution.NonParamMatches.Count > 0)
                {
                    _errors.Add(path + ": '" + entry.TypeText + "' is a component, not a parameter; use \"type\": \"" + entry.TypeText + "\"");
                    return null;
                }
                // Suggestions, if any, are offered as quoted paths.
                string suggestion = resolution.Suggestions.Count > 0
                    ? " Did you mean " + string.Join(", ", resolution.Suggestions.Select(x => "'" + x.PathText + "'")) + "?"
                    : string.Empty;
                // The plugin hint is added only for bare names; a name with '/' already gives a
                // category.
                string hint = entry.TypeText.Contains("/") ? string.Empty
                    : " If it comes from a plugin, check it is installed, or write 'Category/Name'.";
                _errors.Add(path + ": no " + (entry.Kind == CreateKind.Param ? "parameter" : "component")
                    + " named '" + entry.TypeText + "'." + suggestion + hint);
                return null;
        }
    }

    // --- per-component configuration ---

    private void Configure(BatchItem item, ComponentEntry c)
    {
        IGH_DocumentObject obj = item.Obj;
        // CheckNickname adds its own error when it refuses, and then the nickname is simply not
        // set.
        if (c.Nickname != null && CheckNickname(c.Nickname, item, c.Path + ".nickname"))
        {
            obj.NickName = c.Nickname;
            _canvas.AddNickname(c.Nickname, item);
        }
        // Each case also checks the entry's kind, so only objects made through that kind get its
        // settings.
        switch (obj)
        {
            case GH_Panel panel when c.Kind == CreateKind.Panel:
                // Multiline defaults to false when the entry omits it.
                PanelOp.Configure(panel, c.PanelText, c.Multiline ?? false);
                break;
            case GH_NumberSlider slider when c.Kind == CreateKind.Slider:
                // A slider without a slider block still goes through SliderPlan with an empty
                // spec. A bad range gives a null plan and an error, and the slider is left
                // unconfigured.
                SliderConfigPlan plan = SliderPlan(slider, c.Slider ?? new SliderSpec(), null, c.Path + ".slider");
                if (plan != null)
                {
                    SliderOp.Configure(slider, plan);
                }
                break;
            // A value list is configured only when items are given; the selection may be by index
            // or by name.
            case GH_ValueList list when c.Kind == CreateKind.ValueList && c.ValueList?.Items != null:
                ValueListOp.Configure(list, c.ValueList.Items, SelectionIndex(c.ValueList, c.ValueList.Items));
                break;
            case GH_BooleanToggle toggle when c.Kind == CreateKind.Toggle:
                // A toggle without an explicit value starts false.
                toggle.Value = c.Toggle ?? false;
                break;
        }
        // addOutputs is relative and overrides outputs. For a component with 2 outputs and
        // addOutputs 3, the target becomes 5; a non-component gets 1 + addOutputs, which
        // PlanCounts then refuses.
        int? outputs = c.Outputs;
        if (c.AddOutputs.HasValue && obj is IGH_Component component)
        {
            outputs = component.Params.Output.Count + c.AddOutputs.Value;
        }
        else if (c.AddOutputs.HasValue)
        {
            outputs = 1 + c.AddOutputs.Value;
        }
        if (c.Inputs != null || outputs != null)
        {
            // The field name passed along lets errors point at whichever key the spec used.
            PlanCounts(item, c.Inputs, outputs, c.Path, c.AddOutputs != null ? "addOutputs" : "outputs");
        }
        PlanModifiers(item, c.InputModifiers, true, c.Path + ".inputModifiers");
        PlanModifiers(item, c.OutputModifiers, false, c.Path + ".outputModifiers");

        // Layout is redone so Bounds holds the real size before it is read for automatic layout.
        obj.Attributes.ExpireLayout();
        obj.Attributes.PerformLayout();
        // Both coordinates are needed; with only one, the item goes to automatic layout.
        if (c.X.HasValue && c.Y.HasValue)
        {
            obj.Attributes.Pivot = new PointF((float)c.X.Value, (float)c.Y.Value);
            obj.Attributes.ExpireLayout();
        }
        else
        {
            // No explicit position: collected for automatic layout, which runs once the document's
            // own extent and every batch component's real size are both known.
            int nodeId = _layoutIds.Count;
            _layoutIds[item] = nodeId;
            _layout[nodeId] = new AutoLayout.Node { Id = nodeId, Size = obj.Attributes.Bounds.Size };
        }
    }

    /// <summary>
    /// An explicit index wins over a name. The index is not range-checked here, and a name must
    /// equal an item's key exactly (case-sensitive), giving null when none does.
    /// </summary>
    private static int? SelectionIndex(ValueListSpec spec, List<KeyValuePair<string, string>> items)
    {
        if (spec.SelectedIndex != null)
        {
            return spec.SelectedIndex;
        }
        if (spec.SelectedName == null)
        {
            return null;
        }
        int found = items.FindIndex(kv => kv.Key == spec.SelectedName);
        return found < 0 ? null : found;
    }

    /// <summary>Unique in the canvas and not another item's ref in this batch; true when the item may have it.</summary>
    private bool CheckNickname(string nickname, BatchItem item, string path)
    {
        // The item itself is excluded, so setting an object's own nickname again is not a
        // conflict.
        List<BatchItem> holders = _canvas.NicknameHolders(nickname, item);
        if (holders.Count > 0)
        {
            _errors.Add(path + ": '" + nickname + "' is already the nickname of " + holders[0].Label
                + "; nicknames must be unique");
            return false;
        }
        // Resolve is given a throwaway error list so a failed lookup here adds no message; the
        // nickname is refused only when the batch ref names a different item.
        if (_canvas.IsBatchRef(nickname) && !ReferenceEquals(_canvas.Resolve(nickname, path, new List<string>(), true), item))
        {
            _errors.Add(path + ": '" + nickname + "' is also a ref in this batch; pick another nickname");
            return false;
        }
        // A ref from an earlier batch stays resolvable afterwards; handing its id to a different
        // object would make the pair ambiguous next time.
        IGH_DocumentObject taken = _canvas.SessionRefObject(nickname);
        if (taken != null && !ReferenceEquals(taken, item.Obj))
        {
            _errors.Add(path + ": '" + nickname + "' is also a ref from an earlier batch (for " + _canvas.ExistingLabel(taken) + "); pick another nickname");
            return false;
        }
        return true;
    }

    /// <summary>The range and value a slider will have after this batch sets them; null on an error.</summary>
    private SliderConfigPlan SliderPlan(GH_NumberSlider slider, SliderSpec spec, double? value, string path)
    {
        // A bound the spec leaves out is taken from the slider as it is now.
        double min = spec.Min ?? (double)slider.Slider.Minimum;
        double max = spec.Max ?? (double)slider.Slider.Maximum;
        // A value inside the slider block wins over one passed in from 'value'.
        double? target = spec.Value ?? value;
        // Equal bounds are refused too, since the range must have width.
        if (min >= max)
        {
            _errors.Add(path + ": the range must go up: min " + Fmt(min) + " is not below max " + Fmt(max));
            return null;
        }
        // A narrowed range must still contain the value set with it (or the one already there): the
        // slider clamps a value written outside its range, which would quietly change what was asked.
        if (!target.HasValue && (spec.Min != null || spec.Max != null))
        {
            double current = (double)slider.CurrentValue;
            if (current < min || current > max)
            {
                target = Math.Min(Math.Max(current, min), max);
            }
        }
        // An explicit value outside the range is an error: with min 0, max 10 and value 12 nothing
        // is planned.
        if (target.HasValue && (target.Value < min || target.Value > max))
        {
            _errors.Add(path + ": value " + Fmt(target.Value) + " is outside the range " + Fmt(min) + "–" + Fmt(max));
            return null;
        }
        // NaN marks a bound not given and -1 marks decimals not given; the value is passed as
        // round-trip invariant text, so 0.1 stays "0.1" in any culture.
        return SliderConfig.Plan(spec.Min ?? double.NaN, spec.Max ?? double.NaN,
            target.HasValue ? target.Value.ToString("R", CultureInfo.InvariantCulture) : null,
            spec.Decimals ?? -1);
    }

    private void PlanCounts(BatchItem item, int? inputs, int? outputs, string path, string outputsField)
    {
        // Port counts can only change on a component that is also a variable-parameter component.
        IGH_Component component = item.Obj as IGH_Component;
        IGH_VariableParameterComponent variable = item.Obj as IGH_VariableParameterComponent;
        if (component == null || variable == null)
        {
            _errors.Add(path + ": " + item.Label + " doesn't have a variable number of ports");
            return;
        }
        // Script components are refused here and sent to gh_script.
        if (BatchCatalog.IsScriptComponent(item.Obj))
        {
            _errors.Add(path + ": " + item.Label + " is a script component; set its inputs and outputs with gh_script");
            return;
        }
        (int? target, GH_ParameterSide side, string field)[] sides =
        {
            (inputs, GH_ParameterSide.Input, "inputs"),
            (outputs, GH_ParameterSide.Output, outputsField)
        };
        foreach ((int? target, GH_ParameterSide side, string field) in sides)
        {
            if (target == null)
            {
                continue;
            }
            List<IGH_Param> remove = new List<IGH_Param>();
            List<IGH_Param> add = new List<IGH_Param>();
            string refusal;
            // BatchPorts.Plan fills the lists of ports to remove and add to reach the target
            // count, or gives a refusal text.
            if (!BatchPorts.Plan(component, variable, side, target.Value, remove, add, out refusal))
            {
                _errors.Add(path + "." + field + ": " + refusal);
                continue;
            }
            bool isInput = side == GH_ParameterSide.Input;
            // On a new component the ports are changed at once, and added ports join NewParams so
            // later stages configure them directly.
            if (item.IsNew)
            {
                // New component: its ports change right away, there is nothing wired to guard.
                BatchPorts.Apply(component, side, remove, add);
                foreach (IGH_Param p in add)
                {
                    _plan.NewParams.Add(p);
                }
                continue;
            }
            // A port still wired, after planned removals, can't be removed on an existing
            // component; the user must disconnect it first in the spec.
            List<IGH_Param> wired = remove.Where(p => isInput
                ? p.Sources.Any(s => !_removed.Contains(Key(s, p)))
                : p.Recipients.Any(r => !_removed.Contains(Key(p, r)))).ToList();
            if (wired.Count > 0)
            {
                _errors.Add(path + "." + field + ": can't remove " + (isInput ? "input" : "output")
                    + " '" + wired[0].NickName + "' from " + item.Label + ": it is wired. Disconnect it first");
                continue;
            }
            // For an existing component the change is only recorded, to be applied with the other
            // existing changes.
            PortCountOp op = new PortCountOp { Path = path, Component = component, Side = side };
            op.Remove.AddRange(remove);
            op.Add.AddRange(add);
            _plan.ExistingChanges.Add(op);
            foreach (IGH_Param p in add)
            {
                _plan.NewParams.Add(p);
            }
            // The planned port list keeps the current ports not removed, followed by the added
            // ones, and is stored on the item so it carries its ports as they will be.
            List<IGH_Param> planned = (isInput ? item.Inputs : item.Outputs).Where(p => !remove.Contains(p))
                .Concat(add).ToList();
            if (isInput)
            {
                item.PlannedInputs = planned;
            }
            else
            {
                item.PlannedOutputs = planned;
            }
        }
    }

    private void PlanModifiers(BatchItem item, List<ModifierEntry> entries, bool isInput, string path)
    {
        foreach (ModifierEntry entry in entries)
        {
            // ResolvePort adds its own error on failure, so a null just skips the entry.
            IGH_Param param = _canvas.ResolvePort(item, entry.Port, isInput, path + "." + entry.Port, _errors);
            if (param == null)
            {
                continue;
            }
            // A port on a new component, or one added in this batch, is configured now; a port
            // already in the document gets a recorded change.
            if (item.IsNew || IsNewParam(param))
            {
                ModifierOp.Configure(param, entry.Settings);
            }
            else
            {
                _plan.ExistingChanges.Add(new ModifierOp { Path = path, Param = param, Settings = entry.Settings });
            }
        }
    }

    // --- set ---

    private void PlanSets()
    {
        foreach (SetEntry set in _spec.Set)
        {
            int errorsBefore = _errors.Count;
            // A point value on an existing component is planned as a change, and stopping at the
            // first bad one must undo the ones already planned: the batch applies all or nothing.
            int changesBefore = _plan.ExistingChanges.Count;
            // Returns the item and, when the target names a port such as 'add.A', that port part;
            // otherwise the port part is null.
            ValueTuple<BatchItem, string> targeted = ResolveTarget(set.Target, set.Path + ".target");
            BatchItem item = targeted.Item1;
            string portPath = targeted.Item2;
            if (item == null)
            {
                continue;
            }

            // Point-level: a value supplied to an input puts it as constant data there.
            if (portPath != null)
            {
                if (set.Panel != null || set.Multiline != null || set.Slider != null || set.ValueList != null
                    || set.Nickname != null || set.Inputs != null || set.Outputs != null
                    || set.InputModifiers.Count > 0 || set.OutputModifiers.Count > 0)
                {
                    _errors.Add(set.Path + ": with a port target ('" + set.Target + "') only 'value' can be set; target the object itself for the rest");
                }
                else if (!set.HasValue)
                {
                    _errors.Add(set.Path + ": give a 'value' for '" + set.Target + "'");
                }
                else if (set.Value != null)
                {
                    // Only inputs are resolved, since constant values are stored on inputs.
                    IGH_Param p = _canvas.ResolvePort(item, portPath, true, set.Path + ".target", _errors);
                    if (p != null)
                    {
                        PlanValue(item, p, set.Value, set.Path + ".value");
                    }
                }
            }
            else
            {
                PlanObjectSet(item, set);
            }
            // Only changes recorded for existing objects are dropped on error; the entry is
            // counted only when it added no errors.
            if (_errors.Count > errorsBefore)
            {
                // One wrong option in a set leaves the objects unchanged, not partly changed.
                _plan.ExistingChanges.RemoveRange(changesBefore, _plan.ExistingChanges.Count - changesBefore);
            }
            else
            {
                _plan.Report.Counts.Set++;
            }
        }
    }

    private ValueTuple<BatchItem, string> ResolveTarget(string target, string path)
    {
        // Errors for an unknown object or port go straight into _errors.
        return _canvas.ResolveObjectOrPort(target, path, _errors);
    }

    private void PlanObjectSet(BatchItem item, SetEntry s)
    {
        IGH_DocumentObject obj = item.Obj;
        string path = s.Path;

        if (s.Nickname != null && CheckNickname(s.Nickname, item, path + ".nickname"))
        {
            // The old nickname is kept before any change so the canvas can drop its old entry.
            string old = obj.NickName;
            if (item.IsNew)
            {
                obj.NickName = s.Nickname;
            }
            else
            {
                _plan.ExistingChanges.Add(new NicknameOp { Path = path, Object = obj, Nickname = s.Nickname });
            }
            // The canvas's nickname index is updated for new and existing objects alike, so later
            // entries resolve the new name.
            _canvas.RemoveNickname(old, item);
            _canvas.AddNickname(s.Nickname, item);
            _canvas.Renamed(old, s.Nickname);
        }

        // A bare 'value' on a panel is treated as its text; 'panel' or 'multiline' on anything
        // else is an error.
        if (s.Panel != null || s.Multiline != null || (s.HasValue && obj is GH_Panel))
        {
            if (!(obj is GH_Panel panel))
            {
                _errors.Add(path + ": 'panel' and 'multiline' only apply to panels; " + item.Label + " isn't one");
            }
            else if (s.Panel != null && s.HasValue)
            {
                _errors.Add(path + ": give the panel text once, as 'panel' or 'value'");
            }
            else
            {
                // The value is turned into text, so a list becomes one line per item.
                string text = s.Panel ?? (s.HasValue ? ValueText(s.Value) : null);
                if (item.IsNew)
                {
                    PanelOp.Configure(panel, text, s.Multiline);
                }
                else
                {
                    _plan.ExistingChanges.Add(new PanelOp { Path = path, Panel = panel, Text = text, Multiline = s.Multiline });
                }
            }
        }

        // Errors here are recorded, but SliderPlan still runs; any op it records is dropped again
        // by PlanSets' rollback.
        if (s.Slider != null || (s.HasValue && obj is GH_NumberSlider))
        {
            if (!(obj is GH_NumberSlider slider))
            {
                _errors.Add(path + ".slider: " + item.Label + " isn't a number slider");
            }
            else
            {
                double? value = null;
                if (s.HasValue)
                {
                    if (s.Slider?.Value != null)
                    {
                        _errors.Add(path + ": give the slider value once, in 'slider' or as 'value'");
                    }
                    else if (s.Value?.Kind != BatchValueKind.Number)
                    {
                        // Only a number is accepted as a slider value; a numeric string is
                        // refused.
                        _errors.Add(path + ".value: a slider's value is a number, got " + s.Value?.Describe());
                    }
                    else
                    {
                        value = s.Value.Number;
                    }
                }
                SliderConfigPlan plan = SliderPlan(slider, s.Slider ?? new SliderSpec(), value, path + ".slider");
                if (plan != null)
                {
                    if (item.IsNew)
                    {
                        SliderOp.Configure(slider, plan);
                    }
                    else
                    {
                        _plan.ExistingChanges.Add(new SliderOp { Path = path, Slider = slider, Plan = plan });
                    }
                }
            }
        }

        // A bare 'value' on a value list selects an item; a 'valueList' block on anything else is
        // an error.
        if (s.ValueList != null || (s.HasValue && obj is GH_ValueList))
        {
            if (!(obj is GH_ValueList list))
            {
                _errors.Add(path + ".valueList: " + item.Label + " isn't a value list");
            }
            else
            {
                PlanValueList(item, list, s);
            }
        }

        // A toggle takes a boolean, or text that ParseHelpers.TryParseBool accepts.
        if (s.HasValue && obj is GH_BooleanToggle toggle)
        {
            bool? truth = s.Value?.Kind == BatchValueKind.Boolean ? s.Value.Boolean
                : s.Value?.Kind == BatchValueKind.Text && ParseHelpers.TryParseBool(s.Value.Text, out bool parsed)
                    ? parsed : (bool?)null;
            if (truth == null)
            {
                _errors.Add(path + ".value: a toggle takes true or false, got " + s.Value?.Describe());
            }
            else if (item.IsNew)
            {
                toggle.Value = truth.Value;
            }
            else
            {
                _plan.ExistingChanges.Add(new ToggleOp { Path = path, Toggle = toggle, Value = truth.Value });
            }
        }

        // Port-count changes from a set always report under 'outputs', since set has no
        // addOutputs.
        if (s.Inputs != null || s.Outputs != null)
        {
            PlanCounts(item, s.Inputs, s.Outputs, path, "outputs");
        }
        PlanModifiers(item, s.InputModifiers, true, path + ".inputModifiers");
        PlanModifiers(item, s.OutputModifiers, false, path + ".outputModifiers");

        // These four types handle 'value' in their own blocks above, so it is not also applied
        // generically.
        bool specialized = obj is GH_Panel || obj is GH_NumberSlider || obj is GH_ValueList || obj is GH_BooleanToggle;
        // For other objects, a component needs a port target. The error suggests one built from
        // its first input's nickname, or "0" when it has none. A standalone parameter takes the
        // value itself.
        if (s.HasValue && !specialized && s.Value != null)
        {
            // A component's value goes on one of its inputs, which the target must name.
            if (obj is IGH_Component component)
            {
                IGH_Param single = component.Params.Input.FirstOrDefault();
                _errors.Add(path + ": name the input to set, e.g. target '" + s.Target
                    + "." + (single?.NickName ?? "0") + "'");
            }
            else if (obj is IGH_Param param)
            {
                PlanValue(item, param, s.Value, path + ".value");
            }
            else
            {
                _errors.Add(path + ": " + item.Label + " has no value to set");
            }
        }
    }

    private void PlanValueList(BatchItem item, GH_ValueList list, SetEntry s)
    {
        string path = s.Path;
        // Without new items, the selection is looked up among the list's current items as (name,
        // expression) pairs.
        List<KeyValuePair<string, string>> items = s.ValueList?.Items
            ?? list.ListItems.Select(i => new KeyValuePair<string, string>(i.Name, i.Expression)).ToList();
        int? select = s.ValueList != null ? SelectionIndex(s.ValueList, items) : null;
        // A named selection that matches nothing is an error listing the item names; later checks
        // still run.
        if (s.ValueList != null && s.ValueList.HasSelection && select == null)
        {
            _errors.Add(path + ".valueList.selected: no item '" + (s.ValueList.SelectedName ?? s.ValueList.SelectedIndex.ToString())
                + "'. Items: " + string.Join(", ", items.Select(n => n.Key)));
        }
        // 'value' and 'valueList.selected' both choose the selection, so giving both is an error.
        if (s.HasValue)
        {
            if (s.ValueList != null && s.ValueList.HasSelection)
            {
                _errors.Add(path + ": give the selection once, as 'valueList.selected' or 'value'");
                return;
            }
            else
            {
                // The value is matched first by item name, then by expression. For example, the
                // number 2 becomes "2" and matches an item named or valued "2".
                string wanted = ValueText(s.Value);
                int found = items.FindIndex(n => n.Key == wanted);
                if (found < 0)
                {
                    found = items.FindIndex(n => n.Value == wanted);
                }
                if (found < 0)
                {
                    _errors.Add(path + ".value: no item named '" + wanted + "'. Items: "
                        + string.Join(", ", items.Select(n => n.Key)));
                    return;
                }
                select = found;
            }
        }
        // Items is null when the spec gives none; only the selection is passed then.
        if (item.IsNew)
        {
            ValueListOp.Configure(list, s.ValueList?.Items, select);
        }
        else
        {
            _plan.ExistingChanges.Add(new ValueListOp { Path = path, List = list, Items = s.ValueList?.Items, Select = select });
        }
    }

    private void PlanValue(BatchItem item, IGH_Param p, BatchValue value, string path)
    {
        string error;
        // The value is converted to goo for this parameter's type; the error text comes from the
        // converter.
        if (!BatchValues.TryConvert(value, p, item.Label, out List<IGH_Goo> goos, out error))
        {
            _errors.Add(path + ": " + error);
            return;
        }
        // New parameters get the data now; existing ones get a recorded store.
        if (item.IsNew || IsNewParam(p))
        {
            BatchValues.Store(p, goos);
        }
        else
        {
            _plan.ExistingChanges.Add(new StoreValueOp { Path = path, Param = p, Items = goos });
        }
        // Every target is kept, so WarnWiredValues can flag values that a wire will override.
        _valueTargets.Add(new ValueTuple<IGH_Param, string>(p, path));
    }

    private static string ValueText(BatchValue v)
    {
        // A missing value and an explicit null both give empty text.
        if (v == null)
        {
            return string.Empty;
        }
        switch (v.Kind)
        {
            case BatchValueKind.Text:
                return v.Text;
            case BatchValueKind.Number:
                // Round-trip invariant format, so 1.5 is "1.5" whatever the culture.
                return v.Number.ToString("R", CultureInfo.InvariantCulture);
            case BatchValueKind.Boolean:
                return v.Boolean ? "true" : "false";
            case BatchValueKind.List:
                // List items are joined with newlines, recursively, matching a panel's
                // one-item-per-line text.
                return string.Join("\n", v.Items.Select(ValueText));
            case BatchValueKind.Null:
                return string.Empty;
            default:
                return v.Describe();
        }
    }

    // --- insert ---

    private void PlanInserts()
    {
        foreach (InsertEntry insert in _spec.Insert)
        {
            int errorsBefore = _errors.Count;
            // The component being inserted must be a ref created in this batch.
            if (!_canvas.IsBatchRef(insert.Ref))
            {
                _errors.Add(insert.Path + ".ref: '" + insert.Ref + "' must be a component created in this batch");
                continue;
            }
            BatchItem item = _canvas.Resolve(insert.Ref, insert.Path + ".ref", _errors, true);
            if (item == null || insert.OnFrom == null || insert.OnTo == null)
            {
                continue;
            }
            BatchItem source = _canvas.Resolve(insert.OnFrom.Obj, insert.Path + ".on[0]", _errors, true);
            BatchItem target = _canvas.Resolve(insert.OnTo.Obj, insert.Path + ".on[1]", _errors, true);
            if (source == null || target == null)
            {
                continue;
            }
            // Both ends of the wire must be existing objects; new objects have no wires yet.
            if (source.IsNew || target.IsNew)
            {
                _errors.Add(insert.Path + ".on: the wire must already exist, and objects new in this batch have no wires yet");
                continue;
            }
            IGH_Param oldOut = _canvas.ResolvePort(source, insert.OnFrom.Port, false, insert.Path + ".on[0]", _errors);
            IGH_Param oldIn = _canvas.ResolvePort(target, insert.OnTo.Port, true, insert.Path + ".on[1]", _errors);
            IGH_Param newIn = _canvas.ResolvePort(item, insert.In, true, insert.Path + ".in", _errors);
            IGH_Param newOut = _canvas.ResolvePort(item, insert.Out, false, insert.Path + ".out", _errors);
            if (oldOut == null || oldIn == null || newIn == null || newOut == null)
            {
                continue;
            }
            // A wire removed by a delete or disconnect earlier in the spec fails this check, with
            // the current sources listed.
            if (!WireExists(oldOut, oldIn))
            {
                _errors.Add(insert.Path + ".on: there is no wire from " + Port(source, oldOut, false)
                    + " to " + Port(target, oldIn, true) + "; " + SourcesOf(oldIn));
                continue;
            }
            // Port resolution errors are checked only after all four ports are tried, so each bad
            // port is reported.
            if (_errors.Count > errorsBefore)
            {
                continue;
            }

            // With existing A→B and new N: A→B is removed, and A→N.in and N.out→B are added, so
            // later wire lines see the rewired chain.
            _removed.Add(Key(oldOut, oldIn));
            _added.Add(Key(oldOut, newIn));
            _added.Add(Key(newOut, oldIn));
            _plan.Inserts.Add(new InsertOp { Path = insert.Path, Source = oldOut, Target = oldIn, NewInput = newIn, NewOutput = newOut });
            _plan.Report.Counts.Inserts++;
            // An auto-placed insert gets the boxes of both ends, so layout can place it between
            // them.
            if (_layoutIds.TryGetValue(item, out int nodeId))
            {
                _layout[nodeId].InsertSource = _canvas.Box(source.Obj);
                _layout[nodeId].InsertTarget = _canvas.Box(target.Obj);
            }
        }
    }

    // --- wire ---

    private void PlanWires()
    {
        foreach (WireEntry wire in _spec.Wires)
        {
            // A wire an earlier line (or an insert) already made is reported, not repeated, so a
            // spec listing the same chain twice builds it once.
            BatchItem source = _canvas.Resolve(wire.From.Obj, wire.Path + "[0]", _errors, true);
            BatchItem target = _canvas.Resolve(wire.To.Obj, wire.Path + "[1]", _errors, true);
            IGH_Param output = source == null ? null : _canvas.ResolvePort(source, wire.From.Port, false, wire.Path + "[0]", _errors);
            IGH_Param input = target == null ? null : _canvas.ResolvePort(target, wire.To.Port, true, wire.Path + "[1]", _errors);
            if (output == null || input == null)
            {
                continue;
            }
            // Only a direct wire from an item into itself is checked here.
            if (ReferenceEquals(source, target))
            {
                _errors.Add(wire.Path + ": wiring " + source.Label + " into itself would make a loop");
                continue;
            }
            // Checked against the simulated state, so a wire made by an earlier line or an insert
            // is skipped with a warning.
            if (WireExists(output, input))
            {
                _warnings.Add(wire.Path + ": " + Port(source, output, false) + " is already wired to "
                    + Port(target, input, true) + "; skipped");
                continue;
            }
            _added.Add(Key(output, input));
            _plan.Wires.Add(new WireOp { Path = wire.Path, Source = output, Target = input });
            _plan.Report.Counts.Wires++;
            // Both ends auto-placed gives a layout edge; otherwise the upstream box of the source
            // is recorded on the target's node.
            if (_layoutIds.TryGetValue(source, out int fromId) && _layoutIds.TryGetValue(target, out int toId))
            {
                _edges.Add(new ValueTuple<int, int>(fromId, toId));
            }
            else if (_layoutIds.TryGetValue(target, out int downstreamId) && !source.IsNew)
            {
                // An existing object wired into something being laid out: make room.
                _layout[downstreamId].Upstream.Add(_canvas.Box(source.Obj));
            }
            else if (_layoutIds.TryGetValue(target, out int downstreamNew) && source.IsNew
                && source.Entry?.X != null)
            {
                // Explicitly positioned and not moved by layout: this keeps the feeding wires
                // clear of it.
                _layout[downstreamNew].Upstream.Add(source.Obj.Attributes.Bounds);
            }
        }
    }

    // --- group ---

    private void PlanGroups()
    {
        // Names of groups created in this batch, to catch one name created twice.
        HashSet<string> creating = new HashSet<string>(StringComparer.Ordinal);
        foreach (GroupEntry entry in _spec.Groups)
        {
            int errorsBefore = _errors.Count;
            Color? colour = null;
            // An unparsable colour is an error, but members are still resolved so their errors
            // show too.
            if (entry.Color != null)
            {
                Color parsed;
                if (TryParseGroupColour(entry.Color, out parsed))
                {
                    colour = MatchExistingAlpha(parsed, entry.Color);
                }
                else
                {
                    _errors.Add(entry.Path + ".color: '" + entry.Color + "' isn't a colour; use '#RRGGBB' or '#AARRGGBB'");
                }
            }
            // Members are kept by InstanceGuid, each at most once; one that fails to resolve is
            // skipped after its error.
            List<Guid> members = new List<Guid>();
            for (int i = 0; i < entry.Members.Count; i++)
            {
                BatchItem member = _canvas.Resolve(entry.Members[i], entry.Path + ".members[" + i + "]", _errors, true);
                if (member != null && LichenThallus.IsEndpoint(member.Obj))
                {
                    // An endpoint can't be inside any group.
                    _errors.Add(entry.Path + ".members[" + i + "]: " + LichenThallus.EndpointRefusal(member.Label));
                    continue;
                }
                if (member != null && !members.Contains(member.Obj.InstanceGuid))
                {
                    members.Add(member.Obj.InstanceGuid);
                }
            }

            // A name creates a new group; otherwise 'extend' adds to an existing one.
            if (entry.Name != null)
            {
                if (_canvas.Groups.Any(x => x.NickName == entry.Name))
                {
                    _errors.Add(entry.Path + ".name: a group named '" + entry.Name
                        + "' already exists; to add to it use {\"extend\": \"" + entry.Name + "\", \"members\": [...]}");
                }
                else if (!creating.Add(entry.Name))
                {
                    _errors.Add(entry.Path + ".name: '" + entry.Name + "' is created twice in this batch");
                }
                // Any error from this entry, including colour or member errors, stops the group
                // from being planned.
                if (_errors.Count > errorsBefore)
                {
                    continue;
                }
                // A new group object, not yet in the document; the create op carries it and its
                // members.
                GH_Group group = new GH_Group { NickName = entry.Name, Name = entry.Name };
                if (colour.HasValue)
                {
                    group.Colour = colour.Value;
                }
                group.CreateAttributes();
                GroupCreateOp create = new GroupCreateOp { Path = entry.Path, Group = group };
                create.Members.AddRange(members);
                _plan.Groups.Add(create);
            }
            else
            {
                GH_Group group = FindGroup(entry.Extend, entry.Path + ".extend");
                // A group LichenThallus treats as a thallus can't be extended.
                if (group != null && LichenThallus.IsThallus(group))
                {
                    _errors.Add(entry.Path + ".extend: " + LichenThallus.MembershipRefusal(group.NickName));
                }
                if (group == null || _errors.Count > errorsBefore)
                {
                    continue;
                }
                GroupExtendOp extend = new GroupExtendOp { Path = entry.Path, Group = group, Colour = colour };
                extend.Members.AddRange(members);
                _plan.Groups.Add(extend);
            }
            _plan.Report.Counts.Groups++;
        }
    }

    private GH_Group FindGroup(string name, string path)
    {
        // An exact nickname match is tried first; one match wins.
        List<GH_Group> matches = _canvas.Groups.Where(x => x.NickName == name).ToList();
        if (matches.Count == 1)
        {
            return matches[0];
        }
        // Several groups with the name are an error listing up to five GUID prefixes to choose
        // from.
        if (matches.Count > 1)
        {
            _errors.Add(path + ": " + matches.Count + " groups are named '" + name
                + "'; use a GUID prefix: " + string.Join(", ", matches.Take(5).Select(x => _canvas.Prefix(x.InstanceGuid))));
            return null;
        }
        Guid guid;
        // A full GUID or a GUID prefix is matched against each group's lowercase "D" form. Only a
        // single match is accepted; otherwise it falls through to the not-found error.
        if (Guid.TryParse(name, out guid) || BatchNames.LooksLikeGuidPrefix(name))
        {
            List<GH_Group> byGuid = _canvas.Groups.Where(x => x.InstanceGuid.ToString("D")
                .StartsWith(name.ToLowerInvariant(), StringComparison.Ordinal)).ToList();
            if (byGuid.Count == 1)
            {
                return byGuid[0];
            }
        }
        // The error suggests the closest name, else lists up to ten groups, else says there are
        // none yet.
        string closest = BatchNames.Closest(name, _canvas.Groups.Select(x => x.NickName));
        _errors.Add(path + ": no group named '" + name + "'."
            + (closest != null ? " Did you mean '" + closest + "'?"
               : _canvas.Groups.Count > 0
                   ? " Groups: " + string.Join(", ", _canvas.Groups.Take(10).Select(x => x.NickName))
                   : " There are no groups yet; use 'name' to create one"));
        return null;
    }

    /// <summary>
    /// A colour given without alpha takes the alpha of an existing group with the same RGB, so it
    /// keeps that group's translucency; a colour given as '#AARRGGBB' is used as it stands.
    /// </summary>
    private Color MatchExistingAlpha(Color colour, string text)
    {
        // Eight hex digits after '#' mean the alpha was given, so the colour is used as it stands.
        if (text.Trim().TrimStart('#').Length == 8)
        {
            return colour;
        }
        // The first existing group with the same RGB lends its alpha. For example, '#FF8000'
        // beside a group coloured (90, 255, 128, 0) becomes alpha 90.
        GH_Group match = _canvas.Groups.FirstOrDefault(x => x.Colour.R == colour.R
            && x.Colour.G == colour.G && x.Colour.B == colour.B);
        return match == null ? colour : Color.FromArgb(match.Colour.A, colour.R, colour.G, colour.B);
    }

    /// <summary>
    /// Accepts an explicit "#AARRGGBB", which is what a group's recorded colour is; anything else
    /// goes through ToolHelpers at a constant translucency.
    /// </summary>
    internal static bool TryParseGroupColour(string text, out Color colour)
    {
        // Surrounding spaces and a leading '#' are dropped before checking for the eight-digit
        // form.
        string t = text.Trim().TrimStart('#');
        int argb;
        // Hex parsing into int keeps the full 32-bit pattern, so "80FF0000" gives alpha 128 with
        // red 255.
        if (t.Length == 8 && int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
        {
            colour = Color.FromArgb(argb);
            return true;
        }
        Color parsed;
        if (ToolHelpers.TryParseColor(text.Trim(), out parsed))
        {
            // Any other form accepted by ToolHelpers gets alpha 150 here; MatchExistingAlpha may
            // replace it.
            colour = Color.FromArgb(150, parsed.R, parsed.G, parsed.B);
            return true;
        }
        colour = Color.Empty;
        return false;
    }

    // --- layout ---

    private void PlanLayout()
    {
        // Failed items are left where they are; only items still valid are laid out.
        List<KeyValuePair<BatchItem, int>> toLayout = _layoutIds
            .Where(kv => !kv.Key.Failed).ToList();
        if (toLayout.Count == 0)
        {
            return;
        }
        // Measured from the document as laid out now, so new components are not placed on top of
        // what is already there.
        List<RectangleF> canvas = _canvas.ExistingItems.Where(i => !i.Deleted)
            .Select(i => _canvas.Box(i.Obj)).Where(b => !b.IsEmpty).ToList();
        List<AutoLayout.Node> nodes = toLayout.Select(kv => _layout[kv.Value]).ToList();
        // New items with explicit x and y also become obstacles.
        foreach (BatchItem positioned in _plan.NewItems.Where(i => !i.Failed && i.Obj != null
            && !_layoutIds.ContainsKey(i)))
        {
            // Explicitly positioned: its space must be stepped around, not built on top of.
            canvas.Add(positioned.Obj.Attributes.Bounds);
        }
        // Positions come back by node id; a node missing from the result keeps its pivot.
        Dictionary<int, PointF> moved = AutoLayout.Place(nodes, _edges, canvas);
        foreach (KeyValuePair<BatchItem, int> kv in toLayout)
        {
            PointF position;
            if (moved.TryGetValue(kv.Value, out position))
            {
                IGH_Attributes attributes = kv.Key.Obj.Attributes;
                // A returned position is the box's top-left, so the pivot's offset inside the box
                // is added back. For example, pivot (110, 55) with bounds at (100, 50) gives an
                // offset of (10, 5); a position of (400, 200) gives pivot (410, 205).
                SizeF fromBox = new SizeF(attributes.Pivot.X - attributes.Bounds.X,
                    attributes.Pivot.Y - attributes.Bounds.Y);
                attributes.Pivot = new PointF(position.X + fromBox.Width, position.Y + fromBox.Height);
                attributes.ExpireLayout();
            }
        }
    }

    private void WarnWiredValues()
    {
        foreach (ValueTuple<IGH_Param, string> target in _valueTargets)
        {
            IGH_Param p = target.Item1;
            string path = target.Item2;
            // A value is ignored if a live source not being removed remains, or if any planned
            // wire or insert targets the parameter.
            if (p.Sources.Any(s => !_removed.Contains(Key(s, p))) || _added.Any(k => k.Item2 == p.InstanceGuid))
            {
                _warnings.Add(path + ": '" + p.NickName + "' is also wired, so its wire's data is used and this value is ignored");
            }
        }
    }

    private void HintTreeComponents()
    {
        // Only components that were created successfully are hinted.
        foreach (ValueTuple<BatchItem, string> created in _treeComponents.Where(t => !t.Item1.Failed))
        {
            BatchItem fanout = created.Item1;
            string setting = created.Item2;
            IGH_Param output = fanout.Outputs.FirstOrDefault();
            // The hint can be exact only when the fan-out's first output feeds exactly one planned
            // wire.
            List<WireOp> wires = _plan.Wires.OfType<WireOp>().Where(w => ReferenceEquals(w.Source, output)).ToList();
            if (wires.Count == 1)
            {
                IGH_Param fedInput = wires[0].Target;
                IGH_DocumentObject fedObject = ApplyContext.Owner(fedInput);
                // The fed object is named by its batch ref when it is new, else by its existing
                // label.
                string fedRef = _plan.NewItems.FirstOrDefault(i => ReferenceEquals(i.Obj, fedObject))?.Ref
                    ?? _canvas.ExistingLabel(fedObject);
                _plan.Report.Hints.Add(fanout.Entry.Path + ": " + fanout.Obj.Name
                    + " could be a port setting: drop it and put \"inputModifiers\": {\""
                    + fedInput.NickName + "\": \"" + setting + "\"} on " + fedRef);
            }
            else
            {
                // With no single planned wire, the hint names only the setting.
                _plan.Report.Hints.Add(fanout.Entry.Path + ": " + fanout.Obj.Name
                    + " could be a port setting ('" + setting + "') on the input it feeds, via inputModifiers");
            }
        }
    }

    /// <summary>
    /// A new panel wired into a new Text Split's first input: a panel already gives one item per
    /// line, so the split is usually not needed.
    /// </summary>
    private void HintTextSplits()
    {
        // Matches on the component's Name exactly, so only components named "Text Split" are
        // considered.
        foreach (BatchItem split in _plan.NewItems.Where(i => !i.Failed
            && i.Obj is IGH_Component c && c.Name == "Text Split"))
        {
            IGH_Param textInput = ((IGH_Component)split.Obj).Params.Input.FirstOrDefault();
            // The first planned wire into the split's first input whose source belongs to a new
            // panel decides the hint.
            BatchItem panel = _plan.Wires.OfType<WireOp>()
                .Where(w => ReferenceEquals(w.Target, textInput))
                .Select(w => _plan.NewItems.FirstOrDefault(i => ReferenceEquals(i.Obj, ApplyContext.Owner(w.Source))))
                .FirstOrDefault(i => i != null && i.Obj is GH_Panel);
            if (panel != null)
            {
                _plan.Report.Hints.Add(split.Entry.Path + ": write '" + panel.Ref + "' one value per line instead"
                    + " (a panel gives one item per line) and wire it on directly; the Text Split isn't needed");
            }
        }
    }

    private static string Fmt(double d)
    {
        // Round-trip invariant format, so messages show exact values such as "0.1" in any culture.
        return d.ToString("R", CultureInfo.InvariantCulture);
    }
}
