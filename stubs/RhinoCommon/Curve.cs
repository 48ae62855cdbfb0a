// Stand-in for Rhino's RhinoCommon (not the product): GeometryBase and the Curve base class.
// A curve evaluates in its own parameter space; lengths, closest points, division and the like
// are computed for real on a dense sampling of the curve (exact for lines and polylines).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF }
}

namespace Rhino.Geometry
{
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }

    public abstract class CommonObject : IDisposable
    {
        public virtual bool IsValid => true;
        /// <summary>
        /// Dispose does nothing in this stub, whereas in RhinoCommon it releases the native object
        /// behind the managed one.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class GeometryBase : CommonObject
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract bool Transform(Transform xform);
        public abstract GeometryBase Duplicate();
    }

    public abstract class Curve : GeometryBase
    {
        private Interval? _domain;
        private double[] _st; private Point3d[] _sp; private double[] _sl;

        // ----- what each kind of curve supplies -----
        /// <summary>The curve's own parameter interval.</summary>
        protected abstract Interval NativeDomain { get; }
        protected abstract Point3d EvalNative(double s);
        /// <summary>Native parameters at which the curve is sampled (sorted, ends included); dense enough for smooth curves.</summary>
        protected abstract IEnumerable<double> SampleNative();
        /// <summary>True when the samples are the curve itself (lines, polylines).</summary>
        protected virtual bool SamplesExact => false;
        protected abstract Curve TrimNative(double s0, double s1);
        protected abstract void ReverseNative();
        protected abstract bool TransformNative(Transform xform);
        public abstract Curve DuplicateCurve();
        public override GeometryBase Duplicate() => DuplicateCurve();

        // ----- parameters -----
        public Interval Domain
        {
            get => _domain ?? NativeDomain;
            set { _domain = value; Invalidate(); }
        }
        protected double ToNative(double t) { var d = Domain; var n = NativeDomain; return d.Length == 0 ? n.T0 : n.ParameterAt((t - d.T0) / d.Length); }
        protected double FromNative(double s) { var d = Domain; var n = NativeDomain; return n.Length == 0 ? d.T0 : d.ParameterAt((s - n.T0) / n.Length); }
        protected void Invalidate() { _st = null; _sp = null; _sl = null; }

        private void EnsureSamples()
        {
            if (_st != null) return;
            var s = SampleNative().Distinct().ToArray();
            var sp = s.Select(EvalNative).ToArray();
            var sl = new double[sp.Length];
            for (int i = 1; i < sp.Length; i++) sl[i] = sl[i - 1] + sp[i - 1].DistanceTo(sp[i]);
            // _st is set last: readers on other threads (Parallel.For over one curve) test it alone.
            _sp = sp; _sl = sl; _st = s.Select(FromNative).ToArray();
        }
        internal Point3d[] SamplePoints { get { EnsureSamples(); return _sp; } }
        internal double[] SampleParams { get { EnsureSamples(); return _st; } }

        // ----- evaluation -----
        public override bool IsValid => Domain.IsValid && SamplePoints.Length > 1 && SamplePoints.All(p => p.IsValid) && GetLength() > 0;
        public virtual bool IsClosed { get { var a = PointAtStart; var b = PointAtEnd; return a.DistanceTo(b) <= RhinoMath.ZeroTolerance && GetLength() > 0 && !IsLinearPoints(); } }
        /// <summary>
        /// These are fixed values for any curve class that does not override them, unlike Rhino,
        /// which reports each curve's own span count and degree (a line is degree 1).
        /// </summary>
        public virtual int SpanCount => 1;
        public virtual int Degree => 3;
        public Point3d PointAt(double t) => EvalNative(ToNative(t));
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public Point3d PointAtLength(double length) => LengthParameter(length, out var t) ? PointAt(t) : Point3d.Unset;
        public Point3d PointAtNormalizedLength(double s) => NormalizedLengthParameter(s, out var t) ? PointAt(t) : Point3d.Unset;

        /// <summary>First derivative with respect to the (domain) parameter, by central differences.</summary>
        public virtual Vector3d DerivativeAt1(double t)
        {
            var d = Domain; double h = Math.Max(Math.Abs(d.Length) * 1e-6, 1e-12);
            double a = Math.Max(d.Min, t - h), b = Math.Min(d.Max, t + h);
            if (b <= a) return Vector3d.Zero;
            return (PointAt(b) - PointAt(a)) / (b - a);
        }
        /// <summary>
        /// This fills only entries 0 to 2, so for a count above 2 the higher derivatives stay zero,
        /// unlike Rhino, which evaluates each requested derivative.
        /// </summary>
        public Vector3d[] DerivativeAt(double t, int count)
        {
            var r = new Vector3d[count + 1]; r[0] = (Vector3d)PointAt(t);
            if (count >= 1) r[1] = DerivativeAt1(t);
            if (count >= 2) { var d = Domain; double h = Math.Max(Math.Abs(d.Length) * 1e-4, 1e-9); double a = Math.Max(d.Min, t - h), b = Math.Min(d.Max, t + h); r[2] = (DerivativeAt1(b) - DerivativeAt1(a)) / Math.Max(b - a, 1e-15); }
            return r;
        }
        public virtual Vector3d TangentAt(double t) { var v = DerivativeAt1(t); v.Unitize(); return v; }
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);
        public virtual Vector3d CurvatureAt(double t)
        {
            var d = DerivativeAt(t, 2); var d1 = d[1]; var d2 = d[2]; double l2 = d1.SquareLength;
            if (l2 <= 1e-30) return Vector3d.Zero;
            // k = (d2 - (d2.T)T) / |d1|^2
            var T = d1 / Math.Sqrt(l2);
            return (d2 - T * (d2 * T)) / l2;
        }

        // ----- lengths -----
        public virtual double GetLength() { EnsureSamples(); return _sl.Length == 0 ? 0 : _sl[_sl.Length - 1]; }
        /// <summary>
        /// The tolerance is ignored in this stub, so the length always comes from the dense
        /// sampling.
        /// </summary>
        public double GetLength(double fractionalTolerance) => GetLength();
        public double GetLength(Interval subdomain)
        {
            if (!LengthAtParameter(subdomain.Min, out var a) || !LengthAtParameter(subdomain.Max, out var b)) return 0;
            return b - a;
        }
        private bool LengthAtParameter(double t, out double len)
        {
            EnsureSamples(); len = 0;
            if (_st.Length < 2) return false;
            bool inc = _st[_st.Length - 1] >= _st[0];
            int i = 0;
            while (i < _st.Length - 2 && (inc ? _st[i + 1] < t : _st[i + 1] > t)) i++;
            double f = _st[i + 1] == _st[i] ? 0 : Math.Max(0, Math.Min(1, (t - _st[i]) / (_st[i + 1] - _st[i])));
            len = _sl[i] + (_sl[i + 1] - _sl[i]) * f;
            return true;
        }
        public bool LengthParameter(double segmentLength, out double t) => LengthParameter(segmentLength, out t, 1e-8);
        /// <summary>
        /// The stub does not use fractionalTolerance. Refinement stops after at most three secant
        /// steps whatever its value.
        /// </summary>
        public virtual bool LengthParameter(double segmentLength, out double t, double fractionalTolerance)
        {
            EnsureSamples(); t = RhinoMath.UnsetValue;
            double L = GetLength();
            if (_st.Length < 2 || segmentLength < -1e-8 * Math.Max(1, L) || segmentLength > L * (1 + 1e-8) + 1e-10) return false;
            segmentLength = Math.Max(0, Math.Min(L, segmentLength));
            int lo = 0, hi = _sl.Length - 1;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (_sl[m] <= segmentLength) lo = m; else hi = m; }
            double seg = _sl[hi] - _sl[lo];
            double f = seg <= 0 ? 0 : (segmentLength - _sl[lo]) / seg;
            t = _st[lo] + (_st[hi] - _st[lo]) * f;
            // The ends are exact: refining them on the true length would stop short of the end.
            if (!SamplesExact && segmentLength > 0 && segmentLength < L) t = RefineLengthParameter(t, segmentLength, _st[lo], _st[hi]);
            return true;
        }
        private double RefineLengthParameter(double t, double target, double a, double b)
        {
            // Secant refinement of the sampled estimate on the true curve.
            LengthAtParameter(a, out var la);
            for (int k = 0; k < 3; k++)
            {
                double l = la + SubLength(a, t);
                var d = DerivativeAt1(t).Length;
                if (d <= 1e-15) break;
                double nt = t + (target - l) / d;
                if (nt < Math.Min(a, b) || nt > Math.Max(a, b)) break;
                t = nt;
            }
            return t;
        }
        private double SubLength(double a, double b)
        {
            const int n = 16; double l = 0; var prev = PointAt(a);
            for (int i = 1; i <= n; i++) { var p = PointAt(a + (b - a) * i / n); l += prev.DistanceTo(p); prev = p; }
            return l;
        }
        public bool NormalizedLengthParameter(double s, out double t) => LengthParameter(s * GetLength(), out t);

        // ----- closest point -----
        public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0);
        public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
        {
            EnsureSamples(); t = RhinoMath.UnsetValue;
            if (_sp.Length == 0) return false;
            if (_sp.Length == 1) { t = _st[0]; return true; }
            double best = double.MaxValue; int bi = 0; double bf = 0;
            for (int i = 0; i < _sp.Length - 1; i++)
            {
                var l = new Line(_sp[i], _sp[i + 1]);
                double f = Math.Max(0, Math.Min(1, l.ClosestParameter(testPoint)));
                double d = l.PointAt(f).DistanceToSquared(testPoint);
                if (d < best) { best = d; bi = i; bf = f; }
            }
            t = _st[bi] + (_st[bi + 1] - _st[bi]) * bf;
            if (!SamplesExact)
            {
                // Golden-section search on the true curve around the best sampled span.
                double a = _st[Math.Max(0, bi - 1)], b = _st[Math.Min(_st.Length - 1, bi + 2)];
                if (a > b) { var x = a; a = b; b = x; }
                const double g = 0.6180339887498949;
                double c = b - g * (b - a), e = a + g * (b - a);
                double fc = PointAt(c).DistanceToSquared(testPoint), fe = PointAt(e).DistanceToSquared(testPoint);
                for (int k = 0; k < 60 && b - a > 1e-14 * Math.Max(1, Math.Abs(b)); k++)
                {
                    if (fc < fe) { b = e; e = c; fe = fc; c = b - g * (b - a); fc = PointAt(c).DistanceToSquared(testPoint); }
                    else { a = c; c = e; fc = fe; e = a + g * (b - a); fe = PointAt(e).DistanceToSquared(testPoint); }
                }
                double tr = (a + b) / 2;
                if (PointAt(tr).DistanceToSquared(testPoint) < PointAt(t).DistanceToSquared(testPoint)) t = tr;
            }
            return maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance;
        }
        public bool ClosestPoints(Curve other, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
        {
            pointOnThisCurve = pointOnOtherCurve = Point3d.Unset;
            if (other == null) return false;
            double best = double.MaxValue;
            foreach (var p in other.SamplePoints)
            {
                if (!ClosestPoint(p, out var t)) continue;
                var q = PointAt(t); double d = q.DistanceToSquared(p);
                if (d < best) { best = d; pointOnThisCurve = q; pointOnOtherCurve = p; }
            }
            foreach (var p in SamplePoints)
            {
                if (!other.ClosestPoint(p, out var t)) continue;
                var q = other.PointAt(t); double d = q.DistanceToSquared(p);
                if (d < best) { best = d; pointOnThisCurve = p; pointOnOtherCurve = q; }
            }
            var x = Intersect.Intersection.CurveCurve(this, other, 1e-9, 0);
            if (x != null && x.Count > 0) { pointOnThisCurve = x[0].PointA; pointOnOtherCurve = x[0].PointB; }
            return best < double.MaxValue;
        }

        // ----- division -----
        public double[] DivideByCount(int segmentCount, bool includeEnds) => DivideByCount(segmentCount, includeEnds, out _);
        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            points = null;
            if (segmentCount < 1) return null;
            double L = GetLength(); bool closed = IsClosed;
            var r = new List<double>();
            int first = includeEnds ? 0 : 1, last = closed ? segmentCount - 1 : (includeEnds ? segmentCount : segmentCount - 1);
            for (int i = first; i <= last; i++)
            {
                double t = i == 0 ? Domain.T0 : i == segmentCount ? Domain.T1 : (LengthParameter(L * i / segmentCount, out var x) ? x : double.NaN);
                if (!double.IsNaN(t)) r.Add(t);
            }
            points = r.Select(PointAt).ToArray();
            return r.ToArray();
        }

        // ----- shape queries -----
        private bool IsLinearPoints()
        {
            var p = SamplePoints; if (p.Length < 2) return true;
            var l = new Line(p[0], p[p.Length - 1]);
            if (l.Length <= RhinoMath.ZeroTolerance) { foreach (var q in p) if (q.DistanceTo(p[0]) > RhinoMath.ZeroTolerance) return false; return true; }
            return p.All(q => l.DistanceTo(q, false) <= RhinoMath.ZeroTolerance * 10);
        }
        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);
        public bool IsLinear(double tolerance)
        {
            var p = SamplePoints; if (p.Length < 2) return false;
            var l = new Line(PointAtStart, PointAtEnd);
            return l.Length > tolerance && p.All(q => l.DistanceTo(q, true) <= Math.Max(tolerance, 1e-12));
        }
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var pts = SamplePoints;
            if (pts.Length < 2) return false;
            if (IsLinear(tolerance))
            {
                var d = PointAtEnd - PointAtStart; var n = Vector3d.CrossProduct(d, Vector3d.ZAxis);
                if (n.IsTiny(1e-12)) n = Vector3d.CrossProduct(d, Vector3d.XAxis);
                plane = new Plane(PointAtStart, d, Vector3d.CrossProduct(n, d));
                return true;
            }
            if (pts.All(p => Math.Abs(p.Z - pts[0].Z) <= tolerance))
            {
                plane = Plane.WorldXY; plane.Origin = new Point3d(0, 0, pts[0].Z);
                return true;
            }
            if (Plane.FitPlaneToPoints(pts, out var fit, out var dev) == PlaneFitResult.Failure) return false;
            if (dev > tolerance) return false;
            if (fit.ZAxis * Vector3d.ZAxis < 0) fit.Flip();
            plane = fit; return true;
        }
        /// <summary>
        /// This returns false for any curve class that does not override it, while Rhino also
        /// recognises other curves whose shape is a polyline, such as degree-1 NURBS curves.
        /// </summary>
        public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }
        public virtual bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance);
        public virtual bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = Arc.Unset;
            var p = SamplePoints; if (p.Length < 3 || IsLinear(tolerance)) return false;
            var a = new Arc(PointAtStart, PointAt(Domain.Mid), PointAtEnd);
            if (IsClosed)
            {
                if (!Circle.TryFitCircleToPoints(p, out var c)) return false;
                if (!p.All(q => Math.Abs(q.DistanceTo(c.Center) - c.Radius) <= tolerance)) return false;
                arc = new Arc(c, 2 * Math.PI); return true;
            }
            if (!a.IsValid) return false;
            if (!p.All(q => Math.Abs(q.DistanceTo(a.Center) - a.Radius) <= Math.Max(tolerance, 1e-9) && Math.Abs(a.Plane.DistanceTo(q)) <= Math.Max(tolerance, 1e-9))) return false;
            arc = a; return true;
        }
        public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance);
        public bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = Circle.Unset;
            if (!IsClosed || !TryGetArc(out var a, tolerance)) return false;
            circle = new Circle(a.Plane, a.Radius); return true;
        }

        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            plane.ClosestParameter(testPoint, out var u, out var v);
            var poly = SamplePoints.Select(p => { plane.ClosestParameter(p, out var x, out var y); return new Point2d(x, y); }).ToArray();
            // On the boundary?
            for (int i = 0; i < poly.Length - 1; i++)
            {
                var a = poly[i]; var b = poly[i + 1]; var d = b - a; double l = d * d;
                double f = l <= 0 ? 0 : Math.Max(0, Math.Min(1, ((u - a.X) * d.X + (v - a.Y) * d.Y) / l));
                if (new Point2d(a.X + d.X * f, a.Y + d.Y * f).DistanceTo(new Point2d(u, v)) <= Math.Max(tolerance, 1e-12)) return PointContainment.Coincident;
            }
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].Y > v) != (poly[j].Y > v) && u < (poly[j].X - poly[i].X) * (v - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        // ----- editing -----
        public bool Reverse()
        {
            var d = Domain; ReverseNative(); Invalidate();
            _domain = new Interval(-d.T1, -d.T0);
            return true;
        }
        /// <summary>
        /// The stub ignores accurate and boxes only the sample points, so for a smooth curve the
        /// box can fall slightly inside the true extremes. In Rhino, accurate set to true gives a
        /// tight box.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(SamplePoints);
        public override bool Transform(Transform xform) { bool ok = TransformNative(xform); Invalidate(); return ok; }
        public Curve Trim(double t0, double t1) => Trim(new Interval(t0, t1));
        public Curve Trim(Interval domain)
        {
            var d = Domain;
            if (!domain.IsValid) return null;
            if (domain.T0 > domain.T1)
            {
                if (!IsClosed) return null;
                var a = Trim(domain.T0, d.T1); var b = Trim(d.T0, domain.T1);
                if (a == null) return b; if (b == null) return a;
                var j = JoinCurves(new[] { a, b }, 1e-6, true); return j.Length == 1 ? j[0] : null;
            }
            double t0 = Math.Max(d.Min, domain.T0), t1 = Math.Min(d.Max, domain.T1);
            if (t1 - t0 <= RhinoMath.ZeroTolerance * Math.Max(1, Math.Abs(d.Length))) return null;
            var c = TrimNative(ToNative(t0), ToNative(t1));
            if (c != null) c.Domain = new Interval(t0, t1);
            return c;
        }
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (IsClosed || length < 0) return null;
            if (length == 0) return DuplicateCurve();
            var parts = new List<Curve>();
            if ((side & CurveEnd.Start) != 0) { var s = Extension(Domain.T0, -1, length, style); s.Reverse(); parts.Add(s); }
            parts.Add(DuplicateCurve());
            if ((side & CurveEnd.End) != 0) parts.Add(Extension(Domain.T1, 1, length, style));
            if (parts.All(p => p.TryGetPolyline(out _)))
            {
                var pl = new Polyline();
                foreach (var p in parts) { p.TryGetPolyline(out var q); if (pl.Count > 0) q.RemoveAt(0); pl.AddRange(q); }
                pl.MergeColinearSegments(1e-9, false);
                return pl.Count == 2 ? new LineCurve(pl[0], pl[1]) : (Curve)new PolylineCurve(pl);
            }
            var pc = new PolyCurve(); foreach (var p in parts) pc.Append(p); return pc;
        }
        private Curve Extension(double t, int dir, double length, CurveExtensionStyle style)
        {
            // A curve leaving the end at t in the direction of travel (dir = +1 at end, -1 at start).
            var p = PointAt(t); var T = TangentAt(t) * dir;
            var k = CurvatureAt(t); double kl = k.Length;
            if (style != CurveExtensionStyle.Line && kl > 1e-9 && !SamplesExact)
            {
                double r = 1 / kl; var n = k / kl; var center = p + n * r;
                var plane = new Plane(center, p - center, T); double ang = length / r;
                if (ang < 2 * Math.PI) return new ArcCurve(new Arc(plane, r, ang));
            }
            return new LineCurve(p, p + T * length);
        }
        public virtual NurbsCurve ToNurbsCurve()
        {
            // A degree-1 NURBS through the samples (exact for polylines), with the same domain.
            var pts = SamplePoints; var ts = SampleParams;
            var nc = new NurbsCurve(1, pts.Length);
            for (int i = 0; i < pts.Length; i++) { nc.Points.SetPoint(i, pts[i]); nc.Knots[i] = ts[i]; }
            return nc;
        }
        /// <summary>
        /// The stub does not use angleTolerance or minimumLength, whereas Rhino's ToPolyline
        /// applies both.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
        {
            var pts = new Polyline(SamplePoints);
            if (maximumLength > 0)
            {
                var r = new Polyline { pts[0] };
                for (int i = 1; i < pts.Count; i++) { int n = (int)Math.Ceiling(pts[i - 1].DistanceTo(pts[i]) / maximumLength); for (int k = 1; k <= n; k++) r.Add(Point3d.Interpolate(pts[i - 1], pts[i], (double)k / n)); }
                pts = r;
            }
            if (tolerance > 0 && !SamplesExact) pts.ReduceSegments(tolerance * 0.5);
            return new PolylineCurve(pts);
        }
        /// <summary>
        /// This stub ignores subSegmentCount, maxChordLengthRatio, maxAspectRatio and
        /// keepStartPoint.
        /// </summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
        {
            if (mainSegmentCount > 0)
            {
                var ts = DivideByCount(mainSegmentCount, true);
                var pl = new Polyline(ts.Select(PointAt)); if (IsClosed) pl.Add(PointAtEnd);
                return new PolylineCurve(pl);
            }
            return ToPolyline(tolerance, maxAngleRadians, minEdgeLength, maxEdgeLength);
        }

        // ----- static makers -----
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 0, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection) => CurveJoin.Join(inputCurves, joinTolerance, preserveDirection);
        /// <summary>The stand-in joins the same way whatever compressTolerance says.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection = false, bool compressTolerance = false) => CurveJoin.Join(inputCurves, joinTolerance, preserveDirection);
    }
}
