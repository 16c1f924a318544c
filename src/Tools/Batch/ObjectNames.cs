using System;
using System.Collections.Generic;
using System.Linq;
using Cordyceps.Core.Batch;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Cordyceps.Tools.Batch;

/// <summary>
/// Finds an object by GUID, by a name or GUID prefix the batch canvas resolves, or a group
/// by nickname or GUID prefix, and refuses to guess when more than one group matches.
/// </summary>
internal sealed class ObjectNames
{
    readonly BatchCanvas _canvas;

    public ObjectNames(GH_Document doc)
    {
        _canvas = new BatchCanvas(doc);
    }

    public static bool TryResolve(GH_Document doc, string text, out Guid id, out string error, bool groupsFirst = false)
        => new ObjectNames(doc).TryResolve(text, out id, out error, groupsFirst);

    public bool TryResolve(string text, out Guid id, out string error, bool groupsFirst = false)
    {
        error = null;
        string groupError = null;
        string s = (text ?? string.Empty).Trim();
        if (Guid.TryParse(s, out id)) return true;

        if (groupsFirst && TryGroup(s, out id, out groupError)) return true;

        var errors = new List<string>();
        var item = _canvas.Resolve(s, "id", errors, true);
        if (item != null) { id = item.Obj.InstanceGuid; return true; }

        if (!groupsFirst && TryGroup(s, out id, out groupError)) return true;

        error = groupError ?? (errors.Count > 0 ? Clean(errors[0]) : "no object named '" + s + "'");
        return false;
    }

    bool TryGroup(string s, out Guid id, out string error)
    {
        id = Guid.Empty;
        error = null;
        var byName = _canvas.Groups.Where(g => g.NickName == s).ToList();
        if (byName.Count == 1) { id = byName[0].InstanceGuid; return true; }
        if (byName.Count > 1)
        {
            error = $"{byName.Count} groups are named '{s}'; use a GUID prefix: " +
                string.Join(", ", byName.Take(5).Select(g => _canvas.Prefix(g.InstanceGuid)));
            return false;
        }
        if (BatchNames.LooksLikeGuidPrefix(s))
        {
            string needle = s.ToLowerInvariant();
            var byId = _canvas.Groups
                .Where(g => g.InstanceGuid.ToString("D").StartsWith(needle, StringComparison.Ordinal)).ToList();
            if (byId.Count == 1) { id = byId[0].InstanceGuid; return true; }
        }
        return false;
    }

    static string Clean(string message)
    {
        // "id: '/pt' matches more than one object..." -> "'/pt' matches more than one object..."
        return message.StartsWith("id: ", StringComparison.Ordinal) ? message.Substring(4) : message;
    }
}
