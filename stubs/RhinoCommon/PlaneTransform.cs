// Stand-in for Rhino's RhinoCommon (not the product): Interval, BoundingBox, Plane, Transform, Line, Ray3d, Box, Sphere.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    [Serializable]
    public struct Interval : IEquatable<Interval>
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => (T0 + T1) * 0.5;
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => IsValid && T0 < T1;
        public double ParameterAt(double normalized) => T0 + (T1 - T0) * normalized;
        public bool IncludesParameter(double t) => IncludesParameter(t, false);
        public bool IncludesParameter(double t, bool strict) => strict ? t > Min && t < Max : t >= Min && t <= Max;
        public void Grow(double t) { if (!IsValid) { T0 = T1 = t; return; } if (t < Min) { if (T0 <= T1) T0 = t; else T1 = t; } else if (t > Max) { if (T0 <= T1) T1 = t; else T0 = t; } }
        public static Interval FromUnion(Interval a, Interval b) => new Interval(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max));
        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public bool Equals(Interval o) => this == o;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => FormattableString.Invariant($"{T0} To {T1}");
    }

    [Serializable]
    public struct BoundingBox
    {
        private Point3d _min, _max;
        public BoundingBox(Point3d min, Point3d max) { _min = min; _max = max; }
        public BoundingBox(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public BoundingBox(IEnumerable<Point3d> points) : this(points, Geometry.Transform.Identity) { }
        public BoundingBox(IEnumerable<Point3d> points, Transform xform)
        {
            this = Empty;
            if (points == null) return;
            foreach (var p in points) Union(xform.IsIdentity ? p : xform * p);
        }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public Point3d Min { get => _min; set => _min = value; }
        public Point3d Max { get => _max; set => _max = value; }
        public bool IsValid => _min.IsValid && _max.IsValid && _min.X <= _max.X && _min.Y <= _max.Y && _min.Z <= _max.Z;
        public Point3d Center => (_min + _max) * 0.5;
        public Vector3d Diagonal => _max - _min;
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            return new[]
            {
                new Point3d(_min.X, _min.Y, _min.Z), new Point3d(_max.X, _min.Y, _min.Z), new Point3d(_max.X, _max.Y, _min.Z), new Point3d(_min.X, _max.Y, _min.Z),
                new Point3d(_min.X, _min.Y, _max.Z), new Point3d(_max.X, _min.Y, _max.Z), new Point3d(_max.X, _max.Y, _max.Z), new Point3d(_min.X, _max.Y, _max.Z),
            };
        }
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { _min = _max = p; return; }
            _min = new Point3d(Math.Min(_min.X, p.X), Math.Min(_min.Y, p.Y), Math.Min(_min.Z, p.Z));
            _max = new Point3d(Math.Max(_max.X, p.X), Math.Max(_max.Y, p.Y), Math.Max(_max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (!b.IsValid) return; Union(b._min); Union(b._max); }
        public void Inflate(double d) => Inflate(d, d, d);
        public void Inflate(double dx, double dy, double dz) { if (!IsValid) return; _min -= new Vector3d(dx, dy, dz); _max += new Vector3d(dx, dy, dz); }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict
            ? p.X > _min.X && p.X < _max.X && p.Y > _min.Y && p.Y < _max.Y && p.Z > _min.Z && p.Z < _max.Z
            : p.X >= _min.X && p.X <= _max.X && p.Y >= _min.Y && p.Y <= _max.Y && p.Z >= _min.Z && p.Z <= _max.Z);
        public Point3d ClosestPoint(Point3d p) => new Point3d(Math.Max(_min.X, Math.Min(_max.X, p.X)), Math.Max(_min.Y, Math.Min(_max.Y, p.Y)), Math.Max(_min.Z, Math.Min(_max.Z, p.Z)));
        public bool Transform(Transform x) { if (!IsValid) return false; this = new BoundingBox(GetCorners(), x); return true; }
        public Brep ToBrep() => IsValid ? Brep.CreateFromBox(this) : null;
        public override string ToString() => $"{_min} - {_max}";
    }

    [Serializable]
    public struct Plane : IEquatable<Plane>
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin; ZAxis = normal; ZAxis.Unitize();
            XAxis = default; XAxis.PerpendicularTo(ZAxis); XAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis); YAxis.Unitize();
        }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin; XAxis = xDirection; XAxis.Unitize();
            YAxis = yDirection - XAxis * (yDirection * XAxis); YAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(XAxis, YAxis); ZAxis.Unitize();
        }
        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public Vector3d Normal => ZAxis;
        /// <summary>
        /// This stub's validity check looks only at the origin and at X and Z being finite unit
        /// vectors; the Y axis and whether the axes are perpendicular are never checked.
        /// RhinoCommon's Plane.IsValid also requires a right-handed orthonormal frame.
        /// </summary>
        public bool IsValid => Origin.IsValid && ZAxis.IsValid && XAxis.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-6 && Math.Abs(XAxis.Length - 1) < 1e-6;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public Point3d ClosestPoint(Point3d p) => p - ZAxis * DistanceTo(p);
        public bool ClosestParameter(Point3d p, out double u, out double v) { var d = p - Origin; u = d * XAxis; v = d * YAxis; return true; }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public bool RemapToPlaneSpace(Point3d p, out Point3d mapped) { var d = p - Origin; mapped = new Point3d(d * XAxis, d * YAxis, d * ZAxis); return true; }
        public bool Flip() { var t = XAxis; XAxis = YAxis; YAxis = t; ZAxis = -ZAxis; return true; }
        public bool Transform(Transform x)
        {
            var o = x * Origin;
            var px = x * (Origin + XAxis); var py = x * (Origin + YAxis);
            this = new Plane(o, px - o, py - o);
            return IsValid;
        }
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) => FitPlaneToPoints(points, out plane, out _);
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
        {
            // Least squares: the normal is the eigenvector of the covariance with the smallest eigenvalue.
            var pts = points?.ToList() ?? new List<Point3d>();
            plane = Unset; maximumDeviation = 0;
            if (pts.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            foreach (var p in pts) { var d = p - c; xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z; yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z; }
            double detX = yy * zz - yz * yz, detY = xx * zz - xz * xz, detZ = xx * yy - xy * xy, max = Math.Max(detX, Math.Max(detY, detZ));
            Vector3d n;
            if (max <= 1e-18) { var a = pts[1] - pts[0]; n = Vector3d.ZAxis; foreach (var p in pts) { var k = Vector3d.CrossProduct(a, p - pts[0]); if (k.Length > 1e-9) { n = k; break; } } }
            else if (max == detX) n = new Vector3d(detX, xz * yz - xy * zz, xy * yz - xz * yy);
            else if (max == detY) n = new Vector3d(xz * yz - xy * zz, detY, xy * xz - yz * xx);
            else n = new Vector3d(xy * yz - xz * yy, xy * xz - yz * xx, detZ);
            plane = new Plane(c, n);
            foreach (var p in pts) maximumDeviation = Math.Max(maximumDeviation, Math.Abs(plane.DistanceTo(p)));
            // Any point lying more than 1e-9 off the fitted plane makes this stub return
            // Inconclusive. RhinoCommon instead returns Success for an ordinary least-squares fit
            // of points that are not coplanar.
            return maximumDeviation <= 1e-9 ? PlaneFitResult.Success : PlaneFitResult.Inconclusive;
        }
        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane o) => this == o;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ ZAxis.GetHashCode();
        public override string ToString() => $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
    }

    public enum PlaneFitResult { Failure = -1, Success = 0, Inconclusive = 1 }

    /// <summary>4x4 affine/projective matrix, row-major.</summary>
    [Serializable]
    public struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
        public Transform(double diagonal) { this = default; M00 = M11 = M22 = diagonal; M33 = 1; }
        public static Transform Identity => new Transform(1);
        public static Transform ZeroTransformation => new Transform { M33 = 1 };
        public double this[int r, int c]
        {
            get => r switch { 0 => c switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 }, 1 => c switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 }, 2 => c switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 }, _ => c switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 } };
            set
            {
                switch (r * 4 + c)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }
        public bool IsIdentity => this == Identity;
        public static Transform Translation(Vector3d d) { var t = Identity; t.M03 = d.X; t.M13 = d.Y; t.M23 = d.Z; return t; }
        public static Transform Translation(double dx, double dy, double dz) => Translation(new Vector3d(dx, dy, dz));
        public static Transform Rotation(double sin, double cos, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double x = axis.X, y = axis.Y, z = axis.Z, c = cos, s = sin, t = 1 - c;
            var r = Identity;
            r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
            r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
            r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
            return Translation((Vector3d)center) * r * Translation(-(Vector3d)center);
        }
        public static Transform Rotation(Vector3d from, Vector3d to, Point3d center)
        {
            if (!from.Unitize() || !to.Unitize()) return Identity;
            var axis = Vector3d.CrossProduct(from, to);
            double s = axis.Length, c = from * to;
            if (s < 1e-12) { if (c > 0) return Identity; axis.PerpendicularTo(from); return Rotation(0, -1, axis, center); }
            return Rotation(s, c, axis, center);
        }
        public static Transform PlaneToPlane(Plane a, Plane b)
        {
            // Maps a's frame onto b's: x = b.O + sum_i ((p - a.O) . a_i) b_i.
            var ta = Translation(-(Vector3d)a.Origin);
            var r = ZeroTransformation;
            Vector3d[] ax = { a.XAxis, a.YAxis, a.ZAxis }, bx = { b.XAxis, b.YAxis, b.ZAxis };
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    r[row, col] = bx[0][row] * ax[0][col] + bx[1][row] * ax[1][col] + bx[2][row] * ax[2][col];
            return Translation((Vector3d)b.Origin) * r * ta;
        }
        public BoundingBox TransformBoundingBox(BoundingBox b) { var r = b; r.Transform(this); return r; }
        public static Transform operator *(Transform a, Transform b)
        {
            var t = new Transform();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return t;
        }
        public static Point3d operator *(Transform m, Point3d p)
        {
            double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03, y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
            double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23, w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform m, Vector3d v) => new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z, m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z, m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);
        public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform o) => this == o;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => M03.GetHashCode() ^ M13.GetHashCode() ^ M23.GetHashCode() ^ M00.GetHashCode();
    }

    [Serializable]
    public struct Line : IEquatable<Line>
    {
        public Point3d From, To;
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length { get => From.DistanceTo(To); set { var d = UnitTangent; To = From + d * value; } }
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p) { var d = Direction; double l = d.SquareLength; return l <= 0 ? 0 : ((p - From) * d) / l; }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => ClosestPoint(p, limitToFiniteSegment).DistanceTo(p);
        public void Flip() { var t = From; From = To; To = t; }
        public bool Transform(Transform x) { From = x * From; To = x * To; return true; }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromLine(this);
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line o) => this == o;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ (To.GetHashCode() * 31);
        public override string ToString() => $"{From},{To}";
    }

    [Serializable]
    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    [Serializable]
    public struct Box
    {
        public Plane Plane; public Interval X, Y, Z;
        public Box(Plane plane, Interval x, Interval y, Interval z) { Plane = plane; X = x; Y = y; Z = z; }
        public Box(BoundingBox b) : this(Plane.WorldXY, new Interval(b.Min.X, b.Max.X), new Interval(b.Min.Y, b.Max.Y), new Interval(b.Min.Z, b.Max.Z)) { }
        public Box(Plane plane, IEnumerable<Point3d> points)
        {
            Plane = plane; X = Y = Z = Interval.Unset;
            foreach (var p in points) { plane.RemapToPlaneSpace(p, out var q); if (!X.IsValid) { X = new Interval(q.X, q.X); Y = new Interval(q.Y, q.Y); Z = new Interval(q.Z, q.Z); } else { X.Grow(q.X); Y.Grow(q.Y); Z.Grow(q.Z); } }
        }
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid;
        public Point3d[] GetCorners()
        {
            var r = new Point3d[8]; int i = 0;
            foreach (var z in new[] { Z.Min, Z.Max }) { r[i++] = Plane.PointAt(X.Min, Y.Min, z); r[i++] = Plane.PointAt(X.Max, Y.Min, z); r[i++] = Plane.PointAt(X.Max, Y.Max, z); r[i++] = Plane.PointAt(X.Min, Y.Max, z); }
            return r;
        }
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
        public bool Transform(Transform x) { var c = GetCorners(); for (int i = 0; i < 8; i++) c[i] = x * c[i]; var pl = new Plane(c[0], c[1] - c[0], c[3] - c[0]); this = new Box(pl, c); return true; }
        public Brep ToBrep() => Brep.CreateFromBox(this);
    }

    [Serializable]
    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }
}
