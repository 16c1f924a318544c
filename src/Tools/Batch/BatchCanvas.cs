using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Cordyceps.Core;
using Cordyceps.Core.Batch;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Cordyceps.Tools.Batch
{
    /// <summary>
    /// One thing the batch knows about: an object already on the canvas or one the batch will create. The
    /// wirers ask it for its inputs and outputs, which work the same whether the object exists yet or not. A
    /// new item carries a list of ports it is going to have rather than ports that exist, because they do
    /// not exist until the parameters and connections phase has created them.
    /// </summary>
    internal sealed class BatchItem
    {
        public IGH_DocumentObject Obj { get; set; }

        public bool IsNew { get; set; }

        /// <summary>The ref it was created under; null for everything that was already there.</summary>
        public string Ref { get; set; }

        public ComponentEntry Entry { get; set; }

        /// <summary>True when the object could not be created.</summary>
        public bool Failed { get; set; }

        /// <summary>True once the object has been deleted in this batch.</summary>
        public bool Deleted { get; set; }

        /// <summary>A label for error messages: the nickname, a GUID prefix, or the ref.</summary>
        public string Label { get; set; }

        /// <summary>Ports a new object is going to have, in display order. Null for an object already on the canvas.</summary>
        public List<IGH_Param> PlannedInputs { get; set; }

        public List<IGH_Param> PlannedOutputs { get; set; }

        public IReadOnlyList<IGH_Param> Inputs => PlannedInputs ?? LiveInputs(Obj);

        public IReadOnlyList<IGH_Param> Outputs => PlannedOutputs ?? LiveOutputs(Obj);

        /// <summary>The input ports an object on the canvas has. A parameter has one: itself.</summary>
        public static IReadOnlyList<IGH_Param> LiveInputs(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component c) return c.Params.Input.ToList();
            if (obj is IGH_Param p) return AcceptsWires(p) ? new IGH_Param[] { p } : Array.Empty<IGH_Param>();
            return Array.Empty<IGH_Param>();
        }

        /// <summary>The output ports an object on the canvas has. A panel or a pin chains from itself.</summary>
        public static IReadOnlyList<IGH_Param> LiveOutputs(IGH_DocumentObject obj)
        {
            if (obj is IGH_Component c) return c.Params.Output.ToList();
            if (obj is IGH_Param p) return new IGH_Param[] { p };
            return Array.Empty<IGH_Param>();
        }

        /// <summary>
        /// Whether a wire can enter this parameter. A number slider, boolean toggle, value list or button
        /// takes no input wires, and neither does a parameter whose attributes have no input grip.
        /// </summary>
        public static bool AcceptsWires(IGH_Param p) =>
            !(p is GH_NumberSlider || p is GH_BooleanToggle || p is GH_ValueList || p is GH_ButtonObject)
            && (p.Attributes == null || p.Attributes.HasInputGrip);
    }

    /// <summary>
    /// Every object the batch can refer to, registered once before anything is placed. This is what makes
    /// the ordering work: GUID prefixes and nicknames of objects already on the canvas are the same
    /// whether the entry says create first or connect first.
    /// </summary>
    internal sealed class BatchCanvas
    {
        private readonly Dictionary<Guid, BatchItem> _existing = new Dictionary<Guid, BatchItem>();
        private readonly Dictionary<string, List<BatchItem>> _byNickname = new Dictionary<string, List<BatchItem>>(StringComparer.Ordinal);
        private readonly Dictionary<string, BatchItem> _newByRef = new Dictionary<string, BatchItem>(StringComparer.Ordinal);
        private readonly GuidPrefixIndex _prefixes;
        private readonly List<GH_Group> _groups = new List<GH_Group>();

        /// <summary>
        /// Existing objects that were named by something other than a ref, by that name, with the shortest
        /// unique GUID prefix.
        /// </summary>
        public List<KeyValuePair<string, string>> ExistingNamed { get; } = new List<KeyValuePair<string, string>>();

        public BatchCanvas(GH_Document doc)
        {
            Doc = doc;
            DocumentId = doc.DocumentID;
            InfraIds = ToolHelpers.GetCordycepsInfrastructureIds(doc);
            _prefixes = new GuidPrefixIndex(doc.Objects.Select(o => o.InstanceGuid));
            foreach (IGH_DocumentObject obj in ToolHelpers.GetActiveObjects(doc, InfraIds))
            {
                if (obj is GH_Group group) { _groups.Add(group); continue; }
                var item = new BatchItem { Obj = obj, Label = ExistingLabel(obj) };
                _existing[obj.InstanceGuid] = item;
                if (!string.IsNullOrEmpty(obj.NickName)) AddNickname(obj.NickName, item);
            }
        }

        public GH_Document Doc { get; }

        public Guid DocumentId { get; }

        public HashSet<Guid> InfraIds { get; }

        public IReadOnlyList<GH_Group> Groups => _groups;

        public IEnumerable<BatchItem> ExistingItems => _existing.Values;

        public string Prefix(Guid id) => _prefixes.Shortest(id);

        public bool IsBatchRef(string name) => _newByRef.ContainsKey(name);

        public void AddNew(BatchItem item) => _newByRef[item.Ref] = item;

        /// <summary>Adds a name for a single-name resolve. Ambiguity is two entries, not two defaults.</summary>
        public void AddNickname(string nickname, BatchItem item)
        {
            if (!_byNickname.TryGetValue(nickname, out List<BatchItem> holders))
                _byNickname[nickname] = holders = new List<BatchItem>();
            if (!holders.Contains(item)) holders.Add(item);
        }

        /// <summary>Removes a name so the item is not found under it any more.</summary>
        public void RemoveNickname(string nickname, BatchItem item)
        {
            if (nickname != null && _byNickname.TryGetValue(nickname, out List<BatchItem> holders)) holders.Remove(item);
        }

        /// <summary>A nickname that is gone because of a rename in this batch, for the error.</summary>
        private readonly Dictionary<string, string> _renamed = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>A rename ran: `old` is no longer a name. Recorded so the resolver can say so instead of "did you mean".</summary>
        public void Renamed(string oldNickname, string newNickname)
        {
            if (!string.IsNullOrEmpty(oldNickname) && oldNickname != newNickname) _renamed[oldNickname] = newNickname;
        }

        /// <summary>Items not deleted that still hold a nickname, other than the one given.</summary>
        public List<BatchItem> NicknameHolders(string nickname, BatchItem except = null) =>
            _byNickname.TryGetValue(nickname, out var holders) ? holders.Where(i => !ReferenceEquals(i, except) && !i.Deleted).ToList() : new List<BatchItem>();

        /// <summary>A session ref that still exists on the canvas, or null.</summary>
        public IGH_DocumentObject SessionRefObject(string name)
        {
            if (!BatchRefRegistry.TryGet(DocumentId, name, out Guid id)) return null;
            IGH_DocumentObject o = Doc.FindObject(id, true);
            return o != null && !InfraIds.Contains(id) ? o : null;
        }

        /// <summary>
        /// Resolves a name the LLM wrote: a ref, a nickname, a GUID or a GUID prefix. A nickname used by
        /// several objects, a prefix matching several objects, or a string that resolves two ways is an
        /// error - whatever it refers to would be a guess.
        ///
        /// With <paramref name="newAllowed"/> false, an object created in this batch is not accepted.
        /// </summary>
        public BatchItem Resolve(string name, string path, List<string> errors, bool newAllowed = true)
        {
            string target = (name ?? string.Empty).Trim();
            if (target.Length == 0) { errors.Add(path + ": no object named"); return null; }

            var found = new List<KeyValuePair<string, BatchItem>>();
            string deletedRef = null;

            if (_newByRef.TryGetValue(target, out BatchItem byRef)) found.Add(new KeyValuePair<string, BatchItem>("ref (this batch)", byRef));
            if (byRef == null && BatchRefRegistry.TryGet(DocumentId, target, out Guid refId))
            {
                IGH_DocumentObject o = Doc.FindObject(refId, true);
                if (o != null && !InfraIds.Contains(refId) && _existing.TryGetValue(o.InstanceGuid, out BatchItem refItem))
                    found.Add(new KeyValuePair<string, BatchItem>("ref", refItem));
                else deletedRef = target;
            }

            List<BatchItem> holders = _byNickname.TryGetValue(target, out var list) ? new List<BatchItem>(list) : new List<BatchItem>();
            if (holders.Any(i => !i.Deleted)) holders.RemoveAll(i => i.Deleted);
            if (holders.Count > 1)
            {
                string names = string.Join(", ", holders.Take(5).Select(i => i.IsNew ? "'" + i.Ref + "' (new)" : Prefix(i.Obj.InstanceGuid)));
                errors.Add($"{path}: nickname '{target}' is used by {holders.Count} objects ({names}); name one by ref or GUID prefix");
                return null;
            }
            if (holders.Count == 1) found.Add(new KeyValuePair<string, BatchItem>("nickname", holders[0]));

            if (Guid.TryParse(target, out Guid exact))
            {
                if (_existing.TryGetValue(exact, out BatchItem item)) found.Add(new KeyValuePair<string, BatchItem>("GUID", item));
            }
            else if (BatchNames.LooksLikeGuidPrefix(target))
            {
                List<BatchItem> matches = _prefixes.StartingWith(target)
                    .Select(g => _existing.TryGetValue(Guid.Parse(g), out BatchItem item) ? item : null)
                    .Where(it => it != null).ToList();
                if (matches.Count > 1) { errors.Add($"{path}: GUID prefix '{target}' matches {matches.Count} objects; give more characters"); return null; }
                if (matches.Count == 1) found.Add(new KeyValuePair<string, BatchItem>("GUID prefix", matches[0]));
            }

            List<BatchItem> distinct = found.Select(f => f.Value).Distinct().ToList();
            if (distinct.Count > 1)
            {
                string what = string.Join("; ", found.Select(f => $"{f.Key} → {Describe(f.Value)}"));
                errors.Add($"{path}: '{target}' names more than one object ({what}). Use a GUID prefix, or rename one");
                return null;
            }
            if (distinct.Count == 0)
            {
                if (deletedRef != null) { errors.Add(path + ": ref '" + target + "' points to an object that no longer exists (deleted or undone)"); return null; }
                if (_renamed.TryGetValue(target, out string newName))
                {
                    errors.Add(path + ": '" + target + "' is renamed to '" + newName + "' earlier in this batch (set runs before insert, wires and groups); use '" + newName + "' or the object's ref");
                    return null;
                }
                List<string> names = _newByRef.Keys
                    .Concat(BatchRefRegistry.All(DocumentId).Where(kv => _existing.ContainsKey(kv.Value)).Select(kv => kv.Key))
                    .Concat(_byNickname.Where(kv => kv.Value.Any(i => !i.Deleted)).Select(kv => kv.Key)).ToList();
                string close = BatchNames.Closest(target, names);
                errors.Add(path + ": no object named '" + target + "'." + (close != null ? " Did you mean '" + close + "'?" : ""));
                return null;
            }

            BatchItem chosen = distinct[0];
            if (chosen.IsNew && !newAllowed)
            {
                errors.Add(path + ": '" + target + "' is created in this batch, but this step runs before objects are created");
                return null;
            }
            if (chosen.Deleted) { errors.Add(path + ": '" + target + "' is deleted earlier in this batch"); return null; }
            if (chosen.Failed)
            {
                errors.Add($"{path}: '{target}' could not be created (see {chosen.Entry?.Path}), so this entry is skipped");
                return null;
            }

            if (!chosen.IsNew
                && !found.Any(f => f.Key == "ref")
                && !ExistingNamed.Any(kv => kv.Key == target))
            {
                ExistingNamed.Add(new KeyValuePair<string, string>(target, Prefix(chosen.Obj.InstanceGuid)));
            }
            return chosen;
        }

        /// <summary>
        /// A connection endpoint: `Name` or `Name.port`. The whole string is tried as an object, and, when
        /// the last dot leaves a non-empty part on both sides, the part before it is tried as an object with
        /// the rest as a port. If both resolve to different objects the endpoint is ambiguous.
        /// </summary>
        public (BatchItem item, string portName) ResolveObjectOrPort(string target, string path, List<string> errors)
        {
            var asObject = new List<string>();
            BatchItem whole = Resolve(target, path, asObject);

            int dot = target.LastIndexOf('.');
            BatchItem part = null;
            var ignored = new List<string>();
            string partName = null;
            string rest = null;
            if (dot > 0 && dot < target.Length - 1)
            {
                rest = target.Substring(0, dot).Trim();
                partName = target.Substring(dot + 1).Trim();
                part = Resolve(rest, path, ignored);
            }
            if (whole != null && part != null && !ReferenceEquals(whole, part))
            {
                errors.Add($"{path}: '{target}' could be the object '{target}' or port '{partName}' on '{rest}'; rename one of them");
                return (null, null);
            }
            if (whole != null) return (whole, null);
            if (part != null) return (part, partName);
            errors.AddRange(rest != null ? ignored : asObject);
            return (null, null);
        }

        /// <summary>
        /// The port on an item a port name means: a component's port, or the one and only port of a
        /// parameter. The diagnostic lists the ports.
        /// </summary>
        public IGH_Param ResolvePort(BatchItem item, string port, bool isInput, string path, List<string> errors)
        {
            string side = isInput ? "input" : "output";
            IReadOnlyList<IGH_Param> ports = isInput ? item.Inputs : item.Outputs;

            if (item.Obj is IGH_Component)
            {
                if (port == null)
                {
                    errors.Add($"{path}: {item.Label} is a component; name the {side}, e.g. '{NameOf(item)}.0'. {(isInput ? "Inputs" : "Outputs")}: {StrictPortLookup.List(Identities(ports))}");
                    return null;
                }
                ParamLookupResult pr = StrictPortLookup.Resolve(port, Identities(ports), isInput, item.Label);
                if (!pr.IsResolved) { errors.Add(path + ": " + pr.Error); return null; }
                return ports[pr.Index];
            }
            if (item.Obj is IGH_Param)
            {
                // A parameter (a data dam, a pin or a panel) has a single port; it is named by the object
                // alone or by a port name that resolves to it.
                if (ports.Count == 0)
                {
                    errors.Add(isInput ? path + ": " + item.Label + " takes no input wires" : path + ": " + item.Label + " has no output");
                    return null;
                }
                if (port == null) return ports[0];
                if (StrictPortLookup.Resolve(port, Identities(ports), isInput, item.Label).IsResolved) return ports[0];
                errors.Add($"{path}: {item.Label} has a single port; write '{NameOf(item)}' or '{NameOf(item)}.0'");
                return null;
            }
            errors.Add(path + ": " + item.Label + " has no ports");
            return null;
        }

        public static List<ParamIdentity> Identities(IReadOnlyList<IGH_Param> list) =>
            list.Select(p => new ParamIdentity(p.Name, p.NickName)).ToList();

        public string ExistingLabel(IGH_DocumentObject obj) =>
            !string.IsNullOrEmpty(obj.NickName) && obj.NickName != obj.Name ? "'" + obj.NickName + "' (" + obj.Name + ")" : Prefix(obj.InstanceGuid) + " (" + obj.Name + ")";

        public RectangleF Box(IGH_DocumentObject obj) => obj.Attributes?.Bounds ?? RectangleF.Empty;

        private string Describe(BatchItem item) => item.IsNew ? "new '" + item.Ref + "' (" + item.Obj.Name + ")" : Prefix(item.Obj.InstanceGuid) + " (" + item.Obj.Name + ")";

        private string NameOf(BatchItem item) => item.IsNew ? item.Ref : string.IsNullOrEmpty(item.Obj.NickName) ? Prefix(item.Obj.InstanceGuid) : item.Obj.NickName;
    }
}
