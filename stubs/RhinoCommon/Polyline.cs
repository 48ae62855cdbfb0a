// Stand-in for Rhino's RhinoCommon (not the product): Polyline, point lists and a simple RTree.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class RhinoList<T> : List<T>
    {
        public RhinoList() { }
        public RhinoList(int capacity) : base(capacity) { }
        public RhinoList(IEnumerable<T> items) : base(items ?? Enumerable.Empty<T>()) { }
    }

    public class Point3dList : RhinoList<Point3d>
    {
        public Point3dList() { }
        public Point3dList(int capacity) : base(capacity) { }
        public Point3dList(IEnumerable<Point3d> points) : base(points) { }
        public BoundingBox BoundingBox => new BoundingBox(this);
        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));
    }
}

namespace Rhino.Geometry
{
    public class Polyline : Rhino.Collections.Point3dList
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        /// <summary>
        /// Here only the total length must be positive, so a polyline with one zero-length segment
        /// among longer ones still counts as valid. RhinoCommon's documented rule rejects a
        /// polyline with any zero-length segment.
        /// </summary>
        public bool IsValid => Count >= 2 && this.All(p => p.IsValid) && Length > 0;
        public bool IsClosed => Count > 3 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Line SegmentAt(int i) => i < 0 || i >= SegmentCount ? Line.Unset : new Line(this[i], this[i + 1]);
        public double ClosestParameter(Point3d p)
        {
            if (Count == 1) return 0;
            double best = double.MaxValue, bt = 0;
            for (int i = 0; i < SegmentCount; i++)
            {
                var l = new Line(this[i], this[i + 1]);
                double s = Math.Max(0, Math.Min(1, l.ClosestParameter(p)));
                double d = l.PointAt(s).DistanceToSquared(p);
                if (d < best) { best = d; bt = i + s; }
            }
            return bt;
        }
        public Point3d CenterPoint()
        {
            if (Count == 0) return Point3d.Unset;
            int n = IsClosed ? Count - 1 : Count;
            if (Count == 1 || Length <= 0) return this[0];
            // Length-weighted centre of the segments.
            Vector3d s = Vector3d.Zero; double w = 0;
            for (int i = 0; i < SegmentCount; i++) { double l = this[i].DistanceTo(this[i + 1]); s += (Vector3d)(Point3d.Interpolate(this[i], this[i + 1], 0.5)) * l; w += l; }
            return (Point3d)(s / w);
        }
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => new PolylineCurve(this).ToNurbsCurve();
        public int DeleteShortSegments(double tolerance)
        {
            int removed = 0;
            for (int i = Count - 2; i >= 0 && Count > 2; i--)
                if (this[i].DistanceTo(this[i + 1]) <= tolerance) { RemoveAt(i == Count - 2 ? i : i + 1); removed++; }
            return removed;
        }
        public int MergeColinearSegments(double angleTolerance, bool includeSeam)
        {
            int removed = 0;
            for (int i = Count - 2; i >= 1; i--)
            {
                var a = this[i] - this[i - 1]; var b = this[i + 1] - this[i];
                if (a.IsTiny() || b.IsTiny() || Vector3d.VectorAngle(a, b) <= angleTolerance) { RemoveAt(i); removed++; }
            }
            if (includeSeam && IsClosed && Count > 4)
            {
                var a = this[0] - this[Count - 2]; var b = this[1] - this[0];
                if (Vector3d.VectorAngle(a, b) <= angleTolerance) { RemoveAt(Count - 1); RemoveAt(0); Add(this[0]); removed++; }
            }
            return removed;
        }
        public int ReduceSegments(double tolerance)
        {
            // Douglas-Peucker.
            if (Count < 3) return 0;
            var keep = new bool[Count]; keep[0] = keep[Count - 1] = true;
            var stack = new Stack<(int, int)>(); stack.Push((0, Count - 1));
            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop(); var l = new Line(this[a], this[b]); double dm = -1; int im = -1;
                for (int i = a + 1; i < b; i++) { double d = l.DistanceTo(this[i], true); if (d > dm) { dm = d; im = i; } }
                if (im >= 0 && dm > tolerance) { keep[im] = true; stack.Push((a, im)); stack.Push((im, b)); }
            }
            var pts = this.Where((p, i) => keep[i]).ToList(); int removed = Count - pts.Count;
            Clear(); AddRange(pts); return removed;
        }
    }

    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) { Id = id; }
        public int Id { get; }
        public bool Cancel { get; set; }
        public Sphere SearchSphere { get; set; }
    }

    /// <summary>Spatial index of points/boxes by id; searches scan the stored boxes.</summary>
    public class RTree : IDisposable
    {
        private readonly Dictionary<int, List<BoundingBox>> _items = new Dictionary<int, List<BoundingBox>>();
        public bool Insert(Point3d p, int id) => Insert(new BoundingBox(p, p), id);
        public bool Insert(BoundingBox b, int id)
        {
            if (!b.IsValid) return false;
            if (!_items.TryGetValue(id, out var l)) _items[id] = l = new List<BoundingBox>();
            l.Add(b); return true;
        }
        public bool Remove(Point3d p, int id) => Remove(new BoundingBox(p, p), id);
        public bool Remove(BoundingBox b, int id)
        {
            if (!_items.TryGetValue(id, out var l)) return false;
            int i = l.FindIndex(x => x.Min == b.Min && x.Max == b.Max);
            if (i < 0) return false;
            l.RemoveAt(i); if (l.Count == 0) _items.Remove(id); return true;
        }
        /// <summary>
        /// The callback fires at most once per id, on the first of its boxes that reaches the
        /// sphere. The result is true whenever any box did, cancelled or not, and false when none
        /// did. RhinoCommon documents its result as whether the whole tree was searched, and it
        /// calls back once for each inserted element.
        /// </summary>
        public bool Search(Sphere s, EventHandler<RTreeEventArgs> callback)
        {
            bool any = false;
            foreach (var kv in _items.ToList())
                foreach (var b in kv.Value)
                    if (b.ClosestPoint(s.Center).DistanceTo(s.Center) <= s.Radius)
                    {
                        any = true; var e = new RTreeEventArgs(kv.Key) { SearchSphere = s }; callback(this, e);
                        if (e.Cancel) return true;
                        break;
                    }
            return any;
        }
        public void Dispose() { }
    }
}
