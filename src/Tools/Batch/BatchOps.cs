/*
 * Applies one validated batch element to a Grasshopper document through a shared ApplyContext.
 * Most ops follow the same three steps: ask the context to snapshot whatever they will touch
 * (wires, nickname, generic state, modifiers or persistent data), make the change, then queue the
 * affected top-level object for ExpireSolution. Every snapshot lands in the context's single undo
 * record, so the whole batch undoes as one command. BatchPorts works in two phases: Plan decides
 * which port params to drop or create, and Apply registers them later. The static Configure
 * helpers change state without recording anything.
 */
using System.Drawing;
using Cordyceps.Core;
using Cordyceps.Core.Batch;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace Cordyceps.Tools.Batch;

/// <summary>
/// One element of a batch. Validation ran to completion BEFORE any op existed; Apply carries
/// the mutation and its undo-record wiring.
/// </summary>
internal abstract class BatchOp
{
    public abstract void Apply(ApplyContext ctx);

    /// <summary>"node[i]/field" - the PATH names what is wrong.</summary>
    public string Path { get; set; }
}

internal sealed class DeleteOp : BatchOp
{
    public List<IGH_DocumentObject> Objects { get; } = [];

    /// <summary>
    /// Works in two passes so that every wire is snapshotted while all connections still exist,
    /// before any object is removed.
    /// </summary>
    public override void Apply(ApplyContext ctx)
    {
        // Holds the owners of params fed by deleted objects. It may contain duplicates, because
        // Expire keys by guid, and it may contain deleted objects, which are filtered out below.
        var dependents = new List<IGH_DocumentObject>();
        foreach (var obj in Objects)
        {
            foreach (var p in BatchItem.LiveInputs(obj))
                ctx.RecordWires(p);
            foreach (var p in BatchItem.LiveOutputs(obj))
                foreach (var r in p.Recipients.ToList())
                {
                    // Snapshot each recipient's sources before the removal severs them.
                    ctx.RecordWires(r);
                    dependents.Add(ApplyContext.Owner(r));
                }
        }
        // This pass starts only after every wire is recorded. A recipient that is itself being
        // deleted was therefore captured before any removal touched it.
        foreach (var obj in Objects)
        {
            // The remove event is created before RemoveObject, so it captures the object while it
            // is still in the document.
            ctx.Append(ctx.Doc.UndoUtil.CreateRemoveObjectEvent("Delete", obj));
            ToolHelpers.GetOwnerDocument(obj, ctx.Doc).RemoveObject(obj, false);
            // Checked after each removal, so an overlong delete stops between objects by throwing
            // BatchTimeoutException.
            ctx.CheckTime();
        }
        // A dependent that OUTLIVES the deletion must answer ExpireSolution.
        var deleted = new HashSet<IGH_DocumentObject>(Objects);
        // Suppose A and B are deleted and A feeds B and C. Then dependents is {B, C}, and only C
        // is queued for expiry.
        foreach (var obj in dependents.Where(s => !deleted.Contains(s)))
            ctx.Expire(obj);
    }
}

internal sealed class DisconnectOp : BatchOp
{
    public IGH_Param Source { get; set; }
    public IGH_Param Target { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        // The target's sources are snapshotted before RemoveSource so that undo can restore this
        // wire.
        ctx.RecordWires(Target);
        Target.RemoveSource(Source);
        // Expires the target's top-level owner: the component for a component input, or the param
        // itself when it stands alone.
        ctx.ExpireOwner(Target);
    }
}

internal sealed class AddOp : BatchOp
{
    public IGH_DocumentObject Object { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        ctx.Doc.AddObject(Object, false, int.MaxValue);
        // NO EndUndoRecord: the add's event goes straight into the batch record together with
        // everything the object recorded afterwards - ONE command.
        ctx.AddedUnrecorded.Add(Object);
        ctx.Append(ctx.Doc.UndoUtil.CreateAddObjectEvent("Add", Object));
        ctx.AddedUnrecorded.Remove(Object);
        // Queued so the new object solves once the batch finishes.
        ctx.Expire(Object);
    }
}

internal sealed class NicknameOp : BatchOp
{
    public IGH_DocumentObject Object { get; set; }
    public string Nickname { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        ctx.RecordNickname(Object);
        Object.NickName = Nickname;
        // The attributes are laid out again so the new name is drawn.
        Object.Attributes?.ExpireLayout();
        ctx.Expire(Object);
    }
}

internal sealed class PanelOp : BatchOp
{
    public GH_Panel Panel { get; set; }
    public string Text { get; set; }
    public bool? Multiline { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        ctx.RecordGeneric(Panel);
        Configure(Panel, Text, Multiline);
        ctx.Expire(Panel);
    }

    /// <summary>
    /// A null text or a null multiline leaves that setting as it was.
    /// </summary>
    public static void Configure(GH_Panel panel, string text, bool? multiline)
    {
        if (text != null)
            panel.SetUserText(text);
        if (multiline.HasValue)
            panel.Properties.Multiline = multiline.Value;
        panel.Attributes?.ExpireLayout();
    }
}

