using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Cordyceps.Core.Batch;

/// <summary>
/// Places the new components of a batch into the gaps of the document so the canvas
/// stays readable: spliced components midway along their wire, the rest in columns by
/// their forward-wired chain, right of their known neighbours. Pure geometry.
/// </summary>
public static class AutoLayout
{
    public const float ColumnGap = 60f;
    public const float RowGap = 24f;

    /// <summary>One batch component: id, size, optional fixed bounds, the bounds of its
    /// upstream neighbours; <c>InsertSource/Target</c> when the component is spliced into a wire.</summary>
    public sealed class Node
    {
        public int Id { get; set; }
        public SizeF Size { get; set; }
        public RectangleF? Fixed { get; set; }              // explicit x/y from the file
        public List<RectangleF> Upstream { get; } = new();  // neighbours to the LEFT
        public RectangleF? InsertSource { get; set; }       // splice targets: drop midway
        public RectangleF? InsertTarget { get; set; }
    }

    /// <summary>
    /// Returns a position for every non-fixed component: component id → top-left.
    /// <paramref name="edges"/> are (source id, target id) between batch components;
    /// <paramref name="existing"/> the document's component bounds the new plates
    /// must not crowd.
    /// </summary>
    public static Dictionary<int, PointF> Place(IList<Node> nodes, IEnumerable<(int From, int To)> edges,
        IList<RectangleF> existing)
    {
        var result = new Dictionary<int, PointF>();
        var byId = nodes.ToDictionary(n => n.Id);
        // Predecessors (left) of each node, from the edges.
        var preds = nodes.ToDictionary(n => n.Id, _ => new List<int>());
        foreach (var (from, to) in edges)
            if (from != to && byId.ContainsKey(from) && byId.ContainsKey(to) && !preds[to].Contains(from))
                preds[to].Add(from);

        var placed = new List<RectangleF>(existing);
        // Splices first: drop each midway between its source and target plate.
        foreach (var n in nodes.Where(n => n.Fixed == null && n.InsertSource != null && n.InsertTarget != null))
        {
            var src = n.InsertSource!.Value; var tgt = n.InsertTarget!.Value;
            float x = (src.Right + tgt.Left) / 2f - n.Size.Width / 2f;
            if (x < src.Right + 30f) x = src.Right + 30f;
            float y = src.Top;
            var box = Nudge(new RectangleF(x, y, n.Size.Width, n.Size.Height), placed);
            result[n.Id] = box.Location;
            placed.Add(box);
        }

        var auto = nodes.Where(n => n.Fixed == null && !result.ContainsKey(n.Id)).ToList();
        if (auto.Count == 0) return result;

        // depth = longest predecessor chain (memoised recursion).
        var depth = new Dictionary<int, int>();
        foreach (var n in nodes) Depth(n.Id, preds, depth, new HashSet<int>());

        // Column x per depth, after the rightmost thing any placed neighbour touches
        // (fixed anchors, insert midpoints and other placed new plates all count).
        var anchors = auto.SelectMany(n => n.Upstream)
            .Concat(nodes.Where(n => n.Fixed != null && auto.Any(a => preds[a.Id].Contains(n.Id)))
                .Select(n => n.Fixed!.Value))
            .Concat(nodes.Where(n => result.ContainsKey(n.Id) && auto.Any(a => preds[a.Id].Contains(n.Id)))
                .Select(n => new RectangleF(result[n.Id], n.Size)))
            .ToList();
        float columnX = anchors.Count > 0
            ? anchors.Max(b => b.Right) + ColumnGap
            : existing.Count > 0 ? existing.Max(b => b.Right) + 120f : 100f;
        float topAnchor = anchors.Count > 0 ? anchors.Min(b => b.Top)
            : existing.Count > 0 ? existing.Min(b => b.Top) : 100f;

        int minDepth = auto.Min(n => depth[n.Id]);
        var columns = auto.GroupBy(n => depth[n.Id] - minDepth)
            .OrderBy(g => g.Key).ToList();

        var boxes = new Dictionary<int, RectangleF>();
        float x0 = columnX;
        foreach (var col in columns)
        {
            float width = col.Max(n => n.Size.Width);
            float y = topAnchor;
            foreach (var n in col)
            {
                boxes[n.Id] = new RectangleF(x0, y, n.Size.Width, n.Size.Height);
                y += n.Size.Height + RowGap;
            }
            x0 += width + ColumnGap;
        }
        // Shove the whole block down until it is clear of everything placed.
        for (int i = 0; i < 50; i++)
        {
            var block = Union(boxes.Values);
            var pushers = placed.Where(p => Inflate(p, 12f).IntersectsWith(block)).ToList();
            if (pushers.Count == 0) break;
            float shift = pushers.Max(p => p.Bottom) + 48f - block.Top;
            foreach (var id in boxes.Keys.ToList())
            { var b = boxes[id]; boxes[id] = new RectangleF(b.X, b.Y + shift, b.Width, b.Height); }
        }
        foreach (var kv in boxes) result[kv.Key] = kv.Value.Location;
        return result;
    }

    private static int Depth(int id, Dictionary<int, List<int>> preds, Dictionary<int, int> memo, HashSet<int> visiting)
    {
        if (memo.TryGetValue(id, out var d)) return d;
        if (!visiting.Add(id)) return 0;   // cycle guard (batch graphs are acyclic anyway)
        int depth = 0;
        foreach (var p in preds[id]) depth = Math.Max(depth, Depth(p, preds, memo, visiting) + 1);
        visiting.Remove(id);
        memo[id] = depth;
        return depth;
    }

    private static RectangleF Nudge(RectangleF box, List<RectangleF> placed)
    {
        for (int i = 0; i < 50; i++)
        {
            var hit = placed.FirstOrDefault(p => Inflate(p, 12f).IntersectsWith(box));
            if (hit.IsEmpty) return box;
            box = new RectangleF(box.X, hit.Bottom + RowGap, box.Width, box.Height);
        }
        return box;
    }

    private static RectangleF Union(IEnumerable<RectangleF> boxes)
    {
        var list = boxes.ToList();
        float L = list.Min(b => b.Left), T = list.Min(b => b.Top);
        float R = list.Max(b => b.Right), B = list.Max(b => b.Bottom);
        return RectangleF.FromLTRB(L, T, R, B);
    }

    private static RectangleF Inflate(RectangleF r, float by) =>
        RectangleF.FromLTRB(r.Left - by, r.Top - by, r.Right + by, r.Bottom + by);
}
