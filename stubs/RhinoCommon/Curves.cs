// Stand-in for Rhino's RhinoCommon (not the product): the curve family (line, polyline, arc,
// NURBS, polycurve) and joining, computed for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class LineCurve : Curve
    {
        private Line _line;
        public LineCurve(Line line) { _line = line; }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public LineCurve(LineCurve other) : this(other._line) { CopyFrom(other); }
        private void CopyFrom(LineCurve o) { if (o.Domain != NativeDomain) Domain = o.Domain; }
        public Line Line { get => _line; set { _line = value; Invalidate(); } }
        public override int Degree => 1;
        protected override Interval NativeDomain => new Interval(0, _line.Length);
        protected override Point3d EvalNative(double s) { double l = _line.Length; return l <= 0 ? _line.From : _line.PointAt(s / l); }
        protected override IEnumerable<double> SampleNative() { yield return 0; yield return _line.Length; }
        protected override bool SamplesExact => true;
        public override Vector3d TangentAt(double t) => _line.UnitTangent;
        public override Vector3d CurvatureAt(double t) => Vector3d.Zero;
        public override bool IsClosed => false;
        protected override Curve TrimNative(double s0, double s1) => new LineCurve(EvalNative(s0), EvalNative(s1));
        protected override void ReverseNative() => _line.Flip();
        protected override bool TransformNative(Transform x) => _line.Transform(x);
        public override Curve DuplicateCurve() => new LineCurve(this);
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline { _line.From, _line.To }; return true; }
        public override NurbsCurve ToNurbsCurve() { var n = NurbsCurve.CreateFromLine(_line); n.Domain = Domain; return n; }
    }

    public class PolylineCurve : Curve
    {
        private List<Point3d> _pts;
        private List<double> _t;
        public PolylineCurve(IEnumerable<Point3d> points) { _pts = points?.ToList() ?? new List<Point3d>(); _t = Enumerable.Range(0, _pts.Count).Select(i => (double)i).ToList(); }
        public PolylineCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters) { _pts = points.ToList(); _t = parameters.ToList(); }
        public PolylineCurve(PolylineCurve other) { _pts = new List<Point3d>(other._pts); _t = new List<double>(other._t); if (other.Domain != NativeDomain) Domain = other.Domain; }
        public int PointCount => _pts.Count;
        public Point3d Point(int index) => _pts[index];
        public void SetPoint(int index, Point3d p) { _pts[index] = p; Invalidate(); }
        public override int Degree => 1;
        public override int SpanCount => Math.Max(0, _pts.Count - 1);
        protected override Interval NativeDomain => _t.Count == 0 ? new Interval(0, 0) : new Interval(_t[0], _t[_t.Count - 1]);
        protected override Point3d EvalNative(double s)
        {
            int n = _pts.Count;
            if (n == 0) return Point3d.Unset;
            if (n == 1 || s <= _t[0]) return _pts[0];
            if (s >= _t[n - 1]) return _pts[n - 1];
            int i = Span(s);
            double f = (s - _t[i]) / (_t[i + 1] - _t[i]);
            return Point3d.Interpolate(_pts[i], _pts[i + 1], f);
        }
        private int Span(double s)
        {
            int lo = 0, hi = _t.Count - 1;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (_t[m] <= s) lo = m; else hi = m; }
            return lo;
        }
        protected override IEnumerable<double> SampleNative() => _t;
        protected override bool SamplesExact => true;
        public override Vector3d TangentAt(double t)
        {
            int n = _pts.Count; if (n < 2) return Vector3d.Zero;
            double s = ToNative(t);
            int i = s >= _t[n - 1] ? n - 2 : Math.Min(n - 2, Span(s));
            // Skip zero-length spans.
            int j = i; while (j < n - 2 && _pts[j].DistanceTo(_pts[j + 1]) <= 0) j++;
            while (j > 0 && _pts[j].DistanceTo(_pts[j + 1]) <= 0) j--;
            var d = _pts[j + 1] - _pts[j]; d.Unitize(); return d;
        }
        public override Vector3d CurvatureAt(double t) => Vector3d.Zero;
        protected override Curve TrimNative(double s0, double s1)
        {
            var pts = new List<Point3d> { EvalNative(s0) }; var ts = new List<double> { s0 };
            for (int i = 0; i < _t.Count; i++) if (_t[i] > s0 && _t[i] < s1) { pts.Add(_pts[i]); ts.Add(_t[i]); }
            pts.Add(EvalNative(s1)); ts.Add(s1);
            return new PolylineCurve(pts, ts);
        }
        protected override void ReverseNative() { _pts.Reverse(); _t = _t.Select(x => -x).Reverse().ToList(); }
        protected override bool TransformNative(Transform x) { for (int i = 0; i < _pts.Count; i++) _pts[i] = x * _pts[i]; return true; }
        public override Curve DuplicateCurve() => new PolylineCurve(this);
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(_pts); return true; }
        public Polyline ToPolyline() => new Polyline(_pts);
        public override NurbsCurve ToNurbsCurve() => _pts.Count < 2 ? null : base.ToNurbsCurve();
    }

    public class ArcCurve : Curve
    {
        private Arc _arc;
        public ArcCurve(Arc arc) { _arc = arc; }
        public ArcCurve(Circle circle) { _arc = new Arc(circle, 2 * Math.PI); }
        public ArcCurve(ArcCurve other) : this(other._arc) { if (other.Domain != NativeDomain) Domain = other.Domain; }
        public Arc Arc => _arc;
        public override int Degree => 2;
        protected override Interval NativeDomain => _arc.AngleDomain;
        protected override Point3d EvalNative(double s) => _arc.PointAt(s);
        protected override IEnumerable<double> SampleNative()
        {
            int n = Math.Max(8, (int)Math.Ceiling(Math.Abs(_arc.Angle) / (Math.PI / 180)));
            for (int i = 0; i <= n; i++) yield return _arc.AngleDomain.ParameterAt((double)i / n);
        }
        public override bool IsClosed => _arc.IsCircle;
        public override double GetLength() => _arc.Length;
        public override bool LengthParameter(double segmentLength, out double t, double fractionalTolerance)
        {
            double L = GetLength(); t = RhinoMath.UnsetValue;
            if (segmentLength < -1e-8 * L || segmentLength > L * (1 + 1e-8)) return false;
            t = Domain.ParameterAt(Math.Max(0, Math.Min(1, segmentLength / L))); return true;
        }
        public override Vector3d TangentAt(double t) => _arc.TangentAt(ToNative(t));
        public override Vector3d CurvatureAt(double t) { var p = PointAt(t); var v = _arc.Center - p; return v / (_arc.Radius * _arc.Radius); }
        protected override Curve TrimNative(double s0, double s1) { var a = _arc; a.AngleDomain = new Interval(s0, s1); return new ArcCurve(a); }
        protected override void ReverseNative() => _arc.Reverse();
        protected override bool TransformNative(Transform x) { var d = _arc.AngleDomain; var s = _arc.StartPoint; var m = _arc.MidPoint; var e = _arc.EndPoint; if (_arc.IsCircle) { var c = new Circle(_arc.Plane, _arc.Radius); c.Transform(x); _arc = new Arc(c, d); return true; } _arc = new Arc(x * s, x * m, x * e); return true; }
        public override Curve DuplicateCurve() => new ArcCurve(this);
        public override bool TryGetArc(out Arc arc, double tolerance) { arc = _arc; return true; }
        public override NurbsCurve ToNurbsCurve()
        {
            // Exact rational quadratic, one Bezier span per <= 90 degrees.
            int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(_arc.Angle) / (Math.PI / 2) - 1e-9));
            double da = _arc.Angle / n, w = Math.Cos(da / 2);
            var nc = new NurbsCurve(3, true, 3, 2 * n + 1);
            var d = Domain;
            for (int i = 0; i < n; i++)
            {
                double a0 = _arc.StartAngle + i * da;
                var p0 = _arc.PointAt(a0); var p2 = _arc.PointAt(a0 + da);
                var mid = _arc.PointAt(a0 + da / 2); var c = _arc.Center;
                var p1 = c + (mid - c) / w;
                nc.Points.SetPoint(2 * i, p0, 1); nc.Points.SetPoint(2 * i + 1, p1, w); nc.Points.SetPoint(2 * i + 2, p2, 1);
            }
            for (int i = 0; i <= n; i++) nc.Knots[2 * i] = nc.Knots[2 * i + 1] = d.ParameterAt((double)i / n);
            return nc;
        }
    }

    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        private readonly NurbsCurve _owner;
        internal readonly List<Point4d> Cv = new List<Point4d>(); // homogeneous (x*w, y*w, z*w, w)
        internal NurbsCurvePointList(NurbsCurve owner) { _owner = owner; }
        public int Count => Cv.Count;
        public ControlPoint this[int i]
        {
            get { var p = Cv[i]; return new ControlPoint(new Point3d(p.X / p.W, p.Y / p.W, p.Z / p.W), p.W); }
            set => SetPoint(i, value.Location, value.Weight);
        }
        /// <summary>
        /// Keeps the point's current weight (or uses 1 where that weight is zero) and scales the
        /// new location by it. RhinoCommon differs: this overload stores the point with weight 1.
        /// </summary>
        public bool SetPoint(int i, Point3d p) => SetPoint(i, p, Cv[i].W == 0 ? 1 : Cv[i].W);
        public bool SetPoint(int i, Point3d p, double weight) { Cv[i] = new Point4d(p.X * weight, p.Y * weight, p.Z * weight, weight); _owner.Changed(); return true; }
        public IEnumerator<ControlPoint> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurveKnotList : IEnumerable<double>
    {
        private readonly NurbsCurve _owner;
        internal readonly List<double> K = new List<double>();
        internal NurbsCurveKnotList(NurbsCurve owner) { _owner = owner; }
        public int Count => K.Count;
        public double this[int i] { get => K[i]; set { K[i] = value; _owner.Changed(); } }
        public IEnumerator<double> GetEnumerator() => K.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>NURBS curve. Knots are kept Rhino's way: CV count + degree - 1 of them.</summary>
    public class NurbsCurve : Curve
    {
        private int _degree;
        public NurbsCurve(int degree, int pointCount) : this(3, false, degree + 1, pointCount) { }
        public NurbsCurve(int dimension, bool rational, int order, int pointCount)
        {
            _degree = order - 1; Points = new NurbsCurvePointList(this); Knots = new NurbsCurveKnotList(this);
            for (int i = 0; i < pointCount; i++) Points.Cv.Add(new Point4d(0, 0, 0, 1));
            int kc = pointCount + _degree - 1;
            // Clamped uniform knots by default.
            for (int i = 0; i < kc; i++) Knots.K.Add(Math.Max(0, Math.Min(pointCount - _degree, i - _degree + 1)));
        }
        public NurbsCurve(NurbsCurve other) : this(3, true, other._degree + 1, 0)
        {
            Points.Cv.AddRange(other.Points.Cv); Knots.K.Clear(); Knots.K.AddRange(other.Knots.K); IsPeriodicFlag = other.IsPeriodicFlag;
            if (other.Domain != NativeDomain) Domain = other.Domain;
        }
        internal bool IsPeriodicFlag;
        internal void Changed() => Invalidate();
        public NurbsCurvePointList Points { get; }
        public NurbsCurveKnotList Knots { get; }
        public override int Degree => _degree;
        public override int SpanCount => Enumerable.Range(_degree - 1, Math.Max(0, Points.Count - _degree)).Count(i => Knots.K[i + 1] > Knots.K[i]);
        private double[] FullKnots()
        {
            var U = new double[Knots.K.Count + 2];
            U[0] = Knots.K[0]; for (int i = 0; i < Knots.K.Count; i++) U[i + 1] = Knots.K[i]; U[U.Length - 1] = Knots.K[Knots.K.Count - 1];
            return U;
        }
        protected override Interval NativeDomain => Knots.K.Count == 0 ? Interval.Unset : new Interval(Knots.K[_degree - 1], Knots.K[Points.Count - 1]);
        protected override Point3d EvalNative(double s)
        {
            int p = _degree, n = Points.Count; var U = FullKnots();
            if (n == 0) return Point3d.Unset;
            var dom = NativeDomain; s = Math.Max(dom.T0, Math.Min(dom.T1, s));
            int k = p; while (k < n - 1 && U[k + 1] <= s) k++;
            var d = new Point4d[p + 1];
            for (int j = 0; j <= p; j++) d[j] = Points.Cv[k - p + j];
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    int i = k - p + j; double den = U[i + p - r + 1] - U[i];
                    double a = den == 0 ? 0 : (s - U[i]) / den;
                    d[j] = d[j - 1] * (1 - a) + d[j] * a;
                }
            var q = d[p]; return new Point3d(q.X / q.W, q.Y / q.W, q.Z / q.W);
        }
        protected override IEnumerable<double> SampleNative()
        {
            var dom = NativeDomain; var ks = Knots.K.Where(x => x >= dom.T0 && x <= dom.T1).Distinct().OrderBy(x => x).ToList();
            int per = _degree <= 1 ? 1 : 24 * _degree;
            for (int i = 0; i < ks.Count - 1; i++) for (int j = 0; j < per; j++) yield return ks[i] + (ks[i + 1] - ks[i]) * j / per;
            yield return dom.T1;
        }
        protected override bool SamplesExact => _degree <= 1;
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (_degree != 1 && !IsLinear()) return false;
            polyline = _degree == 1 ? new Polyline(Points.Select(c => c.Location)) : new Polyline { PointAtStart, PointAtEnd };
            return true;
        }
        private void InsertKnot(double u)
        {
            int p = _degree, n = Points.Count; var U = FullKnots();
            int k = p; while (k < n - 1 && U[k + 1] <= u) k++;
            var Q = new List<Point4d>();
            for (int i = 0; i <= n; i++)
            {
                if (i <= k - p) Q.Add(Points.Cv[i]);
                else if (i >= k + 1) Q.Add(Points.Cv[i - 1]);
                else { double a = (u - U[i]) / (U[i + p] - U[i]); Q.Add(Points.Cv[i] * a + Points.Cv[i - 1] * (1 - a)); }
            }
            Points.Cv.Clear(); Points.Cv.AddRange(Q);
            Knots.K.Insert(k, u); // Rhino index = full index - 1, inserted after full index k
            Invalidate();
        }
        protected override Curve TrimNative(double s0, double s1)
        {
            var c = new NurbsCurve(this); int p = _degree;
            foreach (var u in new[] { s0, s1 })
                for (int i = c.Knots.K.Count(x => x == u); i < p; i++) c.InsertKnot(u);
            var U = c.FullKnots();
            int last0 = Array.LastIndexOf(U, s0); int start = last0 - p;
            var inner = c.Knots.K.Where(x => x > s0 && x < s1).ToList();
            int cvCount = inner.Count + p + 1;
            var r = new NurbsCurve(3, true, p + 1, 0);
            for (int i = 0; i < cvCount; i++) r.Points.Cv.Add(c.Points.Cv[start + i]);
            r.Knots.K.Clear();
            for (int i = 0; i < p; i++) r.Knots.K.Add(s0);
            r.Knots.K.AddRange(inner);
            for (int i = 0; i < p; i++) r.Knots.K.Add(s1);
            return r;
        }
        protected override void ReverseNative()
        {
            Points.Cv.Reverse(); var k = Knots.K.Select(x => -x).Reverse().ToList(); Knots.K.Clear(); Knots.K.AddRange(k);
        }
        protected override bool TransformNative(Transform x)
        {
            for (int i = 0; i < Points.Count; i++) { var c = Points[i]; var p = x * c.Location; Points.Cv[i] = new Point4d(p.X * c.Weight, p.Y * c.Weight, p.Z * c.Weight, c.Weight); }
            return true;
        }
        public override Curve DuplicateCurve() => new NurbsCurve(this);
        public override NurbsCurve ToNurbsCurve() => new NurbsCurve(this);

        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            var pts = points.ToList(); if (pts.Count < 2) return null;
            degree = Math.Max(1, Math.Min(degree, pts.Count - 1));
            if (periodic && pts.Count > degree)
            {
                if (pts[0].DistanceTo(pts[pts.Count - 1]) <= RhinoMath.ZeroTolerance) pts.RemoveAt(pts.Count - 1);
                for (int i = 0; i < degree; i++) pts.Add(pts[i]);
                var c = new NurbsCurve(3, false, degree + 1, pts.Count);
                for (int i = 0; i < pts.Count; i++) c.Points.SetPoint(i, pts[i]);
                for (int i = 0; i < c.Knots.Count; i++) c.Knots.K[i] = i - (degree - 1);
                c.IsPeriodicFlag = true; c.Invalidate();
                return c;
            }
            var n = new NurbsCurve(degree, pts.Count);
            for (int i = 0; i < pts.Count; i++) n.Points.SetPoint(i, pts[i]);
            return n;
        }
        public static NurbsCurve CreateFromLine(Line line)
        {
            var n = new NurbsCurve(1, 2); n.Points.SetPoint(0, line.From); n.Points.SetPoint(1, line.To);
            n.Knots.K[0] = 0; n.Knots.K[1] = line.Length; n.Invalidate(); return n;
        }
    }

    public class PolyCurve : Curve
    {
        private readonly List<Curve> _segs = new List<Curve>();
        public PolyCurve() { }
        public PolyCurve(PolyCurve other) { foreach (var s in other._segs) _segs.Add(s.DuplicateCurve()); if (other.Domain != NativeDomain) Domain = other.Domain; }
        public bool IsNested => _segs.Any(s => s is PolyCurve);
        public override int SpanCount => _segs.Sum(s => s.SpanCount);
        /// <summary>
        /// Adds a copy of any non-null curve without checking whether either curve is closed.
        /// RhinoCommon differs: its Append fails when the polycurve is already closed, or when a
        /// closed curve is appended to a polycurve that already has segments.
        /// </summary>
        public bool Append(Curve curve) { if (curve == null) return false; _segs.Add(curve.DuplicateCurve()); Invalidate(); return true; }
        public Curve[] Explode() => _segs.SelectMany(s => s is PolyCurve p ? p.Explode() : new[] { s.DuplicateCurve() }).ToArray();
        public bool RemoveNesting() { if (!IsNested) return false; var e = Explode(); _segs.Clear(); _segs.AddRange(e); Invalidate(); return true; }
        protected override Interval NativeDomain => new Interval(0, _segs.Sum(s => s.Domain.Length));
        private int SegIndexNative(double s, out double local)
        {
            double acc = 0;
            for (int i = 0; i < _segs.Count; i++)
            {
                double l = _segs[i].Domain.Length;
                if (s <= acc + l || i == _segs.Count - 1) { local = _segs[i].Domain.T0 + Math.Max(0, Math.Min(l, s - acc)); return i; }
                acc += l;
            }
            local = 0; return -1;
        }
        protected override Point3d EvalNative(double s) { int i = SegIndexNative(s, out var l); return i < 0 ? Point3d.Unset : _segs[i].PointAt(l); }
        protected override IEnumerable<double> SampleNative()
        {
            double acc = 0;
            foreach (var s in _segs)
            {
                var d = s.Domain;
                foreach (var t in s.SampleParams) yield return acc + (t - d.T0);
                acc += d.Length;
            }
        }
        protected override bool SamplesExact => _segs.All(s => s is LineCurve || s is PolylineCurve || (s is NurbsCurve n && n.Degree == 1));
        public override Vector3d TangentAt(double t) { int i = SegIndexNative(ToNative(t), out var l); return i < 0 ? Vector3d.Unset : _segs[i].TangentAt(l); }
        public override Vector3d CurvatureAt(double t) { int i = SegIndexNative(ToNative(t), out var l); return i < 0 ? Vector3d.Unset : _segs[i].CurvatureAt(l); }
        protected override Curve TrimNative(double s0, double s1)
        {
            var r = new PolyCurve(); double acc = 0;
            foreach (var s in _segs)
            {
                var d = s.Domain; double a = acc, b = acc + d.Length; acc = b;
                double lo = Math.Max(a, s0), hi = Math.Min(b, s1);
                if (hi - lo <= 1e-12 * Math.Max(1, d.Length)) continue;
                var piece = lo <= a && hi >= b ? s.DuplicateCurve() : s.Trim(d.T0 + (lo - a), d.T0 + (hi - a));
                if (piece != null) r._segs.Add(piece);
            }
            return r._segs.Count == 1 ? r._segs[0] : r;
        }
        protected override void ReverseNative() { _segs.Reverse(); foreach (var s in _segs) s.Reverse(); }
        protected override bool TransformNative(Transform x) { foreach (var s in _segs) s.Transform(x); return true; }
        public override Curve DuplicateCurve() => new PolyCurve(this);
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null; var pl = new Polyline();
            foreach (var s in _segs)
            {
                if (!s.TryGetPolyline(out var q)) return false;
                if (pl.Count > 0 && q.Count > 0 && pl[pl.Count - 1].DistanceTo(q[0]) <= RhinoMath.ZeroTolerance) q.RemoveAt(0);
                pl.AddRange(q);
            }
            polyline = pl; return pl.Count > 1;
        }
    }

    internal static class CurveJoin
    {
        public static Curve[] Join(IEnumerable<Curve> input, double tol, bool preserveDirection)
        {
            var pool = input.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList();
            tol = Math.Max(tol, RhinoMath.ZeroTolerance);
            var result = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] }; pool.RemoveAt(0);
                bool grown = true;
                while (grown && !ChainClosed(chain, tol))
                {
                    grown = false;
                    var end = chain[chain.Count - 1].PointAtEnd; var start = chain[0].PointAtStart;
                    for (int i = 0; i < pool.Count && !grown; i++)
                    {
                        var c = pool[i];
                        if (c.PointAtStart.DistanceTo(end) <= tol) { chain.Add(c); grown = true; }
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(end) <= tol) { c.Reverse(); chain.Add(c); grown = true; }
                        else if (c.PointAtEnd.DistanceTo(start) <= tol) { chain.Insert(0, c); grown = true; }
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(start) <= tol) { c.Reverse(); chain.Insert(0, c); grown = true; }
                        if (grown) pool.RemoveAt(i);
                    }
                }
                result.Add(Build(chain, tol));
            }
            return result.ToArray();
        }
        private static bool ChainClosed(List<Curve> chain, double tol) => (chain.Count > 1 || chain[0].IsClosed) && chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tol;
        private static Curve Build(List<Curve> chain, double tol)
        {
            if (chain.Count == 1) return chain[0];
            if (chain.All(c => c.TryGetPolyline(out _)))
            {
                var pl = new Polyline();
                foreach (var c in chain) { c.TryGetPolyline(out var q); if (pl.Count > 0) q.RemoveAt(0); pl.AddRange(q); }
                if (pl.Count > 2 && pl[0].DistanceTo(pl[pl.Count - 1]) <= tol) pl[pl.Count - 1] = pl[0];
                return new PolylineCurve(pl);
            }
            var pc = new PolyCurve(); foreach (var c in chain) pc.Append(c); return pc;
        }
    }
}
