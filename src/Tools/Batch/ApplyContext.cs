using System.Diagnostics;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;

namespace Cordyceps.Tools.Batch;

/// <summary>
/// Mutation-phase state for ONE batch. Records Grasshopper undo events as ops are applied.
///
/// 1. A wire/nickname/value must be recorded BEFORE it is touched, and the FIRST recorder wins -
///    that is why every Record* method dedupes by guid.
///
/// 2. Those recorders all skip objects that are NEW in this batch: a created object's own add is
///    its undo entry. IsNew spells the check
///    `NewParams.Contains || NewObjects.Contains(Owner(p))` everywhere.
/// </summary>
internal sealed class ApplyContext
{
    public ApplyContext(GH_Document doc, GH_UndoRecord record, double timeoutSeconds,
        HashSet<IGH_DocumentObject> newObjects, HashSet<IGH_Param> newParams)
    {
        Doc = doc;
        Record = record;
        TimeoutSeconds = timeoutSeconds;
        NewObjects = newObjects;
        NewParams = newParams;
    }

    public GH_Document Doc { get; }
    public GH_UndoRecord Record { get; }
    public double TimeoutSeconds { get; }
    public Stopwatch Clock { get; } = Stopwatch.StartNew();

    /// <summary>guid -> object needing ExpireSolution, owners in this batch only.</summary>
    public Dictionary<Guid, IGH_DocumentObject> ToExpire { get; } = [];
    public HashSet<IGH_DocumentObject> NewObjects { get; }
    public HashSet<IGH_Param> NewParams { get; }

    /// <summary>Objects whose add is being recorded.</summary>
    public List<IGH_DocumentObject> AddedUnrecorded { get; } = [];

    public void CheckTime()
    {
        if (Clock.Elapsed.TotalSeconds > TimeoutSeconds)
            throw new BatchTimeoutException(TimeoutSeconds);
    }

    public void Append(GH_UndoRecord r)
    {
        if (r == null)
            return;
        foreach (var a in r.Actions)
            Record.AddAction(a);
    }

    private bool IsNew(IGH_Param p) =>
        NewParams.Contains(p) || NewObjects.Contains(Owner(p));

    public static IGH_DocumentObject Owner(IGH_Param p) =>
        p.Attributes?.GetTopLevel?.DocObject ?? p;

    private readonly HashSet<Guid> _wires = [];

    public void RecordWires(IGH_Param p)
    {
        if (IsNew(p) || !_wires.Add(p.InstanceGuid))
            return; // a new param's existing wires belong to its creation event, already in the record
        Append(Doc.UndoUtil.CreateWireEvent("Wire", p));
    }

    /// <summary>GenericObjectEvent snapshots at recording time, so every recorder below has to
    /// capture BEFORE the object is touched - and exactly once.</summary>
    private readonly HashSet<Guid> _generic = [];

    public void RecordGeneric(IGH_DocumentObject obj)
    {
        if (NewObjects.Contains(obj) || !_generic.Add(obj.InstanceGuid))
            return;
        Append(Doc.UndoUtil.CreateGenericObjectEvent("Change", obj));
        foreach (var s in BatchItem.LiveInputs(obj))
            RecordWires(s);
    }

    private readonly HashSet<Guid> _nicknames = [];

    public void RecordNickname(IGH_DocumentObject obj)
    {
        if (NewObjects.Contains(obj) || !_nicknames.Add(obj.InstanceGuid))
            return;
        Append(Doc.UndoUtil.CreateNickNameEvent("Nickname", obj));
    }

    private readonly HashSet<Guid> _modifiers = [];

    public void RecordModifiers(IGH_Param p)
    {
        if (IsNew(p) || !_modifiers.Add(p.InstanceGuid))
            return;
        Record.AddAction(new GH_DataModificationAction(p));
    }

    private readonly HashSet<Guid> _persistent = [];

    public void RecordPersistent(IGH_Param p)
    {
        if (IsNew(p) || !_persistent.Add(p.InstanceGuid))
            return;
        Append(BatchValues.PersistentDataEvent(Doc, p));
    }

    /// <summary>NOTE this does NOT check that obj is still on canvas - DeleteOp filters its
    /// survivors against the complete doomed set.</summary>
    public void Expire(IGH_DocumentObject obj)
    {
        if (obj != null)
            ToExpire[obj.InstanceGuid] = obj;
    }

    public void ExpireOwner(IGH_Param p) => Expire(Owner(p));
}
