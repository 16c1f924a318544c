/*
 * Builds an OutlineModel snapshot of a Grasshopper document. Read sorts the active objects into
 * groups, endpoints recognised by LichenThallus, and items, which are the remaining components and
 * parameters. It computes shared lookups once (a GUID prefix index, default nicknames, nickname
 * counts and endpoint labels) and hands them to ReadNode for each item. Wires from endpoints are
 * shown as a thallus label instead of an id, and wires to objects outside the item set are
 * dropped. Default nicknames are cached in static fields across calls and rebuilt when the proxy
 * count changes.
 */
using System.Drawing;
using Cordyceps.Core;
using Cordyceps.Core.Batch;
using Cordyceps.Core.Outline;
using Cordyceps.Tools.Batch;
using static Grasshopper.Instances;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;

namespace Cordyceps.Tools.Unified;

internal static class OutlineReader
{
    // Proxy GUID -> default nickname, cached until the proxy count changes.
    private static Dictionary<Guid, string> _defaults;
    /// <summary>
    /// Starts at -1 so the first call always builds the map, since a proxy count is never negative.
    /// </summary>
    private static int _defaultsCount = -1;

    public static OutlineModel Read(GH_Document doc)
    {
        HashSet<Guid> infra = ToolHelpers.GetCordycepsInfrastructureIds(doc);
        // The prefix index covers every document object, not just active ones, so short ids stay
        // unambiguous across the whole document.
        GuidPrefixIndex prefixes = new(doc.Objects.Select(o => o.InstanceGuid));
        Dictionary<Guid, string> defaults = DefaultNicknames();
        List<IGH_DocumentObject> active = ToolHelpers.GetActiveObjects(doc, infra).ToList();
        List<GH_Group> groups = active.OfType<GH_Group>().ToList();
        HashSet<Guid> groupIds = new(groups.Select(g => g.InstanceGuid));
        List<IGH_DocumentObject> endpoints = active.Where(LichenThallus.IsEndpoint).ToList();
        HashSet<Guid> endpointIds = new(endpoints.Select(e => e.InstanceGuid));
        // Items exclude groups and endpoints, and this set decides which wires and group members
        // appear in the outline.
        List<IGH_DocumentObject> items = active
            .Where(o => o is not GH_Group && !endpointIds.Contains(o.InstanceGuid) && (o is IGH_Component || o is IGH_Param))
            .ToList();
        HashSet<Guid> itemIds = new(items.Select(o => o.InstanceGuid));
        // Counts cover all active non-group objects, endpoints included, so a nickname shared with
        // an endpoint is not unique; the comparison is ordinal, so "A" and "a" count separately.
        Dictionary<string, int> nicknameCounts = active.Where(o => o is not GH_Group && !string.IsNullOrEmpty(o.NickName))
            .GroupBy(o => o.NickName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        Dictionary<Guid, string> endpointLabel = new();
        HashSet<Guid> exposed = new();
        foreach (IGH_DocumentObject endpoint in endpoints)
        {
            GH_Group owner = LichenThallus.Owner(groups, endpoint.InstanceGuid);
            // An endpoint outside any group is labelled "THALLUS ?" and can never mark a group as
            // exposed.
            endpointLabel[endpoint.InstanceGuid] = "THALLUS " + (owner?.NickName ?? "?");
            if (owner is null) continue;
            // A group is exposed when its endpoint is a component with at least one wired output;
            // endpoints that are not components never expose it.
            if (endpoint is IGH_Component endpointComponent && endpointComponent.Params.Output.Any(p => p.Recipients.Count > 0))
                exposed.Add(owner.InstanceGuid);
        }

        List<OutlineNode> nodes = items.Select(o => ReadNode(doc, o, prefixes, defaults,
            nicknameCounts, itemIds, endpointLabel)).ToList();

        List<OutlineGroup> outlineGroups = new();
        foreach (GH_Group g in groups)
        {
            // Groups without attributes are placed at 0,0.
            RectangleF b = g.Attributes?.Bounds ?? default;
            OutlineGroup group = new()
            {
                Id = g.InstanceGuid.ToString("D"),
                ShortId = prefixes.Shortest(g.InstanceGuid),
                Name = g.NickName,
                Colour = ParseHelpers.ColorToHex(g.Colour),
                X = b.X,
                Y = b.Y,
                ToLichen = exposed.Contains(g.InstanceGuid),
            };
            // Item ids become Members and nested group ids become Children, skipping the group
            // itself; endpoint, inactive or infrastructure ids are dropped.
            foreach (Guid id in g.ObjectIDs)
            {
                if (itemIds.Contains(id)) group.Members.Add(id.ToString("D"));
                else if (groupIds.Contains(id) && id != g.InstanceGuid)
                    group.Children.Add(id.ToString("D"));
            }
            // Metadata is read only for thallus groups, and IsThallus is set only when that read
            // succeeds.
            if (LichenThallus.IsThallus(g) && LichenThallus.TryReadMetadata(g, out string desc, out var props))
            {
                group.IsThallus = true;
                group.Description = desc;
                group.Properties.AddRange(props);
            }
            outlineGroups.Add(group);
        }
        return new OutlineModel(doc.DisplayName, nodes, outlineGroups);
    }

    private static OutlineNode ReadNode(GH_Document doc, IGH_DocumentObject obj, GuidPrefixIndex prefixes,
        Dictionary<Guid, string> defaults, Dictionary<string, int> nicknameCounts,
        HashSet<Guid> itemIds, Dictionary<Guid, string> endpointLabel)
    {
        OutlineNode node = new()
        {
            Id = obj.InstanceGuid.ToString("D"),
            ShortId = prefixes.Shortest(obj.InstanceGuid),
            Type = obj.Name,
            X = obj.Attributes.Pivot.X,
            Y = obj.Attributes.Pivot.Y,
        };

        string nickname = obj.NickName;
        // A nickname is reported only when it is non-blank and differs from both the type name and
        // the default nickname its proxy declares, so an object left at its default nickname shows
        // none.
        if (!string.IsNullOrWhiteSpace(nickname) && nickname != obj.Name
            && (!defaults.TryGetValue(obj.ComponentGuid, out string defaultName)
                || nickname != defaultName))
        {
            node.Nickname = nickname;
            // Unique and resolvable to this node.
            node.NicknameUnique = nicknameCounts.TryGetValue(nickname, out int count) && count == 1
                                  && (!BatchRefRegistry.TryGet(doc.DocumentID, nickname, out Guid byNick)
                                      || byNick == obj.InstanceGuid);
        }

        // Case order matters: slider, panel, toggle and value list come before the general
        // IGH_Component and IGH_Param cases, so those cases never claim them.
        switch (obj)
        {
            case GH_NumberSlider slider:
                node.Kind = OutlineKind.Slider;
                // For example, "0.5 (0..10)".
                node.Value = $"{Number(slider.CurrentValue)} ({Number(slider.Slider.Minimum)}..{Number(slider.Slider.Maximum)})";
                break;
            case GH_Panel panel:
                node.Kind = OutlineKind.Panel;
                // Panel text is shown only when no wire feeds the panel.
                if (panel.SourceCount == 0) node.Value = PanelText(panel.UserText);
                break;
            case GH_BooleanToggle toggle:
                node.Kind = OutlineKind.Toggle;
                node.Value = toggle.Value ? "true" : "false";
                break;
            case GH_ValueList list:
                node.Kind = OutlineKind.ValueList;
                node.Value = list.FirstSelectedItem?.Name ?? "(none)";
                break;
            case IGH_Component: node.Kind = OutlineKind.Component; break;
            case IGH_Param param:
                node.Kind = OutlineKind.Parameter;
                if (param.SourceCount == 0) node.Value = Stored(param);
                break;
        }

        bool isComponent = obj is IGH_Component;
        foreach (IGH_Param input in BatchItem.LiveInputs(obj))
        {
            OutlinePort port = new() { Name = input.NickName, Modifiers = Modifiers(input) };
            foreach (IGH_Param source in input.Sources)
            {
                // Sources are resolved to their top-level object, so a component output maps to
                // its component; that output's nickname is kept only for component sources.
                IGH_DocumentObject top = source.Attributes?.GetTopLevel?.DocObject;
                if (top is null) continue;
                // Endpoint sources are checked first and recorded with a label and no id.
                if (endpointLabel.TryGetValue(top.InstanceGuid, out string thallus))
                    port.Sources.Add(new OutlineSource(null, null, thallus));
                else if (itemIds.Contains(top.InstanceGuid))
                    port.Sources.Add(new OutlineSource(top.InstanceGuid.ToString("D"),
                        top is IGH_Component ? source.NickName : null, null));
            }
            // Stored values are added here only for component inputs; standalone parameters got
            // theirs in the switch.
            if (isComponent && input.SourceCount == 0) port.Stored = Stored(input);
            node.Inputs.Add(port);
        }

        foreach (IGH_Param output in BatchItem.LiveOutputs(obj))
        {
            OutlineOutput port = new() { Name = output.NickName, Items = output.VolatileDataCount,
                Modifiers = Modifiers(output) };
            foreach (IGH_Param target in output.Recipients)
            {
                IGH_DocumentObject top = target.Attributes?.GetTopLevel?.DocObject;
                // Recipients outside the item set are left out.
                if (top is not null && itemIds.Contains(top.InstanceGuid))
                    port.Recipients.Add(top.InstanceGuid.ToString("D"));
            }
            node.Outputs.Add(port);
        }

        // Only warnings and errors are reported, with the first message at the object's current
        // level.
        if (obj is IGH_ActiveObject active && active.RuntimeMessageLevel >= GH_RuntimeMessageLevel.Warning)
        {
            GH_RuntimeMessageLevel rmLevel = active.RuntimeMessageLevel;
            node.Level = rmLevel == GH_RuntimeMessageLevel.Error ? "error" : "warning";
            node.Message = active.RuntimeMessages(rmLevel).FirstOrDefault() ?? "";
        }
        return node;
    }

    private static string Modifiers(IGH_Param p)
    {
        List<string> flags = new();
        // Returns a comma-joined list such as "flatten, reverse", or null when no modifier is set.
        if (p.DataMapping == GH_DataMapping.Graft) flags.Add("graft");
        if (p.DataMapping == GH_DataMapping.Flatten) flags.Add("flatten");
        if (p.Simplify) flags.Add("simplify");
        if (p.Reverse) flags.Add("reverse");
        return flags.Count > 0 ? string.Join(", ", flags) : null;
    }

    private static string Stored(IGH_Param p)
    {
        // PersistentData is looked up by name via reflection; a parameter type without it yields
        // null.
        object data = p.GetType().GetProperty("PersistentData")?.GetValue(p);
        if (data is not IGH_Structure tree || tree.DataCount == 0) return null;
        List<IGH_Goo> goos = tree.AllData(true).ToList();
        if (goos.Count == 0) return null;
        // When every value is referenced Rhino geometry the result reads like "3 × Curve from
        // Rhino".
        if (goos.All(g => g is IGH_GeometricGoo geo && geo.IsReferencedGeometry))
            return $"{goos.Count} × {p.TypeName} from Rhino";
        // Up to three non-geometric values are listed literally if the joined text fits in 40
        // characters, e.g. "1, 2, 3"; otherwise a count summary is returned.
        if (goos.Count <= 3 && !goos.Any(g => g is IGH_GeometricGoo))
        {
            string literal = string.Join(", ", goos.Select(g => g?.ToString() ?? "null"));
            if (literal.Length <= 40) return literal;
        }
        return $"{goos.Count} × {p.TypeName} stored";
    }

    // One line is quoted as is; several lines are joined with " | " and followed by the line count.
    private static string PanelText(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // CRLF is normalised first so each Windows line break counts once; a lone carriage return
        // does not split.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        // A single line clips the original text, while several lines are joined with " | " before
        // clipping.
        return lines.Length == 1
            ? "\"" + CanvasOutline.Clip(text, 60) + "\""
            : $"\"{CanvasOutline.Clip(string.Join(" | ", lines), 60)}\" ({lines.Length} lines)";
    }

    /// <summary>
    /// Prints up to ten decimals without trailing zeros in invariant culture: 2.50 becomes "2.5"
    /// and 3 becomes "3".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);

    private static Dictionary<Guid, string> DefaultNicknames()
    {
        IList<IGH_ObjectProxy> proxies = ComponentServer.ObjectProxies;
        // The cache is checked only by proxy count.
        if (_defaults is not null && _defaultsCount == proxies.Count) return _defaults;
        Dictionary<Guid, string> map = new();
        foreach (IGH_ObjectProxy proxy in proxies)
            if (!map.ContainsKey(proxy.Guid)) map[proxy.Guid] = proxy.Desc.NickName;
        _defaults = map;
        _defaultsCount = proxies.Count;
        return map;
    }
}
