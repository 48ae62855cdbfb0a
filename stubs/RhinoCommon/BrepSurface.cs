// Stand-in for Rhino's RhinoCommon (not the product): Surface as a patch evaluator (plane, NURBS,
// sphere, loft, extrusion) and Brep held as its closed triangle mesh plus the surfaces of its
// faces. Brep.CreatePatch fits a plane plus inverse-distance residuals (see there).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Surfaces are evaluated in their own native parameter space: each subclass supplies a native
    /// domain and point, and the base class maps any domain given by SetDomain onto it and applies
    /// the transform gathered by Transform calls. A Brep keeps a triangle mesh, which answers
    /// volume, inside and closest-point questions, next to the untrimmed surfaces in Faces;
    /// AddSurface meshes each surface on a grid that drops to one span in any direction it finds
    /// straight.
    /// </summary>
    public enum IsoStatus { None = 0, X = 1, Y = 2, West = 3, South = 4, East = 5, North = 6 }
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }

    public abstract class Surface : GeometryBase
    {
        private readonly Interval?[] _dom = new Interval?[2];
        private Transform _x = Geometry.Transform.Identity;
        protected abstract Interval NativeDomain(int direction);
        protected abstract Point3d EvalNative(double u, double v);
        protected abstract Surface CopyNative();
        public override GeometryBase Duplicate() => DuplicateSurface();
        public Surface DuplicateSurface() { var s = CopyNative(); s._x = _x; s._dom[0] = _dom[0]; s._dom[1] = _dom[1]; return s; }
        public Interval Domain(int direction) => _dom[direction] ?? NativeDomain(direction);
        public bool SetDomain(int direction, Interval domain) { _dom[direction] = domain; return true; }
        private double N(int dir, double t) { var d = Domain(dir); var n = NativeDomain(dir); return d.Length == 0 ? n.T0 : n.ParameterAt((t - d.T0) / d.Length); }
        public override bool IsValid => Domain(0).IsValid && Domain(1).IsValid;
        public Point3d PointAt(double u, double v) { var p = EvalNative(N(0, u), N(1, v)); return _x.IsIdentity ? p : _x * p; }
        /// <summary>
        /// Derivatives come from finite differences with a step of a millionth of the domain,
        /// clamped to it, so they are approximate, where Rhino evaluates them exactly.
        /// </summary>
        public bool Evaluate(double u, double v, int numberDerivatives, out Point3d point, out Vector3d[] derivatives)
        {
            point = PointAt(u, v);
            var du = Domain(0); var dv = Domain(1);
            double hu = Math.Max(du.Length * 1e-6, 1e-12), hv = Math.Max(dv.Length * 1e-6, 1e-12);
            Vector3d D(int dir, double a, double b)
            {
                var dd = dir == 0 ? du : dv; double h = dir == 0 ? hu : hv; double t = dir == 0 ? a : b;
                double lo = Math.Max(dd.Min, t - h), hi = Math.Min(dd.Max, t + h);
                return dir == 0 ? (PointAt(hi, b) - PointAt(lo, b)) / (hi - lo) : (PointAt(a, hi) - PointAt(a, lo)) / (hi - lo);
            }
            var list = new List<Vector3d>();
            if (numberDerivatives >= 1) { list.Add(D(0, u, v)); list.Add(D(1, u, v)); }
            if (numberDerivatives >= 2)
            {
                double h2u = hu * 100, h2v = hv * 100;
                list.Add((D(0, Math.Min(du.Max, u + h2u), v) - D(0, Math.Max(du.Min, u - h2u), v)) / (Math.Min(du.Max, u + h2u) - Math.Max(du.Min, u - h2u)));
                list.Add((D(0, u, Math.Min(dv.Max, v + h2v)) - D(0, u, Math.Max(dv.Min, v - h2v))) / (Math.Min(dv.Max, v + h2v) - Math.Max(dv.Min, v - h2v)));
                list.Add((D(1, u, Math.Min(dv.Max, v + h2v)) - D(1, u, Math.Max(dv.Min, v - h2v))) / (Math.Min(dv.Max, v + h2v) - Math.Max(dv.Min, v - h2v)));
            }
            derivatives = list.ToArray();
            return true;
        }
        public Vector3d NormalAt(double u, double v) { Evaluate(u, v, 1, out _, out var d); var n = Vector3d.CrossProduct(d[0], d[1]); n.Unitize(); return n; }
        public bool IsClosed(int direction)
        {
            var d = Domain(direction); var o = Domain(1 - direction);
            for (int i = 0; i <= 4; i++)
            {
                double t = o.ParameterAt(i / 4.0);
                var a = direction == 0 ? PointAt(d.T0, t) : PointAt(t, d.T0);
                var b = direction == 0 ? PointAt(d.T1, t) : PointAt(t, d.T1);
                if (a.DistanceTo(b) > RhinoMath.SqrtEpsilon) return false;
            }
            return true;
        }
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var pts = Grid(8, 8).ToList();
            var r = Plane.FitPlaneToPoints(pts, out plane, out var dev);
            if (r == PlaneFitResult.Failure || dev > Math.Max(tolerance, 1e-9)) { plane = Plane.Unset; return false; }
            var n = NormalAt(Domain(0).Mid, Domain(1).Mid);
            if (n * plane.ZAxis < 0) plane.Flip();
            return true;
        }
        internal IEnumerable<Point3d> Grid(int nu, int nv)
        {
            var du = Domain(0); var dv = Domain(1);
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) yield return PointAt(du.ParameterAt((double)i / nu), dv.ParameterAt((double)j / nv));
        }
        /// <summary>
        /// The box encloses only a 33 by 33 grid of samples, whatever accurate says, so it can miss
        /// bulges between them; Rhino's box encloses the whole surface.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Grid(32, 32));
        public override bool Transform(Transform xform) { _x = xform * _x; return true; }
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            // Grid search, then Gauss-Newton on the true surface.
            var du = Domain(0); var dv = Domain(1); const int n = 24; double best = double.MaxValue; u = du.Mid; v = dv.Mid;
            for (int j = 0; j <= n; j++) for (int i = 0; i <= n; i++)
            {
                double a = du.ParameterAt((double)i / n), b = dv.ParameterAt((double)j / n), d = PointAt(a, b).DistanceToSquared(testPoint);
                if (d < best) { best = d; u = a; v = b; }
            }
            for (int k = 0; k < 30; k++)
            {
                Evaluate(u, v, 1, out var p, out var d);
                var r = testPoint - p; double a = d[0] * d[0], b = d[0] * d[1], c = d[1] * d[1], det = a * c - b * b;
                if (Math.Abs(det) < 1e-30) break;
                double ru = d[0] * r, rv = d[1] * r, dU = (c * ru - b * rv) / det, dV = (a * rv - b * ru) / det;
                double nu = Math.Max(du.Min, Math.Min(du.Max, u + dU)), nv = Math.Max(dv.Min, Math.Min(dv.Max, v + dV));
                if (PointAt(nu, nv).DistanceToSquared(testPoint) > p.DistanceToSquared(testPoint)) break;
                bool done = Math.Abs(nu - u) < 1e-13 * Math.Max(1, du.Length) && Math.Abs(nv - v) < 1e-13 * Math.Max(1, dv.Length);
                u = nu; v = nv; if (done) break;
            }
            return true;
        }
        public Brep ToBrep() => Brep.CreateFromSurface(this);
        /// <summary>
        /// Samples a 25 by 25 grid into a degree-1 surface, so curved surfaces come out faceted,
        /// where Rhino's conversion reproduces the surface's shape.
        /// </summary>
        public NurbsSurface ToNurbsSurface() => NurbsSurface.FromSurface(this, 24, 24);
        // A NURBS surface extends to a NURBS surface, as in Rhino (callers cast the result).
        public Surface Extend(IsoStatus edge, double extensionLength, bool extendSmooth) => this is NurbsSurface
            ? NurbsSurface.FromSurface(new ExtendedSurface(this, edge, extensionLength), 24, 24) : new ExtendedSurface(this, edge, extensionLength);
        /// <summary>
        /// The degree arguments are ignored: the result is always degree 1, sampled at the given
        /// point counts, unlike Rhino's rebuild to the requested degrees.
        /// </summary>
        public NurbsSurface Rebuild(int uDegree, int vDegree, int uPointCount, int vPointCount) => NurbsSurface.FromSurface(this, uPointCount - 1, vPointCount - 1);
    }

    public class PlaneSurface : Surface
    {
        private readonly Plane _plane; private readonly Interval _x, _y;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { _plane = plane; _x = xExtents; _y = yExtents; }
        protected override Interval NativeDomain(int d) => d == 0 ? _x : _y;
        protected override Point3d EvalNative(double u, double v) => _plane.PointAt(u, v);
        protected override Surface CopyNative() => new PlaneSurface(_plane, _x, _y);
    }

    /// <summary>Tensor-product NURBS patch (clamped uniform knots) evaluated by de Casteljau/de Boor rows.</summary>
    public class NurbsSurface : Surface
    {
        private readonly Point3d[,] _cv; private readonly int _du, _dv;
        public NurbsSurface(Point3d[,] controlPoints, int degreeU, int degreeV) { _cv = controlPoints; _du = degreeU; _dv = degreeV; }
        public int PointCountU => _cv.GetLength(0);
        public int PointCountV => _cv.GetLength(1);
        protected override Interval NativeDomain(int d) => new Interval(0, 1);
        protected override Point3d EvalNative(double u, double v)
        {
            var row = new List<Point3d>();
            for (int i = 0; i < PointCountU; i++) row.Add(Row(i).PointAt(v));
            return NurbsCurve.Create(false, _du, row).PointAt(NurbsCurve.Create(false, _du, row).Domain.ParameterAt(u));
        }
        private Curve Row(int i)
        {
            var pts = Enumerable.Range(0, PointCountV).Select(j => _cv[i, j]).ToList();
            var c = NurbsCurve.Create(false, _dv, pts); c.Domain = new Interval(0, 1); return c;
        }
        protected override Surface CopyNative() => new NurbsSurface((Point3d[,])_cv.Clone(), _du, _dv);
        public static NurbsSurface CreateFromCorners(Point3d a, Point3d b, Point3d c, Point3d d) => new NurbsSurface(new[,] { { a, d }, { b, c } }, 1, 1);
        internal static NurbsSurface FromSurface(Surface s, int nu, int nv)
        {
            var du = s.Domain(0); var dv = s.Domain(1); var cv = new Point3d[nu + 1, nv + 1];
            for (int i = 0; i <= nu; i++) for (int j = 0; j <= nv; j++) cv[i, j] = s.PointAt(du.ParameterAt((double)i / nu), dv.ParameterAt((double)j / nv));
            var r = new NurbsSurface(cv, 1, 1); r.SetDomain(0, du); r.SetDomain(1, dv); return r;
        }
    }

    /// <summary>Sphere surface: u the longitude, v the latitude.</summary>
    internal class SphereSurface : Surface
    {
        private readonly Sphere _s;
        public SphereSurface(Sphere s) { _s = s; }
        protected override Interval NativeDomain(int d) => d == 0 ? new Interval(0, 2 * Math.PI) : new Interval(-Math.PI / 2, Math.PI / 2);
        protected override Point3d EvalNative(double u, double v) => _s.Center + new Vector3d(Math.Cos(v) * Math.Cos(u), Math.Cos(v) * Math.Sin(u), Math.Sin(v)) * _s.Radius;
        protected override Surface CopyNative() => new SphereSurface(_s);
    }

    /// <summary>Loft through section curves: u runs along each section (normalized length), v across the sections.</summary>
    internal class LoftSurface : Surface
    {
        private readonly List<Curve> _sections; private readonly bool _smooth;
        public LoftSurface(IEnumerable<Curve> sections, bool smooth) { _sections = sections.Select(c => c.DuplicateCurve()).ToList(); _smooth = smooth; }
        protected override Interval NativeDomain(int d) => d == 0 ? new Interval(0, 1) : new Interval(0, _sections.Count - 1);
        protected override Point3d EvalNative(double u, double v)
        {
            var pts = _sections.Select(c => c.PointAtNormalizedLength(Math.Max(0, Math.Min(1, u)))).ToList();
            int n = pts.Count; int i = Math.Max(0, Math.Min(n - 2, (int)Math.Floor(v))); double f = v - i;
            if (!_smooth || n < 3) return Point3d.Interpolate(pts[i], pts[i + 1], f);
            // Catmull-Rom through the sections.
            var p0 = pts[Math.Max(0, i - 1)]; var p1 = pts[i]; var p2 = pts[i + 1]; var p3 = pts[Math.Min(n - 1, i + 2)];
            double f2 = f * f, f3 = f2 * f;
            var r = (Vector3d)p1 * 2 + (p2 - p0) * f + ((Vector3d)p0 * 2 - (Vector3d)p1 * 5 + (Vector3d)p2 * 4 - (Vector3d)p3) * f2 + ((Vector3d)p1 * 3 - (Vector3d)p0 - (Vector3d)p2 * 3 + (Vector3d)p3) * f3;
            return (Point3d)(r * 0.5);
        }
        protected override Surface CopyNative() => new LoftSurface(_sections, _smooth);
    }

    internal class ExtendedSurface : Surface
    {
        private readonly Surface _s; private readonly IsoStatus _edge; private readonly double _len; private readonly Interval _du, _dv;
        public ExtendedSurface(Surface s, IsoStatus edge, double length)
        {
            _s = s.DuplicateSurface(); _edge = edge; _len = length; _du = s.Domain(0); _dv = s.Domain(1);
            // Extra parameter span proportional to the length over the edge's mean speed.
            int dir = edge == IsoStatus.West || edge == IsoStatus.East ? 0 : 1; var d = dir == 0 ? _du : _dv;
            _s.Evaluate(_du.Mid, _dv.Mid, 1, out _, out var der); double speed = Math.Max(der[dir].Length, 1e-12);
            double ext = length / speed;
            if (edge == IsoStatus.West) _du = new Interval(_du.T0 - ext, _du.T1); else if (edge == IsoStatus.East) _du = new Interval(_du.T0, _du.T1 + ext);
            else if (edge == IsoStatus.South) _dv = new Interval(_dv.T0 - ext, _dv.T1); else if (edge == IsoStatus.North) _dv = new Interval(_dv.T0, _dv.T1 + ext);
        }
        protected override Interval NativeDomain(int d) => d == 0 ? _du : _dv;
        protected override Point3d EvalNative(double u, double v)
        {
            var su = _s.Domain(0); var sv = _s.Domain(1);
            double cu = Math.Max(su.Min, Math.Min(su.Max, u)), cv = Math.Max(sv.Min, Math.Min(sv.Max, v));
            _s.Evaluate(cu, cv, 1, out var p, out var d);
            return p + d[0] * (u - cu) + d[1] * (v - cv);
        }
        protected override Surface CopyNative() => new ExtendedSurface(_s, _edge, _len);
    }

    public class Extrusion : Surface
    {
        private readonly Curve _profile; private readonly Vector3d _dir; private readonly bool _cap;
        internal Extrusion(Curve profile, Vector3d direction, bool cap) { _profile = profile.DuplicateCurve(); _dir = direction; _cap = cap; }
        protected override Interval NativeDomain(int d) => d == 0 ? _profile.Domain : new Interval(0, _dir.Length);
        protected override Point3d EvalNative(double u, double v) { var d = _dir; d.Unitize(); return _profile.PointAt(u) + d * v; }
        protected override Surface CopyNative() => new Extrusion(_profile, _dir, _cap);
        public new Brep ToBrep() => ToBrep(false);
        /// <summary>
        /// splitKinkyFaces is ignored; Rhino uses it to split faces at kinks of the profile.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces)
        {
            var b = Brep.CreateFromSurface(DuplicateSurface());
            if (_cap && _profile.IsClosed) b.AddCaps(_profile, _dir);
            return b;
        }
    }

    [Serializable]
    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BasePlane = baseCircle.Plane; Radius = baseCircle.Radius; Height1 = 0; Height2 = height; }
        public Plane BasePlane { get; set; }
        public double Radius { get; set; }
        public double Height1 { get; set; }
        public double Height2 { get; set; }
        public double TotalHeight => Height2 - Height1;
        public Vector3d Axis => BasePlane.ZAxis;
        public Circle CircleAt(double linearParameter) { var p = BasePlane; p.Origin += p.ZAxis * linearParameter; return new Circle(p, Radius); }
        public Brep ToBrep(bool capBottom, bool capTop) => Brep.CreateFromCylinder(this, capBottom, capTop);
    }

    public class BrepFace : Surface
    {
        private readonly Surface _s;
        internal BrepFace(Brep brep, Surface s, int index) { Brep = brep; _s = s; FaceIndex = index; }
        public Brep Brep { get; }
        public int FaceIndex { get; }
        public Surface UnderlyingSurface() => _s;
        protected override Interval NativeDomain(int d) => _s.Domain(d);
        protected override Point3d EvalNative(double u, double v) => _s.PointAt(u, v);
        protected override Surface CopyNative() => _s.DuplicateSurface();
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        internal readonly List<BrepFace> L = new List<BrepFace>();
        public int Count => L.Count;
        public BrepFace this[int i] => L[i];
        public IEnumerator<BrepFace> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A Brep held as its triangle mesh (closed for solids) and the surfaces of its faces.</summary>
    public class Brep : GeometryBase
    {
        internal Mesh Mesh = new Mesh();
        public Brep() { Faces = new BrepFaceList(); }
        public BrepFaceList Faces { get; }
        public override bool IsValid => Mesh.Faces.Count > 0;
        public bool IsSolid => Mesh.IsClosed;
        public override BoundingBox GetBoundingBox(bool accurate) => Mesh.GetBoundingBox(accurate);
        public override bool Transform(Transform xform) { Mesh.Transform(xform); foreach (var f in Faces) f.UnderlyingSurface().Transform(xform); return true; }
        public override GeometryBase Duplicate() => DuplicateBrep();
        public Brep DuplicateBrep()
        {
            var b = new Brep { Mesh = Mesh.DuplicateMesh() };
            foreach (var f in Faces) b.Faces.L.Add(new BrepFace(b, f.UnderlyingSurface().DuplicateSurface(), b.Faces.Count));
            return b;
        }
        public double GetVolume() => Mesh.Volume();
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn) => Mesh.IsPointInside(point, tolerance, strictlyIn);
        public Point3d ClosestPoint(Point3d p) => Mesh.ClosestPoint(p);
        /// <summary>A copy with every planar naked loop capped (outward), or null when there is none, as Rhino.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var loops = Mesh.GetNakedEdges(); if (loops == null) return null;
            var b = DuplicateBrep(); var c = Mesh.GetBoundingBox(true).Center; int capped = 0;
            foreach (var pl in loops)
            {
                if (!pl.IsClosed || Plane.FitPlaneToPoints(pl, out var plane, out var dev) == PlaneFitResult.Failure || dev > Math.Max(tolerance, 1e-9)) continue;
                var cap = MeshUtil.Cap(pl); if (cap == null || cap.Faces.Count == 0) continue;
                if (cap.FaceNormal(0) * (pl.CenterPoint() - c) < 0) cap.Flip(true, true, true);
                b.Mesh.Append(cap); capped++;
            }
            return capped == 0 ? null : b;
        }

        internal void AddSurface(Surface s, int nu, int nv)
        {
            Faces.L.Add(new BrepFace(this, s, Faces.Count));
            var du = s.Domain(0); var dv = s.Domain(1);
            bool Flat(int dir)
            {
                var o = dir == 0 ? dv : du; var d = dir == 0 ? du : dv;
                for (int i = 0; i <= 4; i++)
                {
                    double t = o.ParameterAt(i / 4.0);
                    Point3d P(double a) => dir == 0 ? s.PointAt(d.ParameterAt(a), t) : s.PointAt(t, d.ParameterAt(a));
                    var line = new Line(P(0), P(1));
                    for (int k = 1; k < 8; k++) if (line.DistanceTo(P(k / 8.0), true) > 1e-9 * Math.Max(1, line.Length)) return false;
                }
                return true;
            }
            Mesh.Append(MeshUtil.FromSurface(s, Flat(0) ? 1 : nu, Flat(1) ? 1 : nv));
        }
        internal void AddCaps(Curve profile, Vector3d dir)
        {
            var pl = new Polyline(profile.SamplePoints);
            var bottom = MeshUtil.Cap(pl); if (bottom == null) return;
            var top = bottom.DuplicateMesh(); top.Transform(Geometry.Transform.Translation(dir));
            // Caps face outwards: the bottom against dir.
            if (bottom.Faces.Count > 0 && bottom.FaceNormal(0) * dir > 0) bottom.Flip(true, true, true); else top.Flip(true, true, true);
            Mesh.Append(bottom); Mesh.Append(top);
        }

        public static Brep CreateFromSurface(Surface surface)
        {
            if (surface == null) return null;
            var b = new Brep(); b.AddSurface(surface, 32, 32); return b;
        }
        /// <summary>
        /// Only the mesh is kept, so Faces stays empty and trimmedTriangles is ignored, where
        /// Rhino's Brep gets faces from the mesh faces.
        /// </summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles) => mesh == null ? null : new Brep { Mesh = mesh.DuplicateMesh() };
        public static Brep CreateFromBox(BoundingBox box) => CreateFromBox(new Box(box));
        public static Brep CreateFromBox(Box box)
        {
            var c = box.GetCorners(); var b = new Brep();
            void Side(int a, int bb, int cc, int d) => b.AddSurface(NurbsSurface.CreateFromCorners(c[a], c[bb], c[cc], c[d]), 1, 1);
            Side(0, 3, 2, 1); Side(4, 5, 6, 7); Side(0, 1, 5, 4); Side(1, 2, 6, 5); Side(2, 3, 7, 6); Side(3, 0, 4, 7);
            return b;
        }
        public static Brep CreateFromCylinder(Cylinder cylinder, bool capBottom, bool capTop)
        {
            var c0 = cylinder.CircleAt(cylinder.Height1);
            var ext = new Extrusion(new ArcCurve(c0), cylinder.Axis * cylinder.TotalHeight, false);
            // Caps come only when both ends are asked for; asking for one cap gives none, where
            // Rhino caps that end alone.
            var b = new Brep(); b.AddSurface(ext, 64, 1);
            // The caps take the side's 64 divisions, so the solid closes.
            if (capBottom && capTop) b.AddCaps(new PolylineCurve(Enumerable.Range(0, 65).Select(i => ext.PointAt(ext.Domain(0).ParameterAt(i / 64.0), 0))), cylinder.Axis * cylinder.TotalHeight);
            return b;
        }
        public static Brep CreateFromSphere(Sphere sphere) { var b = new Brep(); b.AddSurface(new SphereSurface(sphere), 48, 24); return b; }
        /// <summary>
        /// start, end and closed are ignored, and every loft type but Straight gives the same
        /// smooth Catmull-Rom loft, unlike Rhino.
        /// </summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var cs = curves?.Where(c => c != null).ToList();
            if (cs == null || cs.Count < 2) return new Brep[0];
            var b = new Brep(); b.AddSurface(new LoftSurface(cs, loftType != LoftType.Straight), 48, Math.Max(1, (cs.Count - 1) * (loftType == LoftType.Straight ? 1 : 8)));
            return new[] { b };
        }
        public static Curve[] CreateContourCurves(Brep brep, Point3d contourStart, Point3d contourEnd, double interval) => Mesh.CreateContourCurves(brep?.Mesh, contourStart, contourEnd, interval);
        public static Curve[] CreateContourCurves(Brep brep, Plane sectionPlane) => Mesh.CreateContourCurves(brep?.Mesh, sectionPlane);
        /// <summary>Union of solids held as closed meshes: the triangles of each that lie inside or against
        /// another are dropped and the rest joined (exact where solids meet face to face, as stacked
        /// cutter parts do); null when no solid is given, as Rhino on failure.</summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var solids = breps?.Where(b => b != null && b.IsSolid).ToList();
            if (solids == null || solids.Count == 0) return null;
            // The union holds only the joined mesh and no Faces, unlike a Brep from Rhino.
            var union = new Brep(); double nudge = Math.Max(tolerance, 1e-6);
            foreach (var s in solids)
                foreach (var (a, b, c, _) in s.Mesh.Triangles())
                {
                    var P = s.Mesh.Vertices.P; var n = Vector3d.CrossProduct(P[b] - P[a], P[c] - P[a]); n.Unitize();
                    if (solids.Any(o => o != s && o.Mesh.IsPointInside((P[a] + P[b] + P[c]) / 3 + n * nudge, 0, true))) continue;
                    int i = union.Mesh.Vertices.Count; union.Mesh.Vertices.AddVertices(new[] { P[a], P[b], P[c] }); union.Mesh.Faces.AddFace(i, i + 1, i + 2);
                }
            union.Mesh.Vertices.CombineIdentical(true, true);
            return new[] { union };
        }
        /// <summary>Patch through curves and points: the least-squares plane of their samples plus the
        /// inverse-distance-weighted residuals, on a uSpans x vSpans grid over their XY extent (planar input
        /// comes out exact); null for fewer than three points or a vertical plane, as Rhino on failure.</summary>
        public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, int uSpans, int vSpans, double tolerance)
        {
            var pts = new List<Point3d>();
            foreach (var g in geometry ?? Enumerable.Empty<GeometryBase>())
                if (g is Point p) pts.Add(p.Location);
                else if (g is Curve c) pts.AddRange(c.DivideByCount(64, true).Select(c.PointAt));
            // tolerance is not used anywhere in this fit, unlike Rhino's patch, which works to it.
            if (pts.Count < 3 || Plane.FitPlaneToPoints(pts, out var pl) == PlaneFitResult.Failure || Math.Abs(pl.ZAxis.Z) < 1e-9) return null;
            double Flat(double x, double y) => pl.Origin.Z - ((x - pl.Origin.X) * pl.ZAxis.X + (y - pl.Origin.Y) * pl.ZAxis.Y) / pl.ZAxis.Z;
            var bb = new BoundingBox(pts); int nu = Math.Max(1, uSpans), nv = Math.Max(1, vSpans); var cv = new Point3d[nu + 1, nv + 1];
            for (int i = 0; i <= nu; i++)
                for (int j = 0; j <= nv; j++)
                {
                    double x = bb.Min.X + (bb.Max.X - bb.Min.X) * i / nu, y = bb.Min.Y + (bb.Max.Y - bb.Min.Y) * j / nv, w = 0, r = 0;
                    foreach (var q in pts)
                    {
                        double d2 = (q.X - x) * (q.X - x) + (q.Y - y) * (q.Y - y), res = q.Z - Flat(q.X, q.Y);
                        if (d2 < 1e-18) { w = 1; r = res; break; }
                        w += 1 / d2; r += res / d2;
                    }
                    cv[i, j] = new Point3d(x, y, Flat(x, y) + r / w);
                }
            return CreateFromSurface(new NurbsSurface(cv, 1, 1));
        }
    }
}
