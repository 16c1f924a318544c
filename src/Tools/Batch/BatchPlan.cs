/*
 * Holds the validated ops by category, and InOrder yields them in a fixed sequence: delete,
 * disconnects, adds for created items, changes to existing objects, inserts, wires, groups. Wires
 * and groups therefore run after every created node has been added.
 */
using Cordyceps.Core.Batch;
using Grasshopper.Kernel;

namespace Cordyceps.Tools.Batch;

/// <summary>
/// The validated mutation set, applied only after EVERY validation passed.
/// </summary>
internal sealed class BatchPlan
{
    public BatchCanvas Canvas { get; set; }
    public List<BatchItem> NewItems { get; } = [];
    /// <summary>
    /// Items that failed, or that have no object, get no AddOp.
    /// </summary>
    public IEnumerable<BatchItem> Created => NewItems.Where(i => !i.Failed && i.Obj != null);
    public DeleteOp Delete { get; } = new() { Path = "delete" };
    public List<BatchOp> Disconnects { get; } = [];

    public List<BatchOp> ExistingChanges { get; } = [];
    public List<BatchOp> Inserts { get; } = [];
    public List<BatchOp> Wires { get; } = [];
    public List<BatchOp> Groups { get; } = [];

    public HashSet<IGH_Param> NewParams { get; } = [];
    public HashSet<IGH_DocumentObject> NewObjects { get; } = [];
    public BatchReport Report { get; } = new();

    public IEnumerable<BatchOp> InOrder()
    {
        if (Delete.Objects.Count > 0)
            yield return Delete;
        foreach (var d in Disconnects)
            yield return d;
        foreach (var it in Created)
            yield return new AddOp { Path = it.Entry.Path, Object = it.Obj };
        foreach (var o in ExistingChanges)
            yield return o;
        foreach (var o in Inserts)
            yield return o;
        foreach (var o in Wires)
            yield return o;
        foreach (var o in Groups)
            yield return o;
    }

    /// <summary>
    /// Stops at the first yielded op, so a single created item or queued deletion is enough to
    /// count as a change.
    /// </summary>
    public bool HasChanges => InOrder().Any();
}
