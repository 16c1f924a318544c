/*
 * Stands in for the host's data trees (Grasshopper.Kernel.Data): paths and structures of goo,
 * branch by branch in the order they were made, with graft, flatten, simplify and reverse.
 */
using System.Collections;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) => Indices = indices.ToArray();

        public int[] Indices { get; }
        public int Length => Indices.Length;

        public GH_Path AppendElement(int index) => new GH_Path(Indices.Append(index).ToArray());

        public bool Equals(GH_Path other) => other != null && Indices.SequenceEqual(other.Indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public interface IGH_Structure
    {
        int DataCount { get; }
        int PathCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public sealed class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        /// <summary>
        /// Paths stay in the order they were first made here. The host's GH_Structure keeps its
        /// paths sorted, so a branch {1} made before {0} comes first in this stub but second in the
        /// host.
        /// </summary>
        private readonly List<GH_Path> _paths = new();
        private readonly Dictionary<GH_Path, List<T>> _branches = new();

        public int DataCount => _branches.Values.Sum(b => b.Count);
        public int PathCount => _paths.Count;
        public IList<GH_Path> Paths => _paths.AsReadOnly();
        public IList get_Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;

        public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
            _paths.SelectMany(p => _branches[p]).Where(g => !skipNulls || g != null).Cast<IGH_Goo>();

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch))
            {
                _paths.Add(path);
                _branches[path] = branch = new List<T>();
            }
            return branch;
        }

        public void Append(T item, GH_Path path) => EnsurePath(path).Add(item);

        public void Clear()
        {
            _paths.Clear();
            _branches.Clear();
        }

        public GH_Structure<T> Duplicate()
        {
            var copy = new GH_Structure<T>();
            foreach (var p in _paths) copy.EnsurePath(p).AddRange(_branches[p]);
            return copy;
        }

        private void Rebuild(IEnumerable<(GH_Path Path, List<T> Items)> branches)
        {
            var list = branches.ToList();
            Clear();
            foreach (var (path, items) in list) EnsurePath(path).AddRange(items);
        }

        /// <summary>Every item into a branch of its own, under its old path.</summary>
        public void Graft() => Rebuild(_paths.SelectMany(p => _branches[p].Select((item, i) => (p.AppendElement(i), new List<T> { item }))));

        /// <summary>Every item into the one branch {0}.</summary>
        public void Flatten() => Rebuild(new[] { (new GH_Path(0), _paths.SelectMany(p => _branches[p]).ToList()) });

        /// <summary>Drops the leading indices that every path shares, keeping at least one.</summary>
        public void Simplify()
        {
            if (_paths.Count == 0) return;
            int shared = 0, shortest = _paths.Min(p => p.Length);
            while (shared < shortest - 1 && _paths.All(p => p.Indices[shared] == _paths[0].Indices[shared])) shared++;
            if (shared > 0) Rebuild(_paths.Select(p => (new GH_Path(p.Indices.Skip(shared).ToArray()), _branches[p])));
        }

        /// <summary>Reverses the items of every branch.</summary>
        public void ReverseBranches()
        {
            foreach (var b in _branches.Values) b.Reverse();
        }
    }
}