internal sealed class SliderOp : BatchOp
{
    public GH_NumberSlider Slider { get; set; }
    public SliderConfigPlan Plan { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        ctx.RecordGeneric(Slider);
        Configure(Slider, Plan);
        ctx.Expire(Slider);
    }

    public static void Configure(GH_NumberSlider slider, SliderConfigPlan plan)
    {
        // When the new minimum lies above the current maximum, the maximum is set first. Example:
        // a slider at 0..10 with plan 20..30 becomes 0..30, then 20..30, so the minimum never
        // exceeds the maximum. In every other case the minimum goes first.
        if (plan.SetMinimum && plan.SetMaximum && plan.Minimum > slider.Slider.Maximum)
        {
            slider.Slider.Maximum = plan.Maximum;
            slider.Slider.Minimum = plan.Minimum;
        }
        else
        {
            if (plan.SetMinimum)
                slider.Slider.Minimum = plan.Minimum;
            if (plan.SetMaximum)
                slider.Slider.Maximum = plan.Maximum;
        }
        if (plan.SetDecimals)
            slider.Slider.DecimalPlaces = plan.Decimals;
        // Run SetSliderValue only after the decimals settle.
        if (plan.SetValue)
            slider.SetSliderValue(plan.Value);
        slider.Attributes?.ExpireLayout();
    }
}

internal sealed class ValueListOp : BatchOp
{
    public GH_ValueList List { get; set; }
    public List<KeyValuePair<string, string>> Items { get; set; }
    public int? Select { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        ctx.RecordGeneric(List);
        Configure(List, Items, Select);
        ctx.Expire(List);
    }

    public static void Configure(GH_ValueList list, List<KeyValuePair<string, string>> items, int? select)
    {
        if (items != null)
        {
            // Items are rebuilt from scratch, so existing entries are never merged.
            list.ListItems.Clear();
            foreach (var item in items)
                list.ListItems.Add(new GH_ValueListItem(item.Key, item.Value));
            // Replacing the item list drops the selection, so select the first item unless the
            // caller passed a select. An explicit select still wins.
            select ??= 0;
        }
        // A select outside the range is ignored. Example: select 5 with 3 items selects nothing.
        // With an empty item list the default 0 is not below Count, so nothing is selected either.
        if (select.HasValue && select.Value >= 0 && select.Value < list.ListItems.Count)
            list.SelectItem(select.Value);
        list.Attributes?.ExpireLayout();
    }
}

internal sealed class ToggleOp : BatchOp
{
    public GH_BooleanToggle Toggle { get; set; }
    public bool Value { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        ctx.RecordGeneric(Toggle);
        // The toggle's state is already in the generic snapshot, so assigning Value needs no
        // further recording.
        Toggle.Value = Value;
        ctx.Expire(Toggle);
    }
}

/// <summary>Fills a param's PersistentData, replacing whatever it had.</summary>
internal sealed class StoreValueOp : BatchOp
{
    public IGH_Param Param { get; set; }
    public List<IGH_Goo> Items { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        // PersistentData is snapshotted before Store replaces its contents.
        ctx.RecordPersistent(Param);
        BatchValues.Store(Param, Items);
        ctx.ExpireOwner(Param);
    }
}

/// <summary>A param's data-shaping modifiers: mapping, simplify and reverse.</summary>
internal sealed class ModifierOp : BatchOp
{
    public IGH_Param Param { get; set; }
    public ModifierSet Settings { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        // The modification action is captured before mapping, simplify and reverse change.
        ctx.RecordModifiers(Param);
        Configure(Param, Settings);
        ctx.ExpireOwner(Param);
    }

    public static void Configure(IGH_Param p, ModifierSet s)
    {
        // All three settings are written on every call, so ModifierSet carries the full state
        // rather than a partial change.
        p.DataMapping = ToolHelpers.ToGhDataMapping(s.Mapping);
        p.Simplify = s.Simplify;
        p.Reverse = s.Reverse;
    }
}

/// <summary>Grow/trim a component's variable input or output ports up to a target count.</summary>
internal sealed class PortCountOp : BatchOp
{
    public IGH_Component Component { get; set; }
    public GH_ParameterSide Side { get; set; }
    public List<IGH_Param> Remove { get; } = [];
    public List<IGH_Param> Add { get; } = [];

    /// <summary>
    /// Remove and Add arrive already filled by BatchPorts.Plan. The component is snapshotted before
    /// any registration changes.
    /// </summary>
    public override void Apply(ApplyContext ctx)
    {
        ctx.RecordGeneric(Component);
        BatchPorts.Apply(Component, Side, Remove, Add);
        ctx.Expire(Component);
    }
}

