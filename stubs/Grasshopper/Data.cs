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
        public GH_Path() { _idx = new[] { 0 }; }
        public GH_Path(params int[] indices) { _idx = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }
        public GH_Path(GH_Path other) { _idx = (int[])other._idx.Clone(); }
        public GH_Path(GH_Path other, int append) { _idx = other._idx.Concat(new[] { append }).ToArray(); }
        public int[] Indices => (int[])_idx.Clone();
        public int Length => _idx.Length;
        public int this[int i] => _idx[i];
        public bool Valid => _idx.All(i => i >= 0);
        public GH_Path AppendElement(int element) => new GH_Path(this, element);
        public GH_Path PrependElement(int element) => new GH_Path(new[] { element }.Concat(_idx).ToArray());
        public GH_Path CullElement() => _idx.Length <= 1 ? new GH_Path(0) : new GH_Path(_idx.Take(_idx.Length - 1).ToArray());
        public GH_Path CullFirstElement() => _idx.Length <= 1 ? new GH_Path(0) : new GH_Path(_idx.Skip(1).ToArray());
        public bool IsAncestor(GH_Path p, ref int generation)
        {
            if (p._idx.Length <= _idx.Length) return false;
            for (int i = 0; i < _idx.Length; i++) if (_idx[i] != p._idx[i]) return false;
            generation = p._idx.Length - _idx.Length; return true;
        }
        public override string ToString() => "{" + string.Join(";", _idx) + "}";
        public static bool TryParse(string s, out GH_Path path)
        {
            path = null; s = s?.Trim().Trim('{', '}');
            if (string.IsNullOrEmpty(s)) return false;
            var parts = s.Split(';'); var idx = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++) if (!int.TryParse(parts[i].Trim(), out idx[i])) return false;
            path = new GH_Path(idx); return true;
        }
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
        int DataCount { get; }
        bool IsEmpty { get; }
        IList get_Branch(GH_Path path);
        IList get_Branch(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        int BranchCount { get; }
        int DataCount { get; }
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
        public List<T> this[GH_Path path] => get_Branch(path);
        public List<T> get_Branch(GH_Path path) => _b.TryGetValue(path, out var l) ? l : null;
        public List<T> get_Branch(int index) => _b.Values.ElementAtOrDefault(index);
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);
        IList IGH_Structure.get_Branch(int index) => get_Branch(index);
        public GH_Path get_Path(int index) => _b.Keys.ElementAtOrDefault(index);
        public T get_DataItem(GH_Path path, int index) { var l = get_Branch(path); return l != null && index >= 0 && index < l.Count ? l[index] : default; }
        public T get_FirstItem(bool skipNulls) => AllData(skipNulls).FirstOrDefault();
        public bool PathExists(GH_Path path) => _b.ContainsKey(path);
        public List<T> EnsurePath(GH_Path path) { if (!_b.TryGetValue(path, out var l)) _b[path] = l = new List<T>(); return l; }
        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data) => AppendRange(data, new GH_Path(0));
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
        public void RemovePath(GH_Path path) => _b.Remove(path);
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
        public DataTree(IEnumerable<T> data, GH_Path path) { AddRange(data, path); }
        public DataTree(DataTree<T> other) { foreach (var kv in other._b) _b[kv.Key] = new List<T>(kv.Value); }
        public IList<GH_Path> Paths => _b.Keys.ToList();
        public List<List<T>> Branches => _b.Values.ToList();
        public int BranchCount => _b.Count;
        public int DataCount => _b.Values.Sum(l => l.Count);
        public List<T> Branch(GH_Path path) => _b.TryGetValue(path, out var l) ? l : null;
        public List<T> Branch(params int[] path) => Branch(new GH_Path(path));
        public List<T> Branch(int index) => _b.Values.ElementAtOrDefault(index);
        IList IGH_DataTree.Branch(GH_Path path) => Branch(path);
        IList IGH_DataTree.Branch(int index) => Branch(index);
        public GH_Path Path(int index) => _b.Keys.ElementAtOrDefault(index);
        public bool PathExists(GH_Path path) => _b.ContainsKey(path);
        public List<T> EnsurePath(GH_Path path) { if (!_b.TryGetValue(path, out var l)) _b[path] = l = new List<T>(); return l; }
        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        public void Add(T data) => Add(data, new GH_Path(0));
        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data) => AddRange(data, new GH_Path(0));
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Insert(T data, GH_Path path, int index) => EnsurePath(path).Insert(index, data);
        public List<T> AllData() => _b.Values.SelectMany(l => l).ToList();
        public void Flatten() => Flatten(new GH_Path(0));
        public void Flatten(GH_Path path) { var all = AllData(); _b.Clear(); _b[path] = all; }
        public void Clear() => _b.Clear();
        public void RemovePath(GH_Path path) => _b.Remove(path);
        public T this[GH_Path path, int index] { get => _b[path][index]; set => EnsurePath(path)[index] = value; }
        public IEnumerator<T> GetEnumerator() => AllData().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"Tree {{{BranchCount}}}";
    }
}
