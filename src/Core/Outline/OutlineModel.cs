/*
 * Holds a read model of a document's nodes and groups and answers graph and nesting queries over
 * it. The constructor indexes nodes and groups by id, takes each group's parent from other groups'
 * child lists, and builds neighbour sets from input sources and output recipients, mirroring each
 * direction into the other. The group queries walk those maps, and InnermostGroup caches its
 * ranking on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cordyceps.Core.Outline;

/// <summary>A wire's endpoint: the node id and optional port name.</summary>
public sealed class OutlineSource
{
    public OutlineSource(string nodeId, string? port = null, string? label = null)
    {
        NodeId = nodeId;
        Port = port;
        Label = label;
    }
    public string NodeId { get; }
    public string? Port { get; }
    /// Pre-formatted "Nickname:Port" or "shortId:Port" (only for source refs).
    public string? Label { get; }
}

public sealed class OutlinePort
{
    public string? Name { get; set; }
    public List<OutlineSource> Sources { get; } = new();
    public string? Modifiers { get; set; }
    public string? Stored { get; set; }
}

public sealed class OutlineOutput
{
    public string? Name { get; set; }
    public List<string> Recipients { get; } = new();
    public int Items { get; set; }
    public string? Modifiers { get; set; }
}

public sealed class OutlineNode
{
    public string Id { get; set; }
    public string ShortId { get; set; }
    public string? Type { get; set; }
    public string? Nickname { get; set; }
    public bool NicknameUnique { get; set; }
    public OutlineKind Kind { get; set; }
    public string? Value { get; set; }
    public string? Level { get; set; }   // error | warning | remark
    public string? Message { get; set; }
    /// Top-left position on the canvas (document coordinates), when known.
    public float X { get; set; }
    public float Y { get; set; }

    public List<OutlinePort> Inputs { get; } = new();
    public List<OutlineOutput> Outputs { get; } = new();

    /// The unique human nickname, or the short id when none (or not unique).
    public string Name => Nickname != null && NicknameUnique ? Nickname : ShortId;
    /// <summary>
    /// Only sliders, toggles and value lists count as controls; every other kind gives false.
    /// </summary>
    public bool IsControl => Kind is OutlineKind.Slider or OutlineKind.Toggle or OutlineKind.ValueList;
}

public sealed class OutlineGroup
{
    public string Id { get; set; }
    public string ShortId { get; set; }
    public string? Name { get; set; }
    public string? Colour { get; set; }
    public List<string> Members { get; } = new();
    public List<string> Children { get; } = new();
    public List<KeyValuePair<string, string>> Properties { get; } = new();
    public bool IsThallus { get; set; }
    public string? Description { get; set; }
    public bool ToLichen { get; set; }
    /// Top-left position on the canvas (document coordinates), when known.
    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>
    /// IsThallus with Name "Roots" gives "THALLUS Roots"; a blank name with ShortId "a1" gives
    /// "(unnamed group a1)".
    /// </summary>
    public string Title => (IsThallus ? "THALLUS " : "")
        + (string.IsNullOrWhiteSpace(Name) ? $"(unnamed group {ShortId})" : Name);
}

/// Immutable snapshot the compiler/renderers work from.
public sealed class OutlineModel
{
    public OutlineModel(string document, IEnumerable<OutlineNode> nodes, IEnumerable<OutlineGroup> groups)
    {
        Document = document;
        Nodes = nodes.ToList();
        Groups = groups.ToList();
        // ToDictionary throws on a repeated id, so node ids and group ids must each be unique.
        NodeById = Nodes.ToDictionary(n => n.Id);
        GroupById = Groups.ToDictionary(g => g.Id);
        // Only child ids naming a known group get a parent; when two groups list the same child,
        // the first in Groups order keeps it.
        foreach (var g in Groups)
            foreach (var child in g.Children)
                if (GroupById.ContainsKey(child) && !ParentById.ContainsKey(child))
                    ParentById[child] = g.Id;

        foreach (var n in Nodes)
        {
            foreach (var p in n.Inputs)
                foreach (var s in p.Sources)
                    if (s.NodeId != null && NodeById.ContainsKey(s.NodeId))
                        Upstream(n.Id).Add(s.NodeId);
            foreach (var o in n.Outputs)
                foreach (var r in o.Recipients)
                    if (NodeById.ContainsKey(r))
                        Downstream(n.Id).Add(r);
        }
        // Merge the reverse directions so a broken file (one-sided wires) still yields
        // a symmetric graph.
        foreach (var (from, tos) in _down.ToList())
            foreach (var to in tos)
                Upstream(to).Add(from);
        // If A lists B as a recipient but B's inputs omit A, the first pass gives Downstream(A) =
        // {B} and the merge above adds A to Upstream(B).
        foreach (var (to, froms) in _up.ToList())
            foreach (var f in froms)
                Downstream(f).Add(to);
    }

    public string Document { get; }
    public List<OutlineNode> Nodes { get; }
    public List<OutlineGroup> Groups { get; }
    public Dictionary<string, OutlineNode> NodeById { get; }
    public Dictionary<string, OutlineGroup> GroupById { get; }
    public Dictionary<string, string> ParentById { get; } = new();

    private readonly Dictionary<string, HashSet<string>> _up = new();
    private readonly Dictionary<string, HashSet<string>> _down = new();

    /// <summary>
    /// Returns the stored set, creating and keeping an empty one for a new id, so any query adds a
    /// key and adding to the result changes the graph.
    /// </summary>
    public HashSet<string> Upstream(string id) =>
        _up.TryGetValue(id, out var s) ? s : _up[id] = new HashSet<string>();

    public HashSet<string> Downstream(string id) =>
        _down.TryGetValue(id, out var s) ? s : _down[id] = new HashSet<string>();

    /// Groups no other group contains — the roots of nested membership.
    public IEnumerable<OutlineGroup> TopLevelGroups =>
        Groups.Where(g => !ParentById.ContainsKey(g.Id));

    /// A group's own member ids plus, recursively, those of every nested group.
    /// Cycle-guarded.
    public HashSet<string> EffectiveMembers(OutlineGroup group)
    {
        var result = new HashSet<string>();
        var seenGroups = new HashSet<string>();
        var stack = new Stack<OutlineGroup>();
        // An explicit stack replaces recursion; seenGroups skips a group reached twice, so shared
        // or cyclic child links end the walk instead of looping.
        stack.Push(group);
        while (stack.Count > 0)
        {
            var g = stack.Pop();
            if (!seenGroups.Add(g.Id)) continue;
            foreach (var m in g.Members)
                if (NodeById.ContainsKey(m)) result.Add(m);
            foreach (var child in g.Children)
                if (GroupById.TryGetValue(child, out var ch)) stack.Push(ch);
        }
        return result;
    }

    /// The deepest group (by parent-chain depth) listing the node as a member.
    public OutlineGroup? InnermostGroup(string nodeId)
    {
        // Built once on first call and never rebuilt. Groups run deepest first and a node keeps
        // the first group claiming it; OrderByDescending is stable, so among equally deep groups
        // the earlier one wins. Members are not checked against NodeById here.
        if (_innermost == null)
        {
            _innermost = new Dictionary<string, OutlineGroup>();
            foreach (var g in Groups.OrderByDescending(Depth))
                foreach (var m in g.Members)
                    if (!_innermost.ContainsKey(m))
                        _innermost[m] = g;
        }
        return _innermost.TryGetValue(nodeId, out var hit) ? hit : null;
    }
    private Dictionary<string, OutlineGroup>? _innermost;

    /// The topmost enclosing group (no parent) above the node's innermost group.
    /// Cycle-guarded.
    public OutlineGroup? OutermostGroup(string nodeId)
    {
        // With the node in C, C's parent B and B's parent A at the top, the loop climbs to A and
        // returns it; on a parent cycle it returns the first group reached twice, and null when
        // the node is in no group.
        var g = InnermostGroup(nodeId);
        var guard = new HashSet<string>();
        while (g != null && ParentById.TryGetValue(g.Id, out var pid) && guard.Add(g.Id))
            g = GroupById[pid];
        return g;
    }

    public int Depth(OutlineGroup g)
    {
        // Counts parent hops, so a top-level group is 0 and its direct child 1; the seen set stops
        // the count when an id repeats in a parent cycle.
        int n = 0; var seen = new HashSet<string>(); string id = g.Id;
        while (ParentById.TryGetValue(id, out var p) && seen.Add(id)) { n++; id = p; }
        return n;
    }
}