/// <summary>Insert a node between a connection: source -> target becomes
/// source -> newInput -> newOutput -> target.</summary>
internal sealed class InsertOp : BatchOp
{
    public IGH_Param Source { get; set; }
    public IGH_Param Target { get; set; }
    public IGH_Param NewInput { get; set; }
    public IGH_Param NewOutput { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        ctx.RecordWires(Target);
        // ReplaceSource swaps the target's source to NewOutput. NewInput then takes over the
        // original source.
        Target.ReplaceSource(Source, NewOutput);
        NewInput.AddSource(Source);
        ctx.ExpireOwner(Target);
        ctx.ExpireOwner(NewInput);
    }
}

internal sealed class WireOp : BatchOp
{
    public IGH_Param Source { get; set; }
    public IGH_Param Target { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        // A pair that is already wired records nothing and expires nothing, so repeating a wire is
        // a no-op.
        if (Target.Sources.Contains(Source))
            return; // already wired
        ctx.RecordWires(Target);
        Target.AddSource(Source);
        ctx.ExpireOwner(Target);
    }
}

internal sealed class GroupCreateOp : BatchOp
{
    public List<Guid> Members { get; } = [];
    public GH_Group Group { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        // Membership before the add so a fresh group publishes its final bounds on add.
        foreach (var id in Members)
            Group.AddObject(id);
        ctx.Doc.AddObject(Group, false, int.MaxValue);
        ctx.AddedUnrecorded.Add(Group);
        ctx.Append(ctx.Doc.UndoUtil.CreateAddObjectEvent("Group", Group));
        ctx.AddedUnrecorded.Remove(Group);
        // The group is not queued in ToExpire. Only its caches are refreshed after the add.
        Group.ExpireCaches();
    }
}

internal sealed class GroupExtendOp : BatchOp
{
    public GH_Group Group { get; set; }
    public List<Guid> Members { get; } = [];
    public Color? Colour { get; set; }

    public override void Apply(ApplyContext ctx)
    {
        // Captured once before the first membership change.
        ctx.RecordGeneric(Group);
        foreach (var id in Members)
        {
            // IDs already in the group are skipped, so no member is added twice.
            if (!Group.ObjectIDs.Contains(id))
                Group.AddObject(id);
        }
        // A null Colour keeps the current colour.
        if (Colour != null)
            Group.Colour = Colour.Value;
        Group.ExpireCaches();
    }
}

internal static class BatchPorts
{
    /// <summary>Grow/trim decision. The set must be a variable-parameter component.</summary>
    public static bool Plan(IGH_Component comp, IGH_VariableParameterComponent v, GH_ParameterSide side,
        int target, List<IGH_Param> remove, List<IGH_Param> add, out string error)
    {
        error = null;
        var existing = side == GH_ParameterSide.Input ? comp.Params.Input : comp.Params.Output;
        var name = side == GH_ParameterSide.Input ? "inputs" : "outputs";
        var count = existing.Count;
        // Trims from the last port backward down to target. With 5 ports and target 3, it checks
        // index 4 and then index 3, queuing both for removal. The first refusal stops the loop
        // with an error naming i + 1.
        for (var i = count - 1; i >= target; i--)
        {
            if (!v.CanRemoveParameter(side, i))
            {
                error = $"{comp.Name} can't have fewer than {i + 1} {name}";
                return false;
            }
            remove.Add(existing[i]);
        }
        // Grows from count up to target. With 2 ports and target 4, it creates params at indices 2
        // and 3, which stay unregistered until Apply. At most one of the two loops runs for a
        // given target.
        for (var i = count; i < target; i++)
        {
            if (!v.CanInsertParameter(side, i))
            {
                error = $"{comp.Name} can't have more than {i} {name}";
                return false;
            }
            var p = v.CreateParameter(side, i);
            if (p == null)
            {
                // name.TrimEnd('s') turns "inputs" or "outputs" into the singular.
                error = $"{comp.Name} didn't create {name.TrimEnd('s')} {i}";
                return false;
            }
            add.Add(p);
        }
        return true;
    }

    /// <summary>Unregisters <paramref name="remove"/> and registers <paramref name="add"/>.</summary>
    public static void Apply(IGH_Component comp, GH_ParameterSide side, List<IGH_Param> remove, List<IGH_Param> add)
    {
        // All removals happen before any registration, then maintenance runs once for both,
        // followed by the parameter-changed notification.
        foreach (var p in remove)
        {
            if (side == GH_ParameterSide.Input)
                comp.Params.UnregisterInputParameter(p);
            else
                comp.Params.UnregisterOutputParameter(p);
        }
        foreach (var p in add)
        {
            if (side == GH_ParameterSide.Input)
                comp.Params.RegisterInputParam(p);
            else
                comp.Params.RegisterOutputParam(p);
        }
        if (comp is IGH_VariableParameterComponent v)
            v.VariableParameterMaintenance();
        comp.Params.OnParametersChanged();
        comp.Attributes?.ExpireLayout();
    }
}
