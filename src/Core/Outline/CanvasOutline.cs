using System;
using System.Collections.Generic;
using System.Linq;
using Cordyceps.Core.Batch;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core.Outline
{
    /// <summary>Turns the canvas into the small, scoped picture an LLM reads first: an outline that fits in a screenful however big the file is, and a neighbourhood. Pure data → JSON; the Rhino adapter only supplies the reader and the selection.</summary>
    public static class CanvasOutline
    {
        /// <summary>Caps follow the mind-map pattern: render everything cheap, cap the count, and send the cap with the picture.</summary>
        public const int MaxGroupLines = 60;
        public const int MaxObjectLines = 150;
        public const int MaxAroundObjects = 60;
        public const int DefaultDepth = 2;
        public const int MaxDepth = 10;
        public const int MaxControls = 20;
        public const int MaxProblems = 10;
        public const int MaxNetworks = 10;
        const int MaxNames = 8;
        const int MaxEdges = 6;
        const int MaxDestinations = 4;

        /// <summary>The overall picture: counts, the controls, what each group does in one line, and what sits outside the groups — then where to look next.</summary>
        public static JObject Overview(OutlineModel m)
        {
            var result = new JObject { ["success"] = true };
            if (!string.IsNullOrEmpty(m.Document)) result["document"] = m.Document;
            result["summary"] = Summary(m);

            // the controls an operator sets (sliders, toggles, number boxes, panels) are how people drive a definition, so they lead
            var controls = m.Nodes.Where(n => n.IsControl).OrderBy(n => n.X).ThenBy(n => n.Y).ToList();
            if (controls.Count > 0)
                result["controls"] = Capped(controls.Select(n => Label(n) + " = " + n.Value + GroupTag(m, n.Id)), MaxControls);

            var groups = GroupOrder(m);
            var grouped = new HashSet<string>();
            foreach (var g in m.Groups) grouped.UnionWith(m.EffectiveMembers(g));

            if (groups.Count > 0)
            {
                result["groups"] = Capped(groups.Select(g => GroupLine(m, g)), MaxGroupLines);
                var rest = m.Nodes.Where(n => !grouped.Contains(n.Id)).Select(n => n.Id).ToList();
                if (rest.Count > 0) result["ungrouped"] = RegionText(m, rest);
            }
            else
            {
                AddNetworks(m, result);
            }

            var problems = Problems(m);
            if (problems.Count > 0) result["problems"] = Capped(problems, MaxProblems);

            result["next"] = groups.Count > 0
                ? "group='NAME' shows how a group is wired inside (a JSON list for several); id='NAME' shows what feeds one object and what it feeds"
                : "id='NAME' (an input, an end or a named object) shows what feeds it and what it feeds; depth=N wires each way (default 2)";
            return result;
        }

        static string Summary(OutlineModel m)
        {
            int errors = m.Nodes.Count(n => n.Level == "error");
            int warnings = m.Nodes.Count(n => n.Level == "warning");
            int thallus = m.Groups.Count(g => g.IsThallus);                              // author-described groups
            string groups = Count(m.Groups.Count, "group") + (thallus > 0 ? $" ({thallus} {(thallus == 1 ? "Thallus" : "Thalli")})" : "");
            return $"{Count(m.Nodes.Count, "object")} · {groups} · {Count(errors, "error")} · {Count(warnings, "warning")}";
        }

        /// <summary>One group and what it does, in a line.</summary>
        static string GroupLine(OutlineModel m, OutlineGroup g)
        {
            var all = m.EffectiveMembers(g);
            var parts = new List<string> { g.Title };
            if (g.Colour != null) parts.Add(g.Colour);     // the author's colour decision is part of the story
            parts.Add(Count(all.Count, "object"));
            AddProblemCounts(m, all, parts);
            if (g.IsThallus && !string.IsNullOrWhiteSpace(g.Description))
                parts.Add("author's description: \"" + Clip(OneLine(g.Description), 120) + "\"");
            if (g.ToLichen) parts.Add("T → Lichen");       // this group had bindings; once emitted, a Lichen holds them

            var contained = g.Children.Where(m.GroupById.ContainsKey).Select(c => m.GroupById[c]).ToList();
            if (contained.Count > 0) parts.Add("contains: " + Join(contained.Select(c => c.Title + " (" + Count(m.EffectiveMembers(c).Count, "object") + ")"), MaxNames, ", "));

            var inbox = Inbound(m, all, brief: true);
            if (inbox.Count > 0) parts.Add("in ← " + Join(inbox, MaxNames, ", "));

            var outbox = Outbound(m, all);
            if (outbox.Count > 0) parts.Add("out: " + Join(outbox, MaxEdges, "; "));

            return string.Join(" · ", parts);
        }

        /// <summary>Upstream groups before downstream ones, by drawn position when the wires leave them unordered.</summary>
        static List<OutlineGroup> GroupOrder(OutlineModel m)
        {
            var top = m.TopLevelGroups.ToList();
            var ids = top.Select(g => g.Id).ToList();
            var preds = new Dictionary<string, HashSet<string>>();
            foreach (var g in top)
            {
                var set = new HashSet<string>();
                foreach (var member in m.EffectiveMembers(g))
                    foreach (var u in m.Upstream(member))
                    {
                        var outer = m.OutermostGroup(u);
                        if (outer != null && outer.Id != g.Id) set.Add(outer.Id);
                    }
                preds[g.Id] = set;
            }
            return TopoOrder(ids, id => preds[id], id => (m.GroupById[id].X, m.GroupById[id].Y)).Select(id => m.GroupById[id]).ToList();
        }

        /// <summary>An all-ungrouped canvas: one line per network rather than one flat list.
        /// The unconnected objects come as a label list, never object lines.</summary>
        static void AddNetworks(OutlineModel m, JObject result)
        {
            var ids = m.Nodes.Select(n => n.Id).ToList();
            var alone = ids.Where(id => m.Upstream(id).Count == 0 && m.Downstream(id).Count == 0).ToList();
            var aloneSet = new HashSet<string>(alone);
            var networks = Components(m, ids.Where(id => !aloneSet.Contains(id)).ToList()).OrderByDescending(c => c.Count).ToList();
            if (networks.Count > 0)
            {
                var lines = networks.Select((c, i) => (networks.Count == 1 ? "network · " : $"network {i + 1} · ") + RegionText(m, c));
                result["networks"] = Capped(lines, MaxNetworks);
            }

            if (alone.Count > 0)
                result["unconnected"] = Count(alone.Count, "object") + ": " + Join(alone.Select(id => Label(m.NodeById[id])), MaxNames, ", ");
        }

        /// <summary>A part of the canvas that is not a group: what goes in, what the ends are, what feeds outside it, and what needs a look.</summary>
        static string RegionText(OutlineModel m, IReadOnlyCollection<string> ids)
        {
            var set = new HashSet<string>(ids);
            var members = ids.Select(id => m.NodeById[id]).OrderBy(n => n.X).ThenBy(n => n.Y).ToList();
            var parts = new List<string> { Count(members.Count, "object") };

            var inputs = members.Where(IsInput).ToList();                 // feeders, plus the sliders/toggles/panels an operator sets (IsInput)
            var ends = members.Where(n => !IsInput(n) && n.Outputs.Count > 0 && m.Downstream(n.Id).Count == 0).ToList();
            // name only what the lines above leave out
            var shown = new HashSet<string>(inputs.Concat(ends).Select(n => n.Id));
            var named = members.Where(n => n.Nickname != null && !shown.Contains(n.Id)).ToList();
            if (inputs.Count > 0) parts.Add("inputs: " + Join(inputs.Select(n => Label(n) + " = " + Clip(n.Value, 30)), MaxNames, ", "));
            if (named.Count > 0) parts.Add("named: " + Join(named.Select(Label), MaxNames, ", "));
            if (ends.Count > 0) parts.Add("ends: " + Join(ends.Select(n => $"{Label(n)} ({n.Outputs[0].Items})"), MaxNames, ", "));

            // downstream that leaves this region, by the group it ends up in
            var feeds = ids.SelectMany(m.Downstream).Where(r => !set.Contains(r))
                .Select(r => m.OutermostGroup(r)?.Title).Where(t => t != null).Distinct().ToList();
            if (feeds.Count > 0) parts.Add("feeds: " + Join(feeds, MaxNames, ", "));

            AddProblemCounts(m, set, parts);
            return string.Join(" · ", parts);
        }

        static bool IsInput(OutlineNode n) => n.Inputs.All(i => i.Sources.Count == 0)
            && (n.IsControl || n.Kind == OutlineKind.Panel || (n.Kind == OutlineKind.Parameter && n.Value != null));

        static List<string> Problems(OutlineModel m)
        {
            return m.Nodes.Where(n => n.Level != null)
                .OrderBy(n => n.Level == "error" ? 0 : 1).ThenBy(n => n.X).ThenBy(n => n.Y)
                .Select(n => $"{Label(n)}{GroupTag(m, n.Id)} {n.Level}: {Clip(OneLine(n.Message), 100)}").ToList();
        }

        /// <summary>The named groups in detail. <paramref name="groups"/> is in call order; the object lines are capped across all of them together.</summary>
        public static JObject Groups(OutlineModel m, IReadOnlyList<OutlineGroup> groups)
        {
            int budget = MaxObjectLines;
            var blocks = new JArray();
            foreach (var g in groups) blocks.Add(GroupDetail(m, g, ref budget));
            return new JObject { ["success"] = true, ["groups"] = blocks };
        }

        static JObject GroupDetail(OutlineModel m, OutlineGroup g, ref int budget)
        {
            var scope = m.EffectiveMembers(g);
            var result = new JObject { ["group"] = g.Title, ["id"] = g.ShortId };
            var summary = new List<string> { Count(scope.Count, "object") };
            if (m.ParentById.TryGetValue(g.Id, out var parent)) summary.Add("inside " + m.GroupById[parent].Title);
            if (g.Colour != null) summary.Add(g.Colour);
            if (g.ToLichen) summary.Add("T → Lichen");
            AddProblemCounts(m, scope, summary);
            result["summary"] = string.Join(" · ", summary);

            if (g.IsThallus)   // the author wrote this group down: what it is, stated once, not inferred from its contents
            {
                if (!string.IsNullOrWhiteSpace(g.Description)) result["authorDescription"] = Clip(g.Description.Trim(), 800);
                if (g.Properties.Count > 0) result["authorProperties"] = Clip(string.Join("; ", g.Properties.Select(p => p.Key + " = " + p.Value)), 400);
            }

            var inbox = Inbound(m, scope);
            if (inbox.Count > 0) result["in"] = "← " + Join(inbox, 16, ", ");

            // the inside in execution order, where the child structure says one
            var children = g.Children.Where(m.GroupById.ContainsKey).Select(c => m.GroupById[c]).ToList();
            var childOf = new Dictionary<string, string>();                              // unit id → child group id
            foreach (var c in children) foreach (var id in m.EffectiveMembers(c)) childOf[id] = c.Id;
            foreach (var id in g.Members.Where(m.NodeById.ContainsKey)) childOf[id] = id;   // its own objects are a unit of their own
            var units = childOf.Values.Distinct().ToList();
            var preds = units.ToDictionary(u => u, _ => new HashSet<string>());
            foreach (var kv in childOf)
                foreach (var u in m.Upstream(kv.Key))
                    if (childOf.TryGetValue(u, out var uu) && uu != kv.Value) preds[kv.Value].Add(uu);
            var order = TopoOrder(units, u => preds[u], u => UnitPosition(m, u));

            var objects = new JArray();
            int shown = 0;
            foreach (var unit in order)
            {
                if (budget <= 0) break;
                objects.Add(m.GroupById.TryGetValue(unit, out var child) ? ChildLine(m, child) : NodeLine(m, m.NodeById[unit], scope));
                budget--;
                shown++;
            }
            result["objects"] = objects;
            if (shown < order.Count)
            {
                result["more"] = order.Count - shown;
                result["note"] = $"{order.Count - shown} more not shown (at most {MaxObjectLines} lines per call); ask for one child group, or use id= on an object";
            }

            var outbox = Outbound(m, scope);
            if (outbox.Count > 0) result["out"] = Join(outbox, 12, "; ");
            return result;
        }

        /// <summary>Where a child group or an object sits on the canvas.</summary>
        static (float X, float Y) UnitPosition(OutlineModel m, string unit)
        {
            return m.NodeById.TryGetValue(unit, out var node) ? (node.X, node.Y) : (m.GroupById[unit].X, m.GroupById[unit].Y);
        }

        /// <summary>A child group as one line: its title, its size in objects, what the author wrote of it, and the name to open it by (groups=).</summary>
        static string ChildLine(OutlineModel m, OutlineGroup child)
        {
            var parts = new List<string> { child.Title, Count(m.EffectiveMembers(child).Count, "object") };
            if (child.IsThallus && !string.IsNullOrWhiteSpace(child.Description))
                parts.Add("author's description: \"" + Clip(OneLine(child.Description), 60) + "\"");
            parts.Add("open with group='" + (string.IsNullOrWhiteSpace(child.Name) ? child.ShortId : child.Name) + "'");
            return string.Join(" · ", parts);
        }

        /// <summary>Type, what it feeds from, and anything off it shows — the outline has to say what it covers, so the first call is the whole game.</summary>
        static string NodeLine(OutlineModel m, OutlineNode n, ICollection<string> scope)
        {
            string line = n.ShortId + " " + n.Type;
            if (n.Nickname != null) line += " \"" + n.Nickname + "\"";
            if (n.Value != null) line += " = " + n.Value;
            var parts = new List<string> { line };

            // a plain value object keeps its number here rather than a line of its own
            bool self = n.Kind != OutlineKind.Component;
            foreach (var input in n.Inputs)
            {
                string s = null, prefix = self ? "" : input.Name + " ";
                if (input.Sources.Count > 0)
                {
                    // outside the scope, a source says where it is by name — id= on it goes further
                    var sources = input.Sources.Select(s => s.NodeId != null && scope.Contains(s.NodeId) ? Ref(m, s) : RefOutside(m, s)).Distinct().ToList();
                    s = prefix + "← " + Join(sources, 4, ", ");
                }
                else if (!self && input.Stored != null)
                    s = prefix + "= " + input.Stored;
                if (input.Modifiers != null) s = (s ?? prefix.Trim()) + " (" + input.Modifiers + ")";
                if (!string.IsNullOrWhiteSpace(s)) parts.Add(s.Trim());
            }
            foreach (var o in n.Outputs.Where(o => o.Modifiers != null))
                parts.Add(self ? "out (" + o.Modifiers + ")" : $"out {o.Name} ({o.Modifiers})");
            if (n.Level != null) parts.Add(n.Level + ": " + Clip(OneLine(n.Message), 100));
            return string.Join(" · ", parts);
        }

        /// <summary>The objects wired to one object, a few wires out either way — the "small picture around it" of the context doctrine. The region comes back in execution order.</summary>
        public static JObject Around(OutlineModel m, OutlineNode center, int depth)
        {
            depth = depth <= 0 ? DefaultDepth : Math.Min(depth, MaxDepth);
            var distance = new Dictionary<string, int> { [center.Id] = 0 };
            Walk(m, center.Id, depth, m.Upstream, distance);
            Walk(m, center.Id, depth, m.Downstream, distance);

            var budget = MaxAroundObjects;
            var ids = distance.OrderBy(kv => kv.Value).ThenBy(kv => m.NodeById[kv.Key].X).ThenBy(kv => m.NodeById[kv.Key].Y)
                .Select(kv => kv.Key).Take(budget).ToList();
            var inRegion = new HashSet<string>(ids);

            var ordered = TopoOrder(ids, id => m.Upstream(id).Where(inRegion.Contains),
                id => (m.NodeById[id].X, m.NodeById[id].Y));

            var objects = new JArray();
            foreach (var id in ordered)
            {
                var line = NodeLine(m, m.NodeById[id], inRegion) + GroupTag(m, id);
                objects.Add(id == center.Id ? "* " + line : line);
            }

            var result = new JObject { ["success"] = true, ["around"] = Label(center), ["depth"] = depth, ["objects"] = objects };

            // what feeds the region from outside it, and what leaves it
            var fedFrom = ids.SelectMany(m.Upstream).Where(u => !inRegion.Contains(u)).Distinct().Select(u => RefOutside(m, new OutlineSource(u, null, null))).ToList();
            if (fedFrom.Count > 0) result["fedFrom"] = Join(fedFrom, MaxNames, ", ");
            var feeds = ids.SelectMany(m.Downstream).Where(d => !inRegion.Contains(d)).Distinct().Select(d => RefOutside(m, new OutlineSource(d, null, null))).ToList();
            if (feeds.Count > 0) result["feeds"] = Join(feeds, MaxNames, ", ");

            if (distance.Count > ids.Count)
            {
                result["more"] = distance.Count - ids.Count;
                result["note"] = $"{distance.Count - ids.Count} more within {depth} wires not shown (at most {MaxAroundObjects}); use a smaller depth or a nearer object";
            }
            return result;
        }

        static void Walk(OutlineModel m, string start, int depth, Func<string, HashSet<string>> next, Dictionary<string, int> distance)
        {
            var frontier = new List<string> { start };
            var seen = new HashSet<string> { start };
            for (int step = 1; step <= depth && frontier.Count > 0; step++)
            {
                var fresh = new List<string>();
                foreach (var id in frontier)
                    foreach (var n in next(id))
                        if (seen.Add(n))
                        {
                            fresh.Add(n);
                            if (!distance.TryGetValue(n, out var d) || step < d) distance[n] = step;
                        }
                frontier = fresh;
            }
        }

        /// <summary>The named groups, resolved. A name that matches nothing, or several, never guesses: the error names what did and what was meant (group names are not unique, so neither is this).</summary>
        public static List<OutlineGroup> FindGroups(OutlineModel m, IEnumerable<string> names, List<string> errors)
        {
            var found = new List<OutlineGroup>();
            foreach (var requested in names)
            {
                var name = (requested ?? "").Trim();
                var g = FindGroup(m, name, errors);
                if (g != null && !found.Contains(g)) found.Add(g);
            }
            return found;
        }

        static OutlineGroup FindGroup(OutlineModel m, string name, List<string> errors)
        {
            if (name.Length == 0) { errors.Add("an empty group name"); return null; }
            var tries = new Func<OutlineGroup, bool>[]
            {
                g => g.Name == name,
                g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase),
                g => BatchNames.LooksLikeGuidPrefix(name) && g.Id.StartsWith(name.ToLowerInvariant(), StringComparison.Ordinal),
                g => g.Name != null && g.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase),
            };
            foreach (var rule in tries)
            {
                var hits = m.Groups.Where(rule).ToList();
                if (hits.Count == 1) return hits[0];
                if (hits.Count > 1)
                {
                    errors.Add($"'{name}' matches {hits.Count} groups: {Join(hits.Select(h => h.Title + " (id " + h.ShortId + ")"), 5, ", ")}; use the full name or the id");
                    return null;
                }
            }
            var close = BatchNames.Closest(name, m.Groups.Select(g => g.Name));
            errors.Add("no group named '" + name + "'." + (close != null ? " Did you mean '" + close + "'?" : m.Groups.Count > 0 ? " Groups: " + Join(m.Groups.Select(g => g.Title), 10, ", ") : " This canvas has no groups; use id= on an object instead"));
            return null;
        }

        /// <summary>Distinct outside sources feeding the members, in execution order. <paramref name="brief"/> says a name-identified one by its name, for the section overview; the per-object listing wants the node id for everything, since id= is the verb.</summary>
        static List<string> Inbound(OutlineModel m, ICollection<string> members, bool brief = false)
        {
            var result = new List<string>();
            foreach (var id in Ordered(m, members))
                foreach (var input in m.NodeById[id].Inputs)
                    foreach (var s in input.Sources)
                        if (s.NodeId == null || !members.Contains(s.NodeId))
                        {
                            bool named = s.NodeId != null && m.NodeById.TryGetValue(s.NodeId, out var src) && src.Nickname != null && src.NicknameUnique;
                            string r = brief && named ? Ref(m, s) : RefOutside(m, s);
                            if (!result.Contains(r)) result.Add(r);
                        }
            return result;
        }

        static List<string> Outbound(OutlineModel m, ICollection<string> members)
        {
            var result = new List<string>();
            foreach (var id in Ordered(m, members))
            {
                var node = m.NodeById[id];
                foreach (var o in node.Outputs)
                {
                    var outside = o.Recipients.Where(r => m.NodeById.ContainsKey(r) && !members.Contains(r)).ToList();
                    if (outside.Count == 0) continue;
                    // one entry per group outside rather than per node; a loose node keeps its own line
                    var targets = outside.Select(r => { var g = m.OutermostGroup(r); return g != null ? Clip(g.Title, 32) : Label(m.NodeById[r]); }).Distinct().ToList();
                    string from = node.Kind == OutlineKind.Component ? node.Name + "." + o.Name : node.Name;
                    result.Add($"{from} ({o.Items}) → {Join(targets, MaxDestinations, ", ")}");
                }
            }
            return result;
        }

        static IEnumerable<string> Ordered(OutlineModel m, IEnumerable<string> ids) =>
            ids.Where(m.NodeById.ContainsKey).OrderBy(id => m.NodeById[id].X).ThenBy(id => m.NodeById[id].Y);

        /// <summary>The object id, then the plug it meant when it had more than one.</summary>
        static string Ref(OutlineModel m, OutlineSource s)
        {
            if (s.NodeId == null || !m.NodeById.TryGetValue(s.NodeId, out var n)) return s.Label ?? "?";
            return n.Kind == OutlineKind.Component && s.Port != null ? n.Name + "." + s.Port : n.Name;
        }

        /// <summary>An object outside the section being read, for an edge line in one of its boxes: the other end says which group it is, with the box's own addressing kept for anyone who reads further.</summary>
        static string RefOutside(OutlineModel m, OutlineSource s)
        {
            if (s.NodeId == null || !m.NodeById.TryGetValue(s.NodeId, out var n)) return s.Label ?? "?";
            string r = Ref(m, s);
            if (n.Nickname == null || !n.NicknameUnique) r += " (" + n.Type + ")";
            return r + GroupTag(m, n.Id);
        }

        static string Label(OutlineNode n) => n.Nickname != null ? (n.NicknameUnique ? n.Nickname : n.ShortId + " \"" + n.Nickname + "\"") : n.ShortId + " " + n.Type;

        static string GroupTag(OutlineModel m, string nodeId)
        {
            var g = m.InnermostGroup(nodeId);
            return g != null ? " [" + Clip(g.Title, 32) + "]" : "";
        }

        static void AddProblemCounts(OutlineModel m, ICollection<string> ids, List<string> parts)
        {
            int e = ids.Count(id => m.NodeById.TryGetValue(id, out var n) && n.Level == "error");
            int w = ids.Count(id => m.NodeById.TryGetValue(id, out var n) && n.Level == "warning");
            if (e > 0) parts.Add(Count(e, "error"));
            if (w > 0) parts.Add(Count(w, "warning"));
        }

        /// <summary>Connected components of the ungrouped objects, wires either direction.</summary>
        static List<List<string>> Components(OutlineModel m, List<string> ids)
        {
            var set = new HashSet<string>(ids);
            var seen = new HashSet<string>();
            var result = new List<List<string>>();
            foreach (var start in ids)
            {
                if (!seen.Add(start)) continue;
                var group = new List<string>();
                var stack = new Stack<string>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    var id = stack.Pop();
                    group.Add(id);
                    foreach (var n in m.Upstream(id).Concat(m.Downstream(id)))
                        if (set.Contains(n) && seen.Add(n)) stack.Push(n);
                }
                result.Add(group);
            }
            return result;
        }

        /// <summary>Upstream before downstream over the known wires; ties, and anything inside a cycle, fall back to position so the order stays readable.</summary>
        public static List<string> TopoOrder(IReadOnlyCollection<string> ids, Func<string, IEnumerable<string>> preds, Func<string, (float X, float Y)> position)
        {
            var set = new HashSet<string>(ids);
            var indegree = ids.ToDictionary(id => id, _ => 0);
            var succ = ids.ToDictionary(id => id, _ => new List<string>());
            foreach (var id in ids)
                foreach (var p in preds(id).Distinct())
                {
                    if (!set.Contains(p) || p == id) continue;
                    indegree[id]++;
                    succ[p].Add(id);
                }

            var ready = ids.Where(id => indegree[id] == 0).ToList();
            var order = new List<string>(ids.Count);
            while (ready.Count > 0)
            {
                var id = ready.OrderBy(i => position(i).X).ThenBy(i => position(i).Y).First();
                ready.Remove(id);
                order.Add(id);
                foreach (var s in succ[id])
                    if (--indegree[s] == 0) ready.Add(s);
            }

            if (order.Count < ids.Count)
            {
                var placed = new HashSet<string>(order);
                order.AddRange(ids.Where(id => !placed.Contains(id)).OrderBy(id => position(id).X).ThenBy(id => position(id).Y));
            }
            return order;
        }

        /// <summary>The lines, capped: the rest counted rather than a screenful (context doctrine: cap the count and say so).</summary>
        static JArray Capped(IEnumerable<string> lines, int max)
        {
            var all = lines.ToList();
            var shown = new JArray(all.Take(max));
            if (all.Count > max) shown.Add($"… {all.Count - max} more");
            return shown;
        }

        static string Join(IEnumerable<string> items, int max, string separator = ", ")
        {
            var all = items.ToList();
            string joined = string.Join(separator, all.Take(max));
            return all.Count <= max ? joined : $"{joined}{separator}+{all.Count - max} more";
        }

        public static string Count(int n, string noun) => n + " " + noun + (n == 1 ? "" : "s");

        public static string Clip(string s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max - 1) + "…";

        static string OneLine(string s) => string.Join(" / ", (s ?? "").Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
    }
}
