// Stand-in for Rhino's RhinoCommon (not the product): Circle, Arc, Rectangle3d, computed for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Arc arc) { Plane = arc.Plane; Radius = arc.Radius; }
        public Circle(Point3d a, Point3d b, Point3d c)
        {
            // Circumcircle of the three points.
            var ab = b - a; var ac = c - a; var n = Vector3d.CrossProduct(ab, ac);
            double d = 2 * n.SquareLength;
            if (d < 1e-24) { this = Unset; return; }
            var center = a + (Vector3d.CrossProduct(n, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, n) * ab.SquareLength) / d;
            Plane = new Plane(center, a - center, Vector3d.CrossProduct(n, a - center));
            Radius = center.DistanceTo(a);
        }
        public static Circle Unset => new Circle(Plane.Unset, RhinoMath.UnsetValue);
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
        public Point3d Center { get => Plane.Origin; set => Plane.Origin = value; }
        /// <summary>
        /// The box encloses only 64 sample points, so near the extremes it can fall slightly inside
        /// the circle, whereas Rhino's Circle.BoundingBox encloses the whole circle.
        /// </summary>
        public BoundingBox BoundingBox { get { var c = this; return new BoundingBox(Enumerable.Range(0, 64).Select(i => c.PointAt(i * Math.PI / 32))); } }
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.XAxis * -Math.Sin(t) + Plane.YAxis * Math.Cos(t); v.Unitize(); return v; }
        public bool ClosestParameter(Point3d p, out double t)
        {
            Plane.ClosestParameter(p, out var u, out var v);
            t = Math.Atan2(v, u); if (t < 0) t += 2 * Math.PI;
            return u != 0 || v != 0;
        }
        public Point3d ClosestPoint(Point3d p) => ClosestParameter(p, out var t) ? PointAt(t) : Point3d.Unset;
        public bool Transform(Transform x)
        {
            var c = x * Center; var px = x * (Center + Plane.XAxis * Radius); var py = x * (Center + Plane.YAxis * Radius);
            Plane = new Plane(c, px - c, py - c); Radius = c.DistanceTo(px); return true;
        }
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
        public static bool TryFitCircleToPoints(IEnumerable<Point3d> points, out Circle circle)
        {
            // Least-squares (Kasa) fit in the points' best-fit plane.
            circle = Unset;
            var pts = points?.ToList();
            if (pts == null || pts.Count < 3) return false;
            if (Plane.FitPlaneToPoints(pts, out var plane) == PlaneFitResult.Failure) return false;
            double suu = 0, svv = 0, suv = 0, su = 0, sv = 0, sw = 0, suw = 0, svw = 0; int n = pts.Count;
            foreach (var p in pts)
            {
                plane.ClosestParameter(p, out var u, out var v); double w = u * u + v * v;
                suu += u * u; svv += v * v; suv += u * v; su += u; sv += v; sw += w; suw += u * w; svw += v * w;
            }
            // Solve [suu suv su; suv svv sv; su sv n] [a b c] = [suw svw sw]; center = (a/2, b/2).
            double[,] m = { { suu, suv, su, suw }, { suv, svv, sv, svw }, { su, sv, n, sw } };
            for (int c = 0; c < 3; c++)
            {
                int piv = c; for (int r = c + 1; r < 3; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[piv, c])) piv = r;
                if (Math.Abs(m[piv, c]) < 1e-18) return false;
                for (int k = 0; k < 4; k++) { var t = m[c, k]; m[c, k] = m[piv, k]; m[piv, k] = t; }
                for (int r = 0; r < 3; r++) if (r != c) { double f = m[r, c] / m[c, c]; for (int k = 0; k < 4; k++) m[r, k] -= f * m[c, k]; }
            }
            double A = m[0, 3] / m[0, 0], B = m[1, 3] / m[1, 1], C = m[2, 3] / m[2, 2];
            double cu = A / 2, cv = B / 2, r2 = C + cu * cu + cv * cv;
            if (r2 <= 0) return false;
            var pl = plane; pl.Origin = plane.PointAt(cu, cv);
            circle = new Circle(pl, Math.Sqrt(r2));
            return true;
        }
    }

    [Serializable]
    public struct Arc
    {
        public Plane Plane;
        public double Radius;
        public Interval AngleDomain;
        public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0, angleRadians)) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Point3d a, Point3d b, Point3d c)
        {
            var circ = new Circle(a, b, c);
            Plane = circ.Plane; Radius = circ.Radius; AngleDomain = Interval.Unset;
            if (!circ.IsValid) return;
            // Plane.XAxis points at a; orient so b lies on the way to c.
            circ.ClosestParameter(b, out var tb); circ.ClosestParameter(c, out var tc);
            if (tb > tc) { Plane.YAxis = -Plane.YAxis; Plane.ZAxis = -Plane.ZAxis; circ = new Circle(Plane, Radius); circ.ClosestParameter(c, out tc); }
            AngleDomain = new Interval(0, tc);
        }
        public Arc(Point3d start, Vector3d tangent, Point3d end)
        {
            // Centre lies on the normal to tangent at start, equidistant from start and end.
            var chord = end - start; var n = Vector3d.CrossProduct(tangent, chord);
            var toCenter = Vector3d.CrossProduct(n, tangent); toCenter.Unitize();
            double denom = 2 * (toCenter * chord);
            if (Math.Abs(denom) < 1e-15) { this = default; AngleDomain = Interval.Unset; Radius = RhinoMath.UnsetValue; Plane = Plane.Unset; return; }
            double r = chord.SquareLength / denom;
            var center = start + toCenter * r;
            Plane = new Plane(center, start - center, tangent); Radius = Math.Abs(r);
            var c = new Circle(Plane, Radius); c.ClosestParameter(end, out var te);
            AngleDomain = new Interval(0, te);
        }
        public static Arc Unset => new Arc { Plane = Plane.Unset, Radius = RhinoMath.UnsetValue, AngleDomain = Interval.Unset };
        public bool IsValid => Plane.IsValid && Radius > 0 && AngleDomain.IsValid && AngleDomain.Length > 0 && AngleDomain.Length <= 2 * Math.PI + 1e-12;
        public bool IsCircle => Math.Abs(Math.Abs(AngleDomain.Length) - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
        public Point3d Center { get => Plane.Origin; set => Plane.Origin = value; }
        public double StartAngle { get => AngleDomain.T0; set => AngleDomain.T0 = value; }
        public double EndAngle { get => AngleDomain.T1; set => AngleDomain.T1 = value; }
        public double Angle { get => AngleDomain.Length; set => AngleDomain.T1 = AngleDomain.T0 + value; }
        public double Length => Math.Abs(Angle * Radius);
        public Point3d StartPoint => PointAt(StartAngle);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public Point3d EndPoint => PointAt(EndAngle);
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) => new Circle(Plane, Radius).TangentAt(t);
        /// <summary>
        /// The box encloses only 65 sample points, so it can fall slightly inside the arc's true
        /// extremes, unlike Rhino, which bounds the whole arc.
        /// </summary>
        public BoundingBox BoundingBox() { var a = this; return new BoundingBox(Enumerable.Range(0, 65).Select(i => a.PointAt(a.AngleDomain.ParameterAt(i / 64.0)))); }
        public void Reverse() { var s = EndAngle; var e = StartAngle; Plane.YAxis = -Plane.YAxis; Plane.ZAxis = -Plane.ZAxis; AngleDomain = new Interval(-s, -e); }
        public bool Transform(Transform x) { var s = StartPoint; var e = EndPoint; var m = MidPoint; this = new Arc(x * s, x * m, x * e); return IsValid; }
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
    }

    [Serializable]
    public struct Ellipse
    {
        public Plane Plane;
        public double Radius1, Radius2;
        public bool IsValid => Plane.IsValid && Radius1 > 0 && Radius2 > 0;
        /// <summary>Exact: the unit circle's rational NURBS scaled along the plane's axes.</summary>
        public NurbsCurve ToNurbsCurve()
        {
            var c = new Circle(Plane.WorldXY, 1).ToNurbsCurve();
            var s = Transform.Identity; s.M00 = Radius1; s.M11 = Radius2;
            c.Transform(Transform.PlaneToPlane(Plane.WorldXY, Plane) * s);
            return c;
        }
    }

    [Serializable]
    public struct Rectangle3d
    {
        public Plane Plane;
        private Interval _x, _y;
        public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
        public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; _x = width; _y = height; }
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            Plane = plane;
            plane.ClosestParameter(cornerA, out var u0, out var v0); plane.ClosestParameter(cornerB, out var u1, out var v1);
            _x = new Interval(u0, u1); _y = new Interval(v0, v1);
        }
        public Point3d Corner(int i) => i switch { 0 => Plane.PointAt(_x.T0, _y.T0), 1 => Plane.PointAt(_x.T1, _y.T0), 2 => Plane.PointAt(_x.T1, _y.T1), _ => Plane.PointAt(_x.T0, _y.T1) };
    }
}
