// Stand-in for Grasshopper (not the product): data trees (GH_Path, GH_Structure, DataTree).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    [Serializable]
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] _idx;
        public GH_Path(params int[] indices) { _idx = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }
        public GH_Path(GH_Path other, int append) { _idx = other._idx.Concat(new[] { append }).ToArray(); }
        public int[] Indices => (int[])_idx.Clone();
        public int Length => _idx.Length;
        public int this[int i] => _idx[i];
        public GH_Path AppendElement(int element) => new GH_Path(this, element);
        public override string ToString() => "{" + string.Join(";", _idx) + "}";
        public int CompareTo(GH_Path o)
        {
            for (int i = 0; i < Math.Min(_idx.Length, o._idx.Length); i++) if (_idx[i] != o._idx[i]) return _idx[i].CompareTo(o._idx[i]);
            return _idx.Length.CompareTo(o._idx.Length);
        }
        public bool Equals(GH_Path o) => o is not null && _idx.SequenceEqual(o._idx);
        public override bool Equals(object obj) => obj is GH_Path p && Equals(p);
        public override int GetHashCode() { int h = 17; foreach (var i in _idx) h = h * 31 + i; return h; }
        public static bool operator ==(GH_Path a, GH_Path b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GH_Path a, GH_Path b) => !(a == b);
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        IList get_Branch(GH_Path path);
        IList get_Branch(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList Branch(GH_Path path);
        IList Branch(int index);
    }

    /// <summary>Branches of goo keyed by path, kept sorted by path.</summary>
    public class GH_Structure<T> : IGH_Structure, IEnumerable<T> where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> _b = new SortedDictionary<GH_Path, List<T>>();
        public GH_Structure() { }
        public GH_Structure(GH_Structure<T> other, bool shallowCopy)
        {
            foreach (var kv in other._b) _b[kv.Key] = kv.Value.Select(x => shallowCopy || x == null ? x : (T)x.Duplicate()).ToList();
        }
        public IList<GH_Path> Paths => _b.Keys.ToList();
        public IList<List<T>> Branches => _b.Values.ToList();
        public int PathCount => _b.Count;
        public int DataCount => _b.Values.Sum(l => l.Count);
        public bool IsEmpty => DataCount == 0;
        public List<T> get_Branch(GH_Path path) => _b.TryGetValue(path, out var l) ? l : null;
        public List<T> get_Branch(int index) => _b.Values.ElementAtOrDefault(index);
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);
        IList IGH_Structure.get_Branch(int index) => get_Branch(index);
        public bool PathExists(GH_Path path) => _b.ContainsKey(path);
        public List<T> EnsurePath(GH_Path path) { if (!_b.TryGetValue(path, out var l)) _b[path] = l = new List<T>(); return l; }
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Insert(T data, GH_Path path, int index) { var l = EnsurePath(path); while (l.Count < index) l.Add(default); if (index < l.Count) l[index] = data; else l.Add(data); }
        public void MergeStructure(GH_Structure<T> other) { foreach (var kv in other._b) AppendRange(kv.Value, kv.Key); }
        public IEnumerable<T> AllData(bool skipNulls) => _b.Values.SelectMany(l => l).Where(x => !skipNulls || x != null);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();
        public List<T> FlattenData() => AllData(false).ToList();
        public void Flatten(GH_Path path = null) { var all = FlattenData(); _b.Clear(); _b[path ?? new GH_Path(0)] = all; }
        public void Graft(bool ignoreEmpty)
        {
            var old = _b.ToList(); _b.Clear();
            foreach (var kv in old)
            {
                if (kv.Value.Count == 0 && !ignoreEmpty) _b[kv.Key] = new List<T>();
                for (int i = 0; i < kv.Value.Count; i++) _b[kv.Key.AppendElement(i)] = new List<T> { kv.Value[i] };
            }
        }
        /// <summary>
        /// The mode argument is ignored in this stub, and every mode strips the same shared leading
        /// indices. In Grasshopper, the result of Simplify depends on whether
        /// CollapseLeadingOverlaps or CollapseAllOverlaps is passed.
        /// </summary>
        public void Simplify(GH_SimplifyMode mode)
        {
            // Drops the leading indices shared by every path.
            if (_b.Count <= 1) { if (_b.Count == 1 && _b.Keys.First().Length > 1) { var kv = _b.First(); _b.Clear(); _b[new GH_Path(kv.Key[kv.Key.Length - 1])] = kv.Value; } return; }
            var paths = _b.Keys.ToList(); int common = 0;
            while (paths.All(p => p.Length > common + 1) && paths.All(p => p[common] == paths[0][common])) common++;
            if (common == 0) return;
            var old = _b.ToList(); _b.Clear();
            foreach (var kv in old) _b[new GH_Path(kv.Key.Indices.Skip(common).ToArray())] = kv.Value;
        }
        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);
        public GH_Structure<T> ShallowDuplicate() => new GH_Structure<T>(this, true);
        public void Clear() => _b.Clear();
        public IEnumerator<T> GetEnumerator() => AllData(false).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"Tree (PathCount={PathCount} DataCount={DataCount})";
    }

    public enum GH_SimplifyMode { None = 0, CollapseLeadingOverlaps = 1, CollapseAllOverlaps = 2 }
}

namespace Grasshopper
{
    using Grasshopper.Kernel.Data;

    /// <summary>Tree of plain values (not goo) keyed by path.</summary>
    public class DataTree<T> : IGH_DataTree, IEnumerable<T>
    {
        private readonly SortedDictionary<GH_Path, List<T>> _b = new SortedDictionary<GH_Path, List<T>>();
        public DataTree() { }
        public IList<GH_Path> Paths => _b.Keys.ToList();
        public int BranchCount => _b.Count;
        public List<T> Branch(GH_Path path) => _b.TryGetValue(path, out var l) ? l : null;
        public List<T> Branch(int index) => _b.Values.ElementAtOrDefault(index);
        IList IGH_DataTree.Branch(GH_Path path) => Branch(path);
        IList IGH_DataTree.Branch(int index) => Branch(index);
        public List<T> EnsurePath(GH_Path path) { if (!_b.TryGetValue(path, out var l)) _b[path] = l = new List<T>(); return l; }
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public List<T> AllData() => _b.Values.SelectMany(l => l).ToList();
        public IEnumerator<T> GetEnumerator() => AllData().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"Tree {{{BranchCount}}}";
    }
}
